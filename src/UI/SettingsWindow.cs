using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Sofa.Core.Localization;
using Sofa.Core.UI;
using VaultMigrate.Dm;
using VaultMigrate.Engine;

namespace VaultMigrate.UI
{
    /// <summary>
    /// Tabbed settings window: vault connection, input, layout rules,
    /// conflicts, check-in and the document manager key.
    /// Profiles travel via export/import.
    /// </summary>
    public sealed class SettingsWindow : SofaWindow
    {
        /// <summary>
        /// Working copy of the settings passed in, cloned so that edits and Cancel never touch the
        /// caller's instance; Collect writes the form values back into this same object and returns
        /// it.
        /// </summary>
        private readonly MigrationSettings _s;
        /// <summary>
        /// Maps each setting name to the control that edits it: a TextBox, a DockPanel whose Tag
        /// holds its TextBox, a CheckBox or a ComboBox. Collect reads by these exact keys, so a key
        /// it asks for that no builder registered throws KeyNotFoundException from the indexer.
        /// </summary>
        private readonly Dictionary<string, FrameworkElement> _fields =
            new Dictionary<string, FrameworkElement>();

        /// <summary>
        /// Rows bound to the prefix grid; Collect assigns this list back to PrefixMaps.
        /// </summary>
        private readonly ObservableCollection<PrefixMap> _prefixes;
        private readonly ObservableCollection<ExtraColumn> _extras;

        /// <summary>
        /// Null means the key box was never touched, so Collect keeps the stored key. An empty
        /// string means the user cleared the box, and Collect stores an empty key. Any other value
        /// is a pending new key.
        /// </summary>
        private string _newKey;
        private TextBlock _keyStatus;
        private PasswordBox _keyBox;
        private DataGrid _prefixGrid;
        private DataGrid _extraGrid;

        public SettingsWindow() : this(new MigrationSettings()) { }

