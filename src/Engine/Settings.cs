/*
 * Defines the per-user migration settings: vault names and roots, spreadsheet column layout,
 * prefix mappings, part-library and toolbox options, copy behaviour and a protected license key.
 * Load and Save both run Normalize, so stored and in-memory values share one cleaned form with
 * defaults restored and numbers clamped. ExportProfile writes a copy with the protected key
 * blanked, while ImportProfile keeps the current key instead of whatever the file holds. Validate
 * returns blocking problems and Warnings returns advisory notes, both as localized text; Clone
 * copies by serialising and deserialising through Json.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Sofa.Core.Logging;
using Sofa.Core.Localization;
using Sofa.Core.Settings;
using Sofa.Core.Util;

namespace VaultMigrate.Engine
{
    /// <summary>
    /// Bir önek eşlemesi / toolbox satırı: From → To (hedef kasaya göre göreli klasör).
    /// </summary>
    public sealed class PrefixMap
    {
        public string From { get; set; } = "";
        public string To { get; set; } = "";
    }

    public sealed class ExtraColumn
    {
        public ExtraKind Kind { get; set; }
        public string Column { get; set; } = "";
        public string Name { get; set; } = "";
    }

    /// <summary>Göç ayarları — Excel listesi (ana liste) + eşlemeler + kasa kökleri + opsiyonlar.</summary>
    public sealed class MigrationSettings
    {
        /// <summary>
        /// The same store name is used by Load and Save, so both address the same stored settings.
        /// </summary>
        public const string StoreName = "settings";

        public int SchemaVersion { get; set; } = 1;

        public SourceKind SourceKind { get; set; }

        public string SourceVaultName { get; set; } = "";
        public string SourceVaultRoot { get; set; } = "";
        public string TargetVaultName { get; set; } = "";
        public string TargetVaultRoot { get; set; } = "";

        public string SourceSearchFolder { get; set; } = "";

        /// <summary>Son yüklenen liste dosyasının tam yolu.</summary>
        public string LastListPath { get; set; } = "";

        public InputMode InputMode { get; set; } = InputMode.List;

        // ── Excel liste okuma ──
        public string SheetName { get; set; } = "";
        /// <summary>
        /// Normalize resets any value of zero or below back to 1.
        /// </summary>
        public int HeaderRow { get; set; } = 1;
        public string ItemColumn { get; set; } = "B";
        public string FolderNameColumn { get; set; } = "C";
        public string TargetPathColumn { get; set; } = "D";
        public List<ExtraColumn> ExtraColumns { get; set; } = new List<ExtraColumn>();
        /// <summary>
        /// Normalize resets values outside 0 to 64 back to 0.
        /// </summary>
        public int ItemZeroPad { get; set; } = 0;
        /// <summary>
        /// If normalisation leaves this list empty, Normalize restores these two defaults.
        /// </summary>
        public List<string> SearchExtensions { get; set; } = new List<string> { ".sldasm", ".sldprt" };

        // ── Klasör girdisi ──
        public string SourceFolder { get; set; } = "";
        public bool SourceFolderRecursive { get; set; } = true;
        public FolderLayout FolderModeLayout { get; set; }
        public string FolderModeTargetBase { get; set; } = "";

        // ── Yol eşlemeleri (en uzun önek kazanır) ──
        public List<PrefixMap> PrefixMaps { get; set; } = new List<PrefixMap>();

        /// <summary>Satır klasör adı şablonu (varsayılan: {FolderName}).</summary>
        public string RowFolderTemplate { get; set; } = "{FolderName}";

        // ── Parça kütüphanesi ──
        public string PartLibraryPath { get; set; } = "";          // hedef kasa içindeki göreli yol
        public PartsLayout PartsLayout { get; set; }
        public UnlistedAssemblyMode UnlistedAssemblies { get; set; }
        public List<string> ToolboxPrefixes { get; set; } = new List<string>();
        /// <summary>
        /// Normalize trims entries and turns '/' into '\', so patterns may be typed with either
        /// separator.
        /// </summary>
        public List<string> ToolboxContains { get; set; } = new List<string> { @"\SOLIDWORKS Data\browser\" };
        public ToolboxMode ToolboxMode { get; set; }

        // ── Kopyalama ──
        public bool CopyDrawings { get; set; } = true;
        public List<string> DerivativeExtensions { get; set; } = new List<string> { ".pdf", ".dxf", ".dwg", ".step", ".stp" };
        /// <summary>
        /// Normalize replaces any suffix that is blank or lacks the {N} placeholder with "_{N}".
        /// </summary>
        public string RenameSuffix { get; set; } = "_{N}";
        public DuplicateTargetMode DuplicateTargets { get; set; }
        public ExistingTargetMode ExistingTargets { get; set; }
        public bool KeepCheckedOut { get; set; } = false;
        public string CheckInCommentTemplate { get; set; } = L.Pick("Kasa arası göç ({SourceVault}) — {Date:dd.MM.yyyy HH:mm}", "Vault migration ({SourceVault}) — {Date:yyyy-MM-dd HH:mm}");
        /// <summary>
        /// Normalize resets values of zero or below, or above 32000, back to 240.
        /// </summary>
        public int MaxPathLength { get; set; } = 240;

        // ── Lisans anahtarı (şifreli) ──
        public string DmKeyProtected { get; set; } = "";

        /// <summary>
        /// Reading decrypts DmKeyProtected on every access; writing cleans the key and stores only
        /// the protected form. ScriptIgnore keeps this plaintext property out of
        /// JavaScriptSerializer output, so only DmKeyProtected is persisted.
        /// </summary>
        [ScriptIgnore]
        public string DmLicenseKey
        {
            get { return SecretProtector.Unprotect(DmKeyProtected); }
            set { DmKeyProtected = SecretProtector.Protect(SecretProtector.CleanKey(value)); }
        }

        /// <summary>
        /// Only checks that a protected string is present; it does not check that the string can be
        /// decrypted.
        /// </summary>
        [ScriptIgnore]
        public bool HasDmKey { get { return !string.IsNullOrEmpty(DmKeyProtected); } }

        /// <summary>Hedef kasa içindeki göreli parça kütüphanesi yolu → mutlak.</summary>
        [ScriptIgnore]
        public string PartLibraryFullPath
        {
            // Blank library path gives an empty string; otherwise the relative path, which
            // Normalize stripped of leading and trailing backslashes, is combined with the target
            // vault root.
            get { return string.IsNullOrWhiteSpace(PartLibraryPath) ? "" : PathSafe.Combine(TargetVaultRoot, PartLibraryPath); }
        }

        // ─────────────────────────────────────────────────────────────────────
        public static ISettingsBackend Backend
        {
            // Each access creates a new backend over the "VaultMigrate" folder under
            // AppPaths.RoamingData.
            get { return new FolderSettingsBackend(Path.Combine(AppPaths.RoamingData, "VaultMigrate")); }
        }

        public static MigrationSettings Load()
        {
            MigrationSettings s = SettingsStore.Load<MigrationSettings>(Backend, StoreName);
            // Normalizing right after loading gives hand-edited or older stored settings the same
            // defaults and limits as saved ones.
            s.Normalize();
            return s;
        }

        public void Save()
        {
            Normalize();
            SettingsStore.Save(Backend, StoreName, this);
        }

        public void ExportProfile(string path)
        {
            MigrationSettings copy = Clone();
            // The key is blanked on a clone, so the live settings object keeps its key after
            // export.
            copy.DmKeyProtected = "";
            SettingsStore.Export(copy, path);
        }

        public static MigrationSettings ImportProfile(string path, MigrationSettings current)
        {
            MigrationSettings s = SettingsStore.Import<MigrationSettings>(path);
            // The imported profile always takes the key from the current settings; a null current
            // gives an empty key.
            s.DmKeyProtected = current?.DmKeyProtected ?? "";
            s.Normalize();
            return s;
        }

        public MigrationSettings Clone()
        {
            return Json.Deserialize<MigrationSettings>(Json.Serialize(this));
        }

        public void Normalize()
        {
            SourceVaultName = (SourceVaultName ?? "").Trim();
            TargetVaultName = (TargetVaultName ?? "").Trim();
            SourceVaultRoot = PathSafe.Normalize(SourceVaultRoot);
            TargetVaultRoot = PathSafe.Normalize(TargetVaultRoot);
            SourceSearchFolder = TrimRel(SourceSearchFolder);
            PartLibraryPath = TrimRel(PartLibraryPath);
            FolderModeTargetBase = TrimRel(FolderModeTargetBase);
            SourceFolder = PathSafe.Normalize(SourceFolder);
            SheetName = (SheetName ?? "").Trim();
            ItemColumn = (ItemColumn ?? "").Trim();
            FolderNameColumn = (FolderNameColumn ?? "").Trim();
            TargetPathColumn = (TargetPathColumn ?? "").Trim();
            RowFolderTemplate = (RowFolderTemplate ?? "").Trim();
            if (string.IsNullOrWhiteSpace(RenameSuffix) || !RenameSuffix.Contains("{N}")) RenameSuffix = "_{N}";
            if (HeaderRow <= 0) HeaderRow = 1;
            if (MaxPathLength <= 0 || MaxPathLength > 32000) MaxPathLength = 240;
            if (ItemZeroPad < 0 || ItemZeroPad > 64) ItemZeroPad = 0;

            // Drops entries with a blank From, normalizes From, tidies To, keeps the first entry
            // of each From ignoring case, then sorts the longest From first so the first matching
            // entry is also the longest. Example: "C:\Vault\A\B" is placed before "C:\Vault\A".
            PrefixMaps = (PrefixMaps ?? new List<PrefixMap>())
                .Where(m => m != null && !string.IsNullOrWhiteSpace(m.From))
                .Select(m => new PrefixMap { From = PathSafe.Normalize(m.From), To = TrimRel(m.To) })
                .GroupBy(m => m.From, StringComparer.OrdinalIgnoreCase) // yinelenen öneki at
                .Select(g => g.First())
                .OrderByDescending(m => m.From.Length)
                .ToList();
            // Prefixes that normalize to an empty string are dropped, and duplicates are removed
            // ignoring case.
            ToolboxPrefixes = (ToolboxPrefixes ?? new List<string>())
                .Select(PathSafe.Normalize).Where(p => p.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            ToolboxContains = (ToolboxContains ?? new List<string>())
                .Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim().Replace('/', '\\')).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            DerivativeExtensions = NormalizeExtensions(DerivativeExtensions);
            SearchExtensions = NormalizeExtensions(SearchExtensions);
            if (SearchExtensions.Count == 0) SearchExtensions = new List<string> { ".sldasm", ".sldprt" };
            // Extra columns missing either a column letter or a name are dropped; the rest are
            // rebuilt with trimmed text and the same Kind.
            ExtraColumns = (ExtraColumns ?? new List<ExtraColumn>())
                .Where(c => c != null && !string.IsNullOrWhiteSpace(c.Column) && !string.IsNullOrWhiteSpace(c.Name))
                .Select(c => new ExtraColumn { Column = c.Column.Trim(), Kind = c.Kind, Name = c.Name.Trim() }).ToList();
        }

        /// <summary>
        /// Each entry is trimmed, stripped of leading '*', lower-cased and given a leading dot; for
        /// example "*.PDF" becomes ".pdf" and "dxf" becomes ".dxf", and blanks and duplicates are
        /// dropped.
        /// </summary>
        public static List<string> NormalizeExtensions(IEnumerable<string> list)
        {
            return (list ?? new List<string>())
                .Where(e => !string.IsNullOrWhiteSpace(e))
                .Select(e => e.Trim().TrimStart('*').ToLowerInvariant())
                .Select(e => e.StartsWith(".") ? e : "." + e)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private static string TrimRel(string p)
        {
            // For example " /Parts/Lib/ " becomes "Parts\Lib"; blank input gives an empty string.
            return string.IsNullOrWhiteSpace(p) ? "" : p.Trim().Replace('/', '\\').Trim('\\');
        }

        [ScriptIgnore]
        public bool NeedsPartLibrary
        {
            get
            {
                // Any one of these three options places files in the part library, so Validate
                // requires PartLibraryPath when this is true.
                return PartsLayout == PartsLayout.ByProject ||
                       UnlistedAssemblies == UnlistedAssemblyMode.ToLibrary ||
                       ToolboxMode == ToolboxMode.CopyAsPart;
            }
        }

        public List<string> Validate(bool forApply, bool checkDisk = true)
        {
            List<string> p = new List<string>();
            if (string.IsNullOrWhiteSpace(SourceVaultRoot)) p.Add(L.T("VM.Val.SourceRoot"));
            if (string.IsNullOrWhiteSpace(TargetVaultRoot)) p.Add(L.T("VM.Val.TargetRoot"));
            // With checkDisk false the directory existence checks are skipped, so settings can be
            // validated without touching the disk.
            if (checkDisk && !string.IsNullOrWhiteSpace(SourceVaultRoot) && !Directory.Exists(SourceVaultRoot))
                p.Add(L.F("VM.Val.SourceRootMissing", SourceVaultRoot));
            if (checkDisk && !string.IsNullOrWhiteSpace(TargetVaultRoot) && !Directory.Exists(TargetVaultRoot))
                p.Add(L.F("VM.Val.TargetRootMissing", TargetVaultRoot));
            // Roots are compared ignoring case; both are normalized by Normalize before saving.
            if (!string.IsNullOrWhiteSpace(SourceVaultRoot) && SourceVaultRoot.Equals(TargetVaultRoot, StringComparison.OrdinalIgnoreCase))
                p.Add(L.T("VM.Val.SameRoot"));
            if (NeedsPartLibrary && string.IsNullOrWhiteSpace(PartLibraryPath)) p.Add(L.T("VM.Val.PartLibrary"));
            if (InputMode == InputMode.List && string.IsNullOrWhiteSpace(ItemColumn)) p.Add(L.T("VM.Val.ItemColumn"));
            if (InputMode == InputMode.Folder && string.IsNullOrWhiteSpace(SourceFolder)) p.Add(L.T("VM.Val.SourceFolder"));
            if (forApply || SourceKind == SourceKind.Disk)
            {
                // Disk kaynağında okuma için de anahtar gerekir; Vault kaynağında yalnız uygulama için.
                if (!HasDmKey) p.Add(L.T(forApply ? "VM.Val.DmKey" : "VM.Val.DmKeyDisk"));
            }
            return p;
        }

        public List<string> Warnings()
        {
            List<string> w = new List<string>();
            if (InputMode == InputMode.List && PrefixMaps.Count == 0) w.Add(L.T("VM.Val.NoPrefixes"));
            if (ToolboxPrefixes.Count == 0 && ToolboxContains.Count == 0) w.Add(L.T("VM.Val.NoToolbox"));
            // Rename mode only adds a warning here; it never blocks Validate.
            if (ExistingTargets == ExistingTargetMode.Rename)
                w.Add(L.T("VM.Val.RenameNotIdempotent"));
            return w;
        }
    }
}
