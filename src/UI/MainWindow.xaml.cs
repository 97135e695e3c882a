/*
 * Main VaultMigrate screen: it gathers input (a list file with a sheet name, or a source folder),
 * shows a rule summary and license state, and starts preview or apply runs. All edits go through
 * one MigrationSettings object, which CollectInputs saves before every action. Start turns the
 * saved settings into a RunRequest and runs MigrationRun.Execute through JobRunner. Start then
 * reads the returned RunReport back into the summary line and the report buttons. Apply differs
 * from preview by a license gate, a confirmation prompt and a row limit for trial licenses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Sofa.Core.Excel;
using Sofa.Core.Licensing;
using Sofa.Core.Localization;
using Sofa.Core.Logging;
using Sofa.Core.UI;
using VaultMigrate.Engine;
using VaultMigrate.Run;
using InputMode = VaultMigrate.Engine.InputMode;

namespace VaultMigrate.UI;

/// <summary>Ana ekran: giriş, kural özeti, kontrol/önizleme/uygula.</summary>
public partial class MainWindow : SofaWindow
{
    /// <summary>
    /// Shared state for every handler; after the settings dialog returns true it is replaced by a
    /// fresh MigrationSettings.Load().
    /// </summary>
    private MigrationSettings _settings;
    /// <summary>
    /// Folder of the latest run's report; stays null until a run returns a report, which keeps the
    /// report buttons inert.
    /// </summary>
    private string _lastReportDir;

    /// <summary>
    /// Order matters: VmApp.Ensure runs before any VmApp member is read, and Texts builds the grid
    /// columns before settings are loaded into the controls.
    /// </summary>
    public MainWindow()
    {
        VmApp.Ensure();
        InitializeComponent();

        ShowInTaskbar = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Title = "VaultMigrate " + VmApp.Version;

        Texts();
        _settings = MigrationSettings.Load();
        LoadInputs();
        RefreshRules();
        RefreshLicense();
    }

    /// <summary>
    /// Meant to run once, from the constructor: each call adds six more DataGrid columns.
    /// </summary>
    private void Texts()
    {
        SubtitleText.Text = L.T("VM.Main.Subtitle");
        LicenseButton.Content = L.T("Common.License");
        SettingsButton.Content = L.T("VM.Main.Rules");

        InputHeader.Text = L.T("VM.Main.Input").ToUpper(L.Culture);
        ListModeRadio.Content = L.T("VM.Opt.InputMode.List");
        FolderModeRadio.Content = L.T("VM.Opt.InputMode.Folder");
        ListLabel.Text = L.T("VM.Main.ListFile");
        BrowseListButton.Content = L.T("Common.Browse");
        SheetLabel.Text = L.T("VM.Set.SheetName");
        CheckListButton.Content = L.T("VM.Main.CheckList");
        FolderLabel.Text = L.T("VM.Set.SourceFolder");
        BrowseFolderButton.Content = L.T("Common.Browse");
        RecursiveCheck.Content = L.T("VM.Set.Recursive");

        RulesHeader.Text = L.T("VM.Main.RulesSummary").ToUpper(L.Culture);
        EditRulesButton.Content = L.T("VM.Main.EditRules");

        CheckHeader.Text = L.T("VM.Main.ListCheck").ToUpper(L.Culture);
        CheckSummary.Text = L.T("VM.Main.ListCheckHint");

        PreviewButton.Content = L.T("VM.Main.Preview");
        ApplyButton.Content = L.T("VM.Main.Apply");
        OpenReportButton.Content = L.T("VM.Main.OpenReport");
        ReportsFolderButton.Content = L.T("VM.Main.ReportsFolder");
        OpenReportButton.IsEnabled = false;
        LastRunText.Text = "";

        // Each column binds to a MigrationEntry property by name, so renaming a property keeps the
        // binding valid.
        EntryGrid.Columns.Add(new DataGridTextColumn
        {
            Header = L.T("VM.Rep.Col.Row"),
            Binding = new Binding(nameof(MigrationEntry.Row)), Width = 50,
        });
        EntryGrid.Columns.Add(new DataGridTextColumn
        {
            Header = L.T("VM.Rep.Col.Item"),
            Binding = new Binding(nameof(MigrationEntry.ItemNo)), Width = 150,
        });
        EntryGrid.Columns.Add(new DataGridTextColumn
        {
            Header = L.T("VM.Rep.Col.FolderName"),
            Binding = new Binding(nameof(MigrationEntry.FolderName)), Width = 180,
        });
        EntryGrid.Columns.Add(new DataGridTextColumn
        {
            Header = L.T("VM.Rep.Col.TargetFolder"),
            Binding = new Binding(nameof(MigrationEntry.TargetFolderFullPath)), Width = 330,
        });
        EntryGrid.Columns.Add(new DataGridTextColumn
        {
            Header = L.T("VM.Rep.Col.Problem"),
            Binding = new Binding(nameof(MigrationEntry.ProblemsText)), Width = 260,
        });
        EntryGrid.Columns.Add(new DataGridTextColumn
        {
            Header = L.T("VM.Rep.Col.Warnings"),
            Binding = new Binding(nameof(MigrationEntry.WarningsText)), Width = 200,
        });
    }

    /// <summary>
    /// Window handle as an int for RunRequest; 0 if the handle cannot be read.
    /// </summary>
    private int OwnerHwnd { get { try { return new WindowInteropHelper(this).Handle.ToInt32(); } catch { return 0; } } }

    /// <summary>
    /// LoadSheets runs before SheetBox.Text is set, so the saved sheet name is shown even if it is
    /// not in the workbook's list.
    /// </summary>
    private void LoadInputs()
    {
        ListModeRadio.IsChecked = _settings.InputMode == InputMode.List;
        FolderModeRadio.IsChecked = _settings.InputMode == InputMode.Folder;
        ListPathBox.Text = _settings.LastListPath ?? "";
        FolderPathBox.Text = _settings.SourceFolder ?? "";
        RecursiveCheck.IsChecked = _settings.SourceFolderRecursive;
        LoadSheets();
        SheetBox.Text = _settings.SheetName ?? "";
        UpdateModePanels();
    }

    /// <summary>
    /// Copies the controls into _settings and saves them. A failed save is only logged, so the run
    /// goes on with the in-memory values.
    /// </summary>
    private void CollectInputs()
    {
        // Any state other than a checked Folder radio, including null, counts as List mode.
        _settings.InputMode = FolderModeRadio.IsChecked == true ? InputMode.Folder : InputMode.List;
        _settings.LastListPath = ListPathBox.Text.Trim();
        _settings.SourceFolder = FolderPathBox.Text.Trim();
        _settings.SourceFolderRecursive = RecursiveCheck.IsChecked == true;
        _settings.SheetName = (SheetBox.Text ?? "").Trim();
        try { _settings.Save(); } catch (Exception ex) { Log.Warn("Ayar kaydedilemedi: " + ex.Message); }
    }

    private void UpdateModePanels()
    {
        // Folder mode hides the list panel and disables the list check, because that check reads
        // only list files.
        bool folder = FolderModeRadio.IsChecked == true;
        ListPanel.Visibility = folder ? Visibility.Collapsed : Visibility.Visible;
        FolderPanel.Visibility = folder ? Visibility.Visible : Visibility.Collapsed;
        CheckListButton.IsEnabled = !folder;
    }

    private void OnModeChanged(object sender, RoutedEventArgs e)
    {
        // Checked events can fire during InitializeComponent, before ListPanel is assigned; the
        // guard skips only that case (not loaded and panel still null).
        if (!IsLoaded && ListPanel == null) return;
        UpdateModePanels();
    }

    private void OnBrowseList(object sender, RoutedEventArgs e)
    {
        var path = FormDialog.PickOpen(ListPathBox.Text,
            L.T("VM.Main.ListFilter") + " (*.xlsx;*.xlsm;*.csv;*.txt)|*.xlsx;*.xlsm;*.csv;*.txt|*.*|*.*");
        // PickOpen returns null on cancel, which leaves the path and sheets unchanged.
        if (path == null) return;
        ListPathBox.Text = path;
        LoadSheets();
    }

    /// <summary>
    /// Sheet names are read again on each path change.
    /// </summary>
    private void OnListPathChanged(object sender, RoutedEventArgs e) => LoadSheets();

    /// <summary>xlsx ise sayfa adlarını okur; başkası gelirse önceki değer korunur.</summary>
    private void LoadSheets()
    {
        // The typed sheet name is saved before the items are cleared and put back afterwards, so
        // it survives even when the new workbook does not contain it.
        var current = SheetBox.Text;
        SheetBox.Items.Clear();
        var path = ListPathBox.Text.Trim();
        try
        {
            // Only existing .xlsx/.xlsm files supply sheet names; for .csv, .txt or a missing file
            // the dropdown stays empty.
            var ext = PathSafe.ExtensionLower(path);
            if ((ext == ".xlsx" || ext == ".xlsm") && File.Exists(path))
                foreach (var name in XlsxReader.SheetNames(path)) SheetBox.Items.Add(name);
        }
        catch (Exception ex) { Log.Warn("Sayfa adları okunamadı: " + ex.Message); }
        SheetBox.Text = current;
    }

    private void OnBrowseFolder(object sender, RoutedEventArgs e)
    {
        var current = FolderPathBox.Text.Trim();
        // A relative folder is resolved against the source vault root, so the picker opens at the
        // real location.
        if (!PathSafe.IsRooted(current) && _settings.SourceVaultRoot.Length > 0)
            current = PathSafe.Combine(_settings.SourceVaultRoot, current);
        var folder = FormDialog.PickFolder(current);
        if (folder != null) FolderPathBox.Text = folder;
    }

    private void OnCheckList(object sender, RoutedEventArgs e)
    {
        // Msg.Guard wraps the whole check, so read errors reach the user instead of escaping the
        // handler.
        Msg.Guard(() =>
        {
            CollectInputs();
            var path = _settings.LastListPath;
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            { Msg.Info(L.T("VM.Main.SelectList")); return; }

            // ListReader returns the parsed rows and, through fatal, list-level errors that are
            // not tied to one row.
            var entries = ListReader.Read(path, _settings, out var fatal);
            EntryGrid.ItemsSource = entries;

            // Example: 10 rows, 2 invalid and 3 with warnings give the counts 10, 2, 3, and the
            // summary is drawn in Danger because invalid > 0.
            int invalid = entries.Count(x => !x.IsValid);
            int warned = entries.Count(x => x.Warnings.Count > 0);
            CheckSummary.Text = L.F("VM.Main.ListCheckResult", entries.Count, invalid, warned)
                + (fatal.Count > 0 ? "  —  " + string.Join(" | ", fatal) : "");
            CheckSummary.Foreground = (Brush)Theme[invalid > 0 || fatal.Count > 0 ? "Danger" : "Success"];
        });
    }

    private void RefreshRules()
    {
        // Refreshed after construction and after every settings dialog, whatever the dialog
        // result.
        RulesText.Text = MigrationRun.RulesSummary(_settings);

        // Ayarlardan bitmeden de sorun ve uyarıları göster — kullanıcı Ayarlar'a
        // girmeden neyin eksik olduğunu bilemiyordu.
        var problems = _settings.Validate(forApply: false, checkDisk: false);
        // Validation here skips apply-only and disk checks. For example, 2 problems and 1 hint
        // give three lines ("•", "•", "⚠") shown in Danger; hints alone are shown in Warning.
        var hints = _settings.Warnings();
        SettingsWarnText.Text = string.Join("\n",
            problems.Select(x => "• " + x).Concat(hints.Select(x => "⚠ " + x)));
        SettingsWarnText.Foreground = (Brush)Theme[problems.Count > 0 ? "Danger" : "Warning"];
    }

    private void RefreshLicense()
    {
        var manager = VmApp.License;
        var state = manager.State;
        // The enum name forms the localization key, so each LicenseState value needs a matching
        // "License.State.*" text.
        var text = L.T("License.State." + state.ToString());
        // Days left are appended only for Trial and Licensed states.
        if (state == LicenseState.Trial || state == LicenseState.Licensed)
            text += " · " + L.F("License.DaysLeft", manager.DaysLeft);
        LicenseText.Text = text;

        bool valid = state == LicenseState.Licensed;
        bool trial = state == LicenseState.Trial;
        // Licensed maps to Success colors, Trial to Primary, and every other state to Danger.
        LicenseBadge.Background = (Brush)Theme[valid ? "SuccessSoft" : trial ? "PrimarySoft" : "DangerSoft"];
        LicenseText.Foreground = (Brush)Theme[valid ? "Success" : trial ? "Primary" : "Danger"];

        ApplyButton.ToolTip = valid ? null :
            trial ? L.F("VM.Lic.TrialTooltip", 5) :
                    L.T("VM.Lic.ApplyNeedsLicense");
    }

    private void OnLicense(object sender, RoutedEventArgs e)
    {
        // The license dialog's result is ignored; the badge is refreshed afterwards either way, so
        // any activation shows up.
        Msg.Guard(() => new LicenseWindow(VmApp.License).ShowDialogOwned(new WindowInteropHelper(this).Handle));
        RefreshLicense();
    }

    private void OnSettings(object sender, RoutedEventArgs e)
    {
        CollectInputs();
        var win = new SettingsWindow(_settings);
        // On OK the settings are reloaded from storage rather than taken from the edited object,
        // and the input controls are refilled from them.
        if (win.ShowDialogOwned(new WindowInteropHelper(this).Handle) == true)
        {
            _settings = MigrationSettings.Load();
            LoadInputs();
        }
        RefreshRules();
    }

    private void OnPreview(object sender, RoutedEventArgs e) => Msg.Guard(() => Start(true));

    private void OnApply(object sender, RoutedEventArgs e)
    {
        Msg.Guard(() =>
        {
            var manager = VmApp.License;
            // LicenseGate decides whether apply may run at all; the badge is refreshed on both
            // paths so it reflects the gate's outcome.
            if (!LicenseGate.Require(manager, "VAULTMIGRATE")) { RefreshLicense(); return; }
            RefreshLicense();

            CollectInputs();
            // The vault name is preferred in the prompt; the root path is shown only when no name
            // is set.
            var target = string.IsNullOrEmpty(_settings.TargetVaultName) ? _settings.TargetVaultRoot : _settings.TargetVaultName;
            var warning = L.F("VM.Main.ConfirmApply", target,
                _settings.KeepCheckedOut ? L.T("VM.Main.WillStayCheckedOut") : L.T("VM.Main.WillCheckIn"));
            // Trial users are told in the prompt about the row limit that Start applies.
            if (manager.State == LicenseState.Trial)
                warning += "\n\n" + L.F("VM.Lic.TrialConfirm", 5);
            if (!Msg.Confirm(warning)) return;
            Start(false);
        });
    }

    /// <summary>
    /// Shared by preview (true) and apply (false). Steps: save the inputs, check the list file,
    /// validate, build the request, run it as a job, then show the report.
    /// </summary>
    private void Start(bool preview)
    {
        CollectInputs();
        // Only list mode checks for the file here; folder mode is left to Validate with checkDisk.
        if (_settings.InputMode == InputMode.List &&
            (string.IsNullOrEmpty(_settings.LastListPath) || !File.Exists(_settings.LastListPath)))
        { Msg.Info(L.T("VM.Main.SelectList")); return; }

        // Eksik ayar istemciye takılıp kalmasın — doğrula, net mesaj ver.
        var problems = _settings.Validate(forApply: !preview, checkDisk: true);
        // Validation includes apply-only rules when this is not a preview; any problem stops the
        // run before a job starts.
        if (problems.Count > 0)
        {
            Msg.Warn(L.T("VM.Val.Header") + "\n\n• " + string.Join("\n• ", problems));
            return;
        }

        var manager = VmApp.License;
        bool trial = manager.State == LicenseState.Trial;

        // TrialRowLimit is 5 only for a trial apply; 0 is passed for previews and licensed runs,
        // so previews always plan every row.
        var req = new RunRequest
        {
            Settings = _settings,
            ListPath = _settings.LastListPath,
            PreviewOnly = preview,
            // Deneme: gerçek çalışma en fazla N kayıt. Önizleme her zaman tam plan üretir.
            TrialRowLimit = !preview && trial ? 5 : 0,
            LicenseNote = L.T("License.State." + manager.State) +
                (!preview && trial ? " — " + L.F("VM.Lic.TrialTooltip", 5) : ""),
            OwnerHwnd = OwnerHwnd,
        };

        // Set inside the job delegate; if Execute never returns, it stays null and the screen is
        // left unchanged.
        RunReport report = null;
        JobRunner.Run((preview ? L.T("VM.Main.Preview") : L.T("VM.Main.Apply")) + " — VaultMigrate",
            job =>
            {
                // Windows are read on the UI thread; the newest JobWindow's handle replaces the
                // owner handle, so the run uses the progress window instead of this one.
                Application.Current?.Dispatcher.Invoke(() =>   // pencereler yalnız arayüz iş parçacığında okunur
                {
                    var win = Application.Current.Windows.OfType<JobWindow>().LastOrDefault();
                    if (win != null) req.OwnerHwnd = new WindowInteropHelper(win).Handle.ToInt32();
                });
                // The context is disposed when the job delegate ends, including its attached run
                // log.
                using var ctx = new JobRunContext(job);
                // Once MigrationRun creates the report folder, the job log is also written to
                // run.log inside it.
                req.ReportDirCreated = dir => ctx.AttachRunLog(Path.Combine(dir, "run.log"));
                report = MigrationRun.Execute(req, ctx);
            },
            false, new WindowInteropHelper(this).Handle);

        if (report == null) return;
        _lastReportDir = report.ReportDir;
        // The button is enabled only if the report folder actually exists on disk.
        OpenReportButton.IsEnabled = Directory.Exists(_lastReportDir);
        // Missing plan data counts as 0 unresolved references and 0 conflicts; a fatal error is
        // added on its own line.
        LastRunText.Text = (preview ? L.T("VM.Main.Preview") : L.T("VM.Main.Apply")) + ": " +
            L.F("VM.Main.RunSummary", report.RowCount, report.FoundEntryCount, report.TotalNodes,
                report.PlannedCopyCount, report.DoneCount, report.NodeErrorCount,
                report.Plan?.UnresolvedRefs.Count ?? 0, report.Plan?.Conflicts.Count ?? 0) +
            (string.IsNullOrEmpty(report.FatalError) ? "" : "\n" + report.FatalError);
        // Muted only when there is no fatal error and no node errors; otherwise the line is shown
        // in Danger.
        LastRunText.Foreground = (Brush)Theme[string.IsNullOrEmpty(report.FatalError) && report.NodeErrorCount == 0
            ? "TextMuted" : "Danger"];
        // The report opens automatically after each run.
        OpenReport();
    }

    /// <summary>
    /// Opens report.html if it exists, otherwise the report folder itself.
    /// </summary>
    private void OpenReport()
    {
        if (string.IsNullOrEmpty(_lastReportDir)) return;
        var html = Path.Combine(_lastReportDir, "report.html");
        Shell(File.Exists(html) ? html : _lastReportDir);
    }

    private void OnOpenReport(object sender, RoutedEventArgs e) => OpenReport();

    /// <summary>
    /// The reports root is created first so opening it cannot fail for a missing folder; the latest
    /// run's folder is preferred when known.
    /// </summary>
    private void OnReportsFolder(object sender, RoutedEventArgs e)
    {
        Directory.CreateDirectory(ReportWriter.ReportsRoot);
        Shell(string.IsNullOrEmpty(_lastReportDir) ? ReportWriter.ReportsRoot : _lastReportDir);
    }

    /// <summary>
    /// Shell execution opens files with their associated program and folders in the file browser;
    /// failures are only logged.
    /// </summary>
    private static void Shell(string path)
    {
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Warn("Açılamadı: " + path + " — " + ex.Message); }
    }
}