        public SettingsWindow(MigrationSettings settings)
        {
            VmApp.Ensure();
            // A null argument is treated as fresh default settings, so the window always has an
            // instance to edit.
            _s = (settings ?? new MigrationSettings()).Clone();
            Title = "VaultMigrate — " + L.T("VM.Main.Rules");
            Width = 920;
            Height = 680;
            MinWidth = 760;
            MinHeight = 500;
            ResizeMode = ResizeMode.CanResizeWithGrip;

            // Each row is copied into a new object, so grid edits change only these copies until
            // Collect assigns the lists.
            _prefixes = new ObservableCollection<PrefixMap>(_s.PrefixMaps.Select(
                m => new PrefixMap { From = m.From, To = m.To }));
            _extras = new ObservableCollection<ExtraColumn>(_s.ExtraColumns.Select(
                c => new ExtraColumn { Column = c.Column, Kind = c.Kind, Name = c.Name }));

            // Every tab is built here, before the window is shown; each builder registers its
            // controls in _fields, which Collect depends on.
            var tabs = new TabControl { Margin = new Thickness(16, 8, 16, 0) };
            tabs.Items.Add(new TabItem { Header = L.T("VM.Set.TabVaults"),
                                         Content = Scroll(VaultsTab()) });
            tabs.Items.Add(new TabItem { Header = L.T("VM.Set.TabInput"),
                                         Content = Scroll(InputTab()) });
            tabs.Items.Add(new TabItem { Header = L.T("VM.Set.TabLayout"),
                                         Content = Scroll(LayoutTab()) });
            tabs.Items.Add(new TabItem { Header = L.T("VM.Set.TabToolbox"),
                                         Content = Scroll(ToolboxTab()) });
            tabs.Items.Add(new TabItem { Header = L.T("VM.Set.TabConflicts"),
                                         Content = Scroll(ConflictsTab()) });
            tabs.Items.Add(new TabItem { Header = L.T("VM.Set.TabCheckIn"),
                                         Content = Scroll(CheckInTab()) });
            tabs.Items.Add(new TabItem { Header = "Document Manager",
                                         Content = Scroll(DmTab()) });

            var buttons = new DockPanel { Margin = new Thickness(16, 10, 16, 14), LastChildFill = false };
            var export = new Button { Content = L.T("Common.ExportProfile") };
            // Collect writes the current form into _s before exporting, so the profile reflects
            // unsaved edits as well.
            export.Click += (s, e) => Msg.Guard(() =>
            {
                var p = FormDialog.PickSave("VaultMigrate-profile.json",
                    L.T("Common.ProfileFilter") + "|*.json");
                // A null path means the save dialog was cancelled, and nothing is exported.
                if (p == null) return;
                Collect().ExportProfile(p);
                Msg.Info(L.T("VM.Set.Exported"));
            });
            var import = new Button { Content = L.T("Common.ImportProfile"), Margin = new Thickness(8, 0, 0, 0) };
            import.Click += (s, e) => Msg.Guard(() =>
            {
                var p = FormDialog.PickOpen(null, L.T("Common.ProfileFilter") + "|*.json");
                if (p == null) return;
                // The current form values go along with the chosen file; the loaded result is
                // saved at once and the window closes, bypassing the Save button.
                var loaded = MigrationSettings.ImportProfile(p, Collect());
                // The last list path is carried over from the working copy rather than taken from
                // the profile.
                loaded.LastListPath = _s.LastListPath;
                loaded.Save();
                Msg.Info(L.T("VM.Set.Imported"));
                DialogResult = true;
            });
            var defaults = new Button { Content = L.T("VM.Set.Defaults"),
                                        Margin = new Thickness(8, 0, 0, 0) };
            defaults.Click += (s, e) => Msg.Guard(() =>
            {
                if (!Msg.Confirm(L.T("VM.Set.ConfirmDefaults"))) return;
                // Everything on the form is discarded; only the protected key and the last list
                // path survive the reset. The fresh settings are saved and the window closes with
                // a true result.
                var fresh = new MigrationSettings();
                fresh.DmKeyProtected = _s.DmKeyProtected;   // never wipe the licence
                fresh.LastListPath = _s.LastListPath;
                fresh.Save();
                DialogResult = true;
            });
            var save = new Button { Content = L.T("Common.Save"),
                                    Style = (Style)Theme["PrimaryButton"], IsDefault = true };
            save.Click += (s, e) => Msg.Guard(() =>
            {
                // Collect returns _s, so what is saved is the working clone, now filled from the
                // form.
                Collect().Save();
                DialogResult = true;
            });
            var cancel = new Button { Content = L.T("Common.Cancel"), IsCancel = true,
                                      Margin = new Thickness(8, 0, 0, 0) };
            // Right-docked children stack inward from the right edge in the order they are added.
            // Cancel is added before Save, so Cancel ends up rightmost with Save to its left;
            // LastChildFill is false, so Save is not stretched.
            DockPanel.SetDock(cancel, Dock.Right);
            DockPanel.SetDock(save, Dock.Right);
            buttons.Children.Add(export);
            buttons.Children.Add(import);
            buttons.Children.Add(defaults);
            buttons.Children.Add(cancel);
            buttons.Children.Add(save);

            var root = new DockPanel();
            // The button bar is added first and docked to the bottom, so the tab control, added
            // last, fills the remaining space.
            DockPanel.SetDock(buttons, Dock.Bottom);
            root.Children.Add(buttons);
            root.Children.Add(tabs);
            Content = root;
        }

        // ------------------------------------------------------------- TABS --

        private UIElement VaultsTab()
        {
            var sp = Panel();
            Help(sp, "VM.Set.VaultsHelp");
            Combo(sp, "SourceKind", "VM.Set.SourceKind", _s.SourceKind, "VM.Opt.SourceKind");
            FolderField(sp, "SourceVaultRoot", "VM.Set.SourceRoot", _s.SourceVaultRoot, "VM.Set.SourceRootHint");
            Text(sp, "SourceVaultName", "VM.Set.SourceName", _s.SourceVaultName, "VM.Set.VaultNameHint", 460);
            Text(sp, "SourceSearchFolder", "VM.Set.SearchFolder", _s.SourceSearchFolder, "VM.Set.SearchFolderHint", 460);
            Header(sp, "VM.Set.TargetHeader");
            FolderField(sp, "TargetVaultRoot", "VM.Set.TargetRoot", _s.TargetVaultRoot, null);
            Text(sp, "TargetVaultName", "VM.Set.TargetName", _s.TargetVaultName, "VM.Set.VaultNameHint", 460);
            return sp;
        }

        private UIElement InputTab()
        {
            var sp = Panel();
            Combo(sp, "InputMode", "VM.Set.InputMode", _s.InputMode, "VM.Opt.InputMode");

            Header(sp, "VM.Set.ListHeader");
            Text(sp, "SheetName", "VM.Set.SheetName", _s.SheetName, "VM.Set.SheetHint", 220);
            // Shown as text and parsed back in Collect; text that is not a number falls back to 1.
            Text(sp, "HeaderRow", "VM.Set.HeaderRow", _s.HeaderRow.ToString(), null, 80);
            Text(sp, "ItemColumn", "VM.Set.ItemColumn", _s.ItemColumn, "VM.Set.ColumnHint", 220);
            Text(sp, "FolderNameColumn", "VM.Set.FolderNameColumn", _s.FolderNameColumn, null, 220);
            Text(sp, "TargetPathColumn", "VM.Set.TargetPathColumn", _s.TargetPathColumn, null, 220);
            // Text that cannot be parsed falls back to 0 when collected.
            Text(sp, "ItemZeroPad", "VM.Set.ItemZeroPad", _s.ItemZeroPad.ToString(), "VM.Set.ItemZeroPadHint", 80);
            // Joined with spaces; Collect splits on spaces, commas, semicolons and tabs, so any of
            // these separators is accepted back.
            Text(sp, "SearchExtensions", "VM.Set.SearchExtensions",
                 string.Join(" ", _s.SearchExtensions), "VM.Set.SearchExtensionsHint", 220);

            Header(sp, "VM.Set.ExtraHeader");
            Help(sp, "VM.Set.ExtraHelp");
            // The grid is kept in a field so CommitGrids can commit an open cell edit before
            // Collect reads _extras.
            var grid = _extraGrid = Grid(_extras, 140);
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = L.T("VM.Set.ExtraColumn"), Binding = new Binding("Column"), Width = 160
            });
            // Each option pairs an enum value with its localized label; SelectedValuePath "Key"
            // makes the cell write the enum value itself into Kind, while the label is only
            // displayed.
            grid.Columns.Add(new DataGridComboBoxColumn
            {
                Header = L.T("VM.Set.ExtraKind"), Width = 200,
                SelectedValueBinding = new Binding("Kind"), SelectedValuePath = "Key",
                DisplayMemberPath = "Value",
                ItemsSource = Enum.GetValues(typeof(ExtraKind)).Cast<ExtraKind>()
                    .Select(v => new KeyValuePair<ExtraKind, string>(
                        v, L.T("VM.Opt.ExtraKind." + v))).ToList()
            });
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = L.T("VM.Set.ExtraName"), Binding = new Binding("Name"), Width = 220
            });
            // The delete toolbar is added above the grid it acts on.
            sp.Children.Add(Toolbar(grid, _extras));
            sp.Children.Add(grid);

            Header(sp, "VM.Set.FolderHeader");
            Text(sp, "SourceFolder", "VM.Set.SourceFolder", _s.SourceFolder, "VM.Set.SourceFolderHint", 460);
            Check(sp, "SourceFolderRecursive", "VM.Set.Recursive", _s.SourceFolderRecursive);
            Text(sp, "FolderModeTargetBase", "VM.Set.FolderTargetBase",
                 _s.FolderModeTargetBase, "VM.Set.FolderTargetBaseHint", 460);
            Combo(sp, "FolderModeLayout", "VM.Set.FolderLayout", _s.FolderModeLayout, "VM.Opt.FolderLayout");
            return sp;
        }

        private UIElement LayoutTab()
        {
            var sp = Panel();
            Header(sp, "VM.Set.PrefixHeader");
            Help(sp, "VM.Set.PrefixHelp");
            // Kept in a field for CommitGrids, like the extra-columns grid.
            var pGrid = _prefixGrid = Grid(_prefixes, 150);
            pGrid.Columns.Add(new DataGridTextColumn
            {
                Header = L.T("VM.Set.PrefixFrom"), Binding = new Binding("From"), Width = 340
            });
            pGrid.Columns.Add(new DataGridTextColumn
            {
                Header = L.T("VM.Set.PrefixTo"), Binding = new Binding("To"), Width = 300
            });
            sp.Children.Add(Toolbar(pGrid, _prefixes));
            sp.Children.Add(pGrid);

            Header(sp, "VM.Set.LayoutHeader");
            Text(sp, "RowFolderTemplate", "VM.Set.RowFolderTemplate",
                 _s.RowFolderTemplate, "VM.Set.RowFolderTemplateHint", 460);
            Combo(sp, "PartsLayout", "VM.Set.PartsLayout", _s.PartsLayout, "VM.Opt.PartsLayout");
            Text(sp, "PartLibraryPath", "VM.Set.PartLibrary", _s.PartLibraryPath, "VM.Set.PartLibraryHint", 460);
            Combo(sp, "UnlistedAssemblies", "VM.Set.Unlisted",
                  _s.UnlistedAssemblies, "VM.Opt.Unlisted");
            Help(sp, "VM.Set.UnlistedHelp");
            return sp;
        }

        private UIElement ToolboxTab()
        {
            var sp = Panel();
            Header(sp, "VM.Set.ToolboxHeader");
            // One entry per line here; Collect splits on CR, LF and semicolons, so entries
            // separated by ';' are accepted too.
            MultiLine(sp, "ToolboxPrefixes", "VM.Set.ToolboxPrefixes",
                      string.Join(Environment.NewLine, _s.ToolboxPrefixes), "VM.Set.ToolboxPrefixesHint");
            MultiLine(sp, "ToolboxContains", "VM.Set.ToolboxContains",
                      string.Join(Environment.NewLine, _s.ToolboxContains), "VM.Set.ToolboxContainsHint");
            Combo(sp, "ToolboxMode", "VM.Set.ToolboxMode", _s.ToolboxMode, "VM.Opt.Toolbox");

            Header(sp, "VM.Set.DrawingsHeader");
            Check(sp, "CopyDrawings", "VM.Set.CopyDrawings", _s.CopyDrawings);
            Text(sp, "DerivativeExtensions", "VM.Set.Derivatives",
                 string.Join(" ", _s.DerivativeExtensions), "VM.Set.DerivativesHint", 460);
            return sp;
        }

        private UIElement ConflictsTab()
        {
            var sp = Panel();
            Combo(sp, "DuplicateTargets", "VM.Set.Duplicates", _s.DuplicateTargets, "VM.Opt.Duplicate");
            Help(sp, "VM.Set.DuplicatesHelp");
            Combo(sp, "ExistingTargets", "VM.Set.Existing", _s.ExistingTargets, "VM.Opt.Existing");
            Help(sp, "VM.Set.ExistingHelp");
            Text(sp, "RenameSuffix", "VM.Set.RenameSuffix", _s.RenameSuffix, "VM.Set.RenameSuffixHint", 160);
            return sp;
        }

        private UIElement CheckInTab()
        {
            var sp = Panel();
            Text(sp, "CheckInCommentTemplate", "VM.Set.Comment",
                 _s.CheckInCommentTemplate, "VM.Set.CommentHint", 460);
            Check(sp, "KeepCheckedOut", "VM.Set.KeepCheckedOut", _s.KeepCheckedOut);
            Help(sp, "VM.Set.KeepCheckedOutHelp");
            // Text that cannot be parsed falls back to 240 when collected.
            Text(sp, "MaxPathLength", "VM.Set.MaxPath", _s.MaxPathLength.ToString(), "VM.Set.MaxPathHint", 80);
            return sp;
        }

        private UIElement DmTab()
        {
            var sp = Panel();
            Help(sp, "VM.Set.DmHelp");
            _keyStatus = new TextBlock
            {
                Margin = new Thickness(0, 6, 0, 8),
                FontWeight = FontWeights.SemiBold
            };
            sp.Children.Add(_keyStatus);

            var row = Row(sp, "VM.Set.DmNewKey");
            _keyBox = new PasswordBox { Width = 460, HorizontalAlignment = HorizontalAlignment.Left };
            // PasswordChanged fires both when the user types and when code sets Password, so
            // paste, file load and clear all flow through this handler into _newKey.
            _keyBox.PasswordChanged += (s, e) =>
            {
                _newKey = SecretProtector.CleanKey(_keyBox.Password);
                UpdateKeyStatus();
            };
            row.Children.Add(_keyBox);

            // The left margin of 260 matches the label column width, so the buttons line up under
            // the input box.
            var tools = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(260, 6, 0, 0) };
            tools.Children.Add(Tool(L.T("VM.Set.DmPaste"), PasteKey));
            tools.Children.Add(Tool(L.T("VM.Set.DmFromFile"), LoadKeyFile));
            tools.Children.Add(Tool(L.T("VM.Set.DmTest"), TestKey));
            tools.Children.Add(Tool(L.T("VM.Set.DmClear"), () =>
            {
                // Sets an empty string rather than null: this marks the key as deliberately
                // cleared, so Save stores an empty key instead of keeping the old one.
                _keyBox.Password = ""; _newKey = ""; UpdateKeyStatus();
            }));
            sp.Children.Add(tools);
            // Run once at build time with _newKey still null, so the status reflects whether a key
            // is already stored.
            UpdateKeyStatus();
            return sp;
        }

        // ---------------------------------------------- load / save FIELDS --

        private void UpdateKeyStatus()
        {
            // A pending value overrides the stored state. If _newKey is "" after Clear, has is
            // false, and the status shows missing in the warning color even when a key is stored.
            // If _newKey is null, the stored HasDmKey decides.
            bool has = _newKey != null ? _newKey.Length > 0 : _s.HasDmKey;
            // A non-empty pending key shows its character count; for example, a 40-character paste
            // shows the pending message with 40.
            _keyStatus.Text = _newKey != null && _newKey.Length > 0
                ? L.F("VM.Set.DmKeyPending", _newKey.Length)
                : has ? L.T("VM.Set.DmKeySet") : L.T("VM.Set.DmKeyMissing");
            _keyStatus.Foreground = (System.Windows.Media.Brush)Theme[has ? "Success" : "Warning"];
        }

        /// <summary>Reads the key from the clipboard, trying several text formats.</summary>
        private void PasteKey()
        {
            string text = null;
            foreach (var fmt in new[] { TextDataFormat.UnicodeText, TextDataFormat.Text,
                                        TextDataFormat.CommaSeparatedValue })
            {
                // A clipboard exception moves on to the next format. The loop stops at the first
                // format that yields non-empty text, so UnicodeText wins when present.
                try { if (Clipboard.ContainsText(fmt)) text = Clipboard.GetText(fmt); }
                catch { continue; }
                if (!string.IsNullOrEmpty(text)) break;
            }
            if (string.IsNullOrEmpty(text)) { Msg.Warn(L.T("VM.Set.DmPasteEmpty")); return; }
            // The text is cleaned before it is placed in the box; the resulting PasswordChanged
            // event cleans it again and updates the status.
            _keyBox.Password = SecretProtector.CleanKey(text);
            // The length reported is that of the cleaned key, not of the raw clipboard text.
            Msg.Info(L.F("VM.Set.DmPasted", _keyBox.Password.Length));
        }

        private void LoadKeyFile()
        {
            var p = FormDialog.PickOpen(null, L.T("VM.Set.DmFileFilter") + " (*.txt;*.lic;*.key)|*.txt;*.lic;*.key|*.*|*.*");
            if (p == null) return;
            // Read and IO exceptions are not caught here; they reach Msg.Guard, which wraps this
            // action through Tool.
            string text = System.IO.File.ReadAllText(p);
            var key = SecretProtector.CleanKey(text);
            // A file that holds nothing usable after cleaning leaves the box and the pending key
            // unchanged.
            if (key.Length == 0) { Msg.Warn(L.T("VM.Set.DmFileEmpty")); return; }
            _keyBox.Password = key;
            Msg.Info(L.F("VM.Set.DmPasted", key.Length));
        }

        private void TestKey()
        {
            // The ?? falls back to the stored key only when _newKey is null. After Clear, _newKey
            // is "", so the test reports the key as missing instead of testing the stored one.
            var key = _newKey ?? _s.DmLicenseKey;
            if (string.IsNullOrEmpty(key)) { Msg.Warn(L.T("VM.Set.DmKeyMissing")); return; }
            string result;
            // The out message is shown either way, as info on success and as a warning on failure.
            if (DmSession.TestKey(key, out result)) Msg.Info(result);
            else Msg.Warn(result);
        }

        /// <summary>Reads every field back into a settings instance.</summary>
        private MigrationSettings Collect()
        {
            // Reads a text value whether the field is a plain TextBox or a folder DockPanel whose
            // Tag holds its TextBox; any other control yields "".
            string T(string k)
            {
                var tb = _fields[k] as TextBox;
                if (tb != null) return tb.Text;
                var dp = _fields[k] as DockPanel;
                if (dp != null)
                {
                    var child = dp.Tag as TextBox;
                    if (child != null) return child.Text;
                }
                return "";
            }
            // The text is trimmed before parsing: " 12 " gives 12, while "abc" or an empty box
            // gives def.
            int I(string k, int def) { int v; return int.TryParse(T(k).Trim(), out v) ? v : def; }
            List<string> Lines(string k)
            {
                // Splits on line breaks and semicolons, then trims and drops blanks: "A;B\r\n
                // C\r\n" gives ["A", "B", "C"].
                return T(k).Split(new[] { '\r', '\n', ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
            }
            List<string> Words(string k)
            {
                // Splits on space, comma, semicolon and tab without trimming: "dwg, pdf;step"
                // gives ["dwg", "pdf", "step"].
                return T(k).Split(new[] { ' ', ',', ';', '\t' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            }

            // Must run first; otherwise a cell still in edit mode would not yet be written into
            // _prefixes or _extras.
            CommitGrids();
            // Writes into the window's working copy, not a new instance, so each Collect call
            // overwrites the same object.
            var s = _s;
            // A combo with no selection yields default(TE), the enum's zero value.
            s.SourceKind = C<SourceKind>("SourceKind");
            s.SourceVaultRoot = T("SourceVaultRoot");
            s.SourceVaultName = T("SourceVaultName");
            s.SourceSearchFolder = T("SourceSearchFolder");
            s.TargetVaultRoot = T("TargetVaultRoot");
            s.TargetVaultName = T("TargetVaultName");

            s.InputMode = C<InputMode>("InputMode");
            s.SheetName = T("SheetName");
            s.HeaderRow = I("HeaderRow", 1);
            s.ItemColumn = T("ItemColumn");
            s.FolderNameColumn = T("FolderNameColumn");
            s.TargetPathColumn = T("TargetPathColumn");
            s.ItemZeroPad = I("ItemZeroPad", 0);
            s.SearchExtensions = Words("SearchExtensions");
            // A new list holding the same row objects the grid edited.
            s.ExtraColumns = _extras.ToList();
            s.SourceFolder = T("SourceFolder");
            s.SourceFolderRecursive = C("SourceFolderRecursive");
            s.FolderModeTargetBase = T("FolderModeTargetBase");
            s.FolderModeLayout = C<FolderLayout>("FolderModeLayout");

            s.PrefixMaps = _prefixes.ToList();
            s.RowFolderTemplate = T("RowFolderTemplate");
            s.PartsLayout = C<PartsLayout>("PartsLayout");
            s.PartLibraryPath = T("PartLibraryPath");
            s.UnlistedAssemblies = C<UnlistedAssemblyMode>("UnlistedAssemblies");
            s.ToolboxPrefixes = Lines("ToolboxPrefixes");
            s.ToolboxContains = Lines("ToolboxContains");
            s.ToolboxMode = C<ToolboxMode>("ToolboxMode");
            s.CopyDrawings = C("CopyDrawings");
            s.DerivativeExtensions = Words("DerivativeExtensions");
            s.DuplicateTargets = C<DuplicateTargetMode>("DuplicateTargets");
            s.ExistingTargets = C<ExistingTargetMode>("ExistingTargets");
            s.RenameSuffix = T("RenameSuffix");
            s.CheckInCommentTemplate = T("CheckInCommentTemplate");
            s.KeepCheckedOut = C("KeepCheckedOut");
            s.MaxPathLength = I("MaxPathLength", 240);

            // Only an explicitly typed new key is collected.
            if (_newKey != null) s.DmLicenseKey = _newKey;

            s.Normalize();
            return s;
        }

        /// <summary>Forces any in-flight cell edit to commit before the read.</summary>
        private void CommitGrids()
        {
            // Each grid is skipped when null; a failing commit is swallowed so collecting can go
            // on.
            foreach (var g in new[] { _prefixGrid, _extraGrid })
                if (g != null)
                {
                    // Commits the whole current row, which also ends any open cell edit.
                    try { g.CommitEdit(DataGridEditingUnit.Row, true); }
                    catch { }
                }
        }

        // --------------------------------------------------------- BUILDERS --

        private static StackPanel Panel()
        {
            return new StackPanel { Margin = new Thickness(0, 10, 8, 10) };
        }

        private static ScrollViewer Scroll(UIElement e)
        {
            return new ScrollViewer { Content = e, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }

        private static void Header(StackPanel sp, string key)
        {
            sp.Children.Add(new TextBlock
            {
                Text = L.T(key).ToUpper(L.Culture),
                Style = (Style)Theme["SectionHeader"]
            });
        }

        private static void Help(StackPanel sp, string key)
        {
            sp.Children.Add(new TextBlock
            {
                Text = L.T(key),
                Style = (Style)Theme["Subtitle"],
                Margin = new Thickness(0, 2, 0, 8)
            });
        }

        private static StackPanel Row(StackPanel sp, string labelKey)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 3) };
            row.Children.Add(new TextBlock
            {
                Text = L.T(labelKey),
                Width = 260,
                Style = (Style)Theme["FieldLabel"],
                TextWrapping = TextWrapping.Wrap
            });
            sp.Children.Add(row);
            return row;
        }

        private static void Hint(StackPanel sp, string hintKey)
        {
            // A null hint key adds nothing, so fields without a hint take no extra row.
            if (hintKey == null) return;
            sp.Children.Add(new TextBlock
            {
                Text = L.T(hintKey), Margin = new Thickness(260, 0, 0, 4),
                FontSize = 11, TextWrapping = TextWrapping.Wrap,
                Foreground = (System.Windows.Media.Brush)Theme["TextSubtle"]
            });
        }

        private void Text(StackPanel sp, string key, string labelKey, string value, string hintKey, double width = 460)
        {
            var tb = new TextBox { Text = value ?? "", Width = width, HorizontalAlignment = HorizontalAlignment.Left };
            Row(sp, labelKey).Children.Add(tb);
            // Registering the same key twice overwrites the earlier control; Collect then reads
            // only the last one.
            _fields[key] = tb;
            Hint(sp, hintKey);
        }

        private void MultiLine(StackPanel sp, string key, string labelKey, string value, string hintKey)
        {
            var tb = new TextBox
            {
                Text = value ?? "", Width = 460, Height = 70, AcceptsReturn = true,
                TextWrapping = TextWrapping.NoWrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                VerticalContentAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            Row(sp, labelKey).Children.Add(tb);
            _fields[key] = tb;
            Hint(sp, hintKey);
        }

        private void FolderField(StackPanel sp, string key, string labelKey, string value, string hintKey)
        {
            var dock = new DockPanel { Width = 460 };
            var browse = new Button { Content = L.T("Common.Browse"), Margin = new Thickness(6, 0, 0, 0), MinWidth = 0 };
            DockPanel.SetDock(browse, Dock.Right);
            var tb = new TextBox { Text = value ?? "" };
            browse.Click += (s, e) =>
            {
                // Pass the current value so the picker opens there.
                var folder = FormDialog.PickFolder(tb.Text);
                if (folder != null) tb.Text = folder;
            };
            dock.Children.Add(browse);
            dock.Children.Add(tb);
            // The Tag is how Collect's text reader finds this TextBox inside the DockPanel.
            dock.Tag = tb;
            Row(sp, labelKey).Children.Add(dock);
            _fields[key] = dock;
            Hint(sp, hintKey);
        }

        private void Check(StackPanel sp, string key, string labelKey, bool value)
        {
            // The checkbox carries its own label text, so it takes the 260 margin instead of a Row
            // label.
            var cb = new CheckBox
            {
                Content = L.T(labelKey), IsChecked = value, Margin = new Thickness(260, 4, 0, 4)
            };
            sp.Children.Add(cb);
            _fields[key] = cb;
        }

        private void Combo<TE>(StackPanel sp, string key, string labelKey, TE value, string optionPrefix)
            where TE : struct
        {
            var combo = new ComboBox { Width = 460, HorizontalAlignment = HorizontalAlignment.Left };
            foreach (TE v in Enum.GetValues(typeof(TE)))
            {
                // The Tag holds the boxed enum value, which C<TE> reads back; the label comes from
                // the option prefix plus the value's name, such as "VM.Opt.Duplicate." plus the
                // member name.
                var item = new ComboBoxItem { Tag = v, Content = L.T(optionPrefix + "." + v) };
                combo.Items.Add(item);
                // Compares the boxed enum values, so only a member equal to the current setting is
                // preselected.
                if (v.Equals(value)) combo.SelectedItem = item;
            }
            // If the current value matches no enum member, the first item is selected instead of
            // leaving the combo empty.
            if (combo.SelectedItem == null && combo.Items.Count > 0)
                combo.SelectedIndex = 0;
            Row(sp, labelKey).Children.Add(combo);
            _fields[key] = combo;
        }

        private static DataGrid Grid<T>(ObservableCollection<T> items, double height)
        {
            // CanUserAddRows adds a blank new-item row at the bottom of the grid; typing in it
            // creates a new instance of the row type.
            return new DataGrid
            {
                ItemsSource = items, CanUserAddRows = true,
                SelectionUnit = DataGridSelectionUnit.FullRow,
                SelectionMode = DataGridSelectionMode.Single,
                Height = height, Margin = new Thickness(0, 4, 0, 8),
                HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 600
            };
        }

        private static StackPanel Toolbar<T>(DataGrid grid, ObservableCollection<T> items)
            where T : class
        {
            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    Tool(L.T("Common.Delete"), () =>
                    {
                        // The pending edit is committed before the selection is read. The new-item
                        // placeholder row is not a T, so the cast yields null and deleting it does
                        // nothing.
                        grid.CommitEdit();
                        var sel = grid.SelectedItem as T;
                        if (sel != null) items.Remove(sel);
                    })
                }
            };
        }

        private static Button Tool(string text, Action a)
        {
            var b = new Button { Content = text, Style = (Style)Theme["ToolButton"] };
            // Every tool action runs through Msg.Guard, which is where exceptions from actions
            // such as LoadKeyFile end up.
            b.Click += (s, e) => Msg.Guard(a);
            return b;
        }

        private bool C(string k)
        {
            var cb = _fields[k] as CheckBox;
            // IsChecked is a nullable bool; only an explicit true counts, and a missing or
            // non-checkbox control gives false.
            return cb != null && cb.IsChecked == true;
        }

        private TE C<TE>(string k) where TE : struct
        {
            var combo = _fields[k] as ComboBox;
            var sel = combo?.SelectedItem as ComboBoxItem;
            // With no selected item, or a Tag of another type, default(TE) is returned, which is
            // the enum's zero value.
            return sel?.Tag is TE ? (TE)sel.Tag : default(TE);
        }
    }
}
