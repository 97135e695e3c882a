/*
 * Holds the data model for one migration run: spreadsheet rows become MigrationEntry objects,
 * source-vault files become PlanNode objects keyed by file id inside MigrationPlan, and each
 * node's Action decides whether it resolves to a target path. MigrationPlan turns the resolved
 * nodes into two lookup maps, one keyed by full source path and one by bare file name, which feed
 * reference rewriting. References that cannot be resolved and target-name collisions are kept in
 * separate lists on the plan. Status, counters, Step and timing fields start empty and are filled
 * while the plan is applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sofa.Core.Localization;

namespace VaultMigrate.Engine
{
    /// <summary>Enum değerlerinin yerelleştirilmiş metinleri.</summary>
    public static class EnumText
    {
        /// <summary>
        /// Each overload builds a key from a fixed prefix plus the enum member name and passes it
        /// to L.T; for example NodeAction.Copy gives "VM.Action.Copy", so renaming an enum member
        /// also changes the key it looks up.
        /// </summary>
        public static string Text(this NodeAction a) { return L.T("VM.Action." + a); }
        public static string Text(this NodeKind k) { return L.T("VM.Kind." + k); }
        public static string Text(this ExecStep s) { return L.T("VM.Step." + s); }
        public static string Text(this EntryStatus s) { return L.T("VM.Entry." + s); }
    }

    // ═════════════════════════════════════════════════════════════════════════
    //  ANA LİSTE SATIRI — Excel'den okunan, değiştirilmemiş satır.
    // ═════════════════════════════════════════════════════════════════════════
    public sealed class MigrationEntry
    {
        public int Row { get; set; }

        /// <summary>Sütun HARFİ → o satırdaki ham değer (boşlar dahil).</summary>
        public Dictionary<string, string> Cells { get; } =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Sütun HARFİ → o sütunun başlık satırındaki başlık (bilgi raporu için).</summary>
        public Dictionary<string, string> Headers { get; } =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Ek sütunların değerleri ve türleri.</summary>
        public List<ExtraValue> ExtraValues { get; } = new List<ExtraValue>();

        public string ItemNo { get; set; } = "";
        public string FolderName { get; set; } = "";
        public string RawTargetPath { get; set; } = "";
        public string ItemKey { get; set; } = "";       // kalıp adı (uzantısız, büyük) — eşleştirme anahtarı
        public string RowFolder { get; set; } = "";     // satır klasör adı (şablonlu, temizlenmiş)
        public string TargetFolderFullPath { get; set; } = "";

        public List<string> Problems { get; } = new List<string>();
        public List<string> Warnings { get; } = new List<string>();
        /// <summary>
        /// Only Problems decide validity; an entry with warnings but no problems still counts as
        /// valid.
        /// </summary>
        public bool IsValid { get { return Problems.Count == 0; } }

        /// <summary>Kalıp adını anahtar biçimine getirir: boşluklar kırpılır, bilinen model uzantısı atılır, BÜYÜK HARF.</summary>
        public static string NormalizeItemKey(string raw)
        {
            // Null, empty or whitespace-only input yields an empty key, not null.
            if (string.IsNullOrWhiteSpace(raw)) return "";
            string s = raw.Trim();
            string ext = PathSafe.ExtensionLower(s);
            // Only extensions in KnownModelExtensions are stripped, compared without regard to
            // case; for example " ab-12.SLDPRT " is trimmed, loses ".SLDPRT" and ends as "AB-12".
            if (KnownModelExtensions.Contains(ext)) s = PathSafe.FileNameWithoutExtension(s);
            // Invariant upper-casing makes the key the same whatever the machine culture, so keys
            // built on different rows compare equal.
            return s.ToUpperInvariant();
        }

        /// <summary>
        /// Drawings (.slddrw) are included here even though IsModel excludes them, so a drawing
        /// name in the item column is also reduced to its bare key.
        /// </summary>
        public static readonly HashSet<string> KnownModelExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { ".sldasm", ".sldprt", ".slddrw" };

        // Uygulama sırasında doldurulür
        public bool Found { get; set; }
        public int SourceFileId { get; set; }
        public int SourceFolderId { get; set; }
        public string SourceFullPath { get; set; } = "";
        public int SourceVersion { get; set; }
        public long SourceSize { get; set; }

        /// <summary>
        /// Status starts as Skipped, so a row that is never processed reports as skipped rather
        /// than as a failure or success.
        /// </summary>
        public EntryStatus Status { get; set; } = EntryStatus.Skipped;
        public string StatusNote { get; set; } = "";
        public int NodeCount { get; set; }       // bu satırın yetiştirdiği düğüm sayısı
        public int CopiedCount { get; set; }
        public int SkippedCount { get; set; }
        public int ErrorCount { get; set; }
        public int UnresolvedRefCount { get; set; } // kaynak kasada olması beklenip bulunamayan referans

        /// <summary>
        /// Messages are joined with " | " into one string for a single report cell; an empty list
        /// gives an empty string.
        /// </summary>
        public string ProblemsText { get { return string.Join(" | ", Problems); } }
        public string WarningsText { get { return string.Join(" | ", Warnings); } }
    }

    public sealed class ExtraValue
    {
        public ExtraKind Kind { get; set; }
        public string Name { get; set; } = "";
        public string Value { get; set; } = "";
    }

    // ═════════════════════════════════════════════════════════════════════════
    //  PLAN — Vault'tan okunan, değiştirilmeyen DÜĞÜMLER + hesaplanan aksiyonlar.
    // ═════════════════════════════════════════════════════════════════════════
    public sealed class PlanNode
    {
        public int SourceFileId { get; set; }
        public int SourceFolderId { get; set; }
        public string SourceFullPath { get; set; } = "";
        public string FileName { get; set; } = "";
        public long SizeBytes { get; set; }
        public string SourceVersion { get; set; } = "";

        public NodeKind Kind { get; set; }
        /// <summary>
        /// The set ignores letter case, so one parent spelled two ways is stored only once.
        /// </summary>
        public HashSet<string> ParentNames { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public List<int> ChildFileIds { get; } = new List<int>();
        public int Depth { get; set; }

        public MigrationEntry OwningEntry { get; set; }
        /// <summary>
        /// A node reached from several list rows records each originating item once, ignoring case.
        /// </summary>
        public HashSet<string> OriginEntryItems { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public NodeAction Action { get; set; }
        public string TargetFolderFullPath { get; set; } = "";
        public string TargetFileName { get; set; } = "";
        /// <summary>
        /// True only when a target name is set and differs from the source name by more than letter
        /// case; "a.SLDPRT" to "A.sldprt" does not count as a rename.
        /// </summary>
        public bool Renamed { get { return !string.IsNullOrEmpty(TargetFileName) && !string.Equals(TargetFileName, FileName, StringComparison.OrdinalIgnoreCase); } }
        public string Reason { get; set; } = "";
        public string ErrorText { get; set; } = "";
        public string CopyMethod { get; set; } = "";
        public List<string> UntouchedRefs { get; } = new List<string>();
        public string Note { get; set; } = "";
        /// <summary>
        /// Returns an empty string whenever the folder or the file name is missing, so callers
        /// never see a half-built path.
        /// </summary>
        public string TargetFullPath { get { return (string.IsNullOrEmpty(TargetFolderFullPath) || string.IsNullOrEmpty(TargetFileName)) ? "" : PathSafe.Combine(TargetFolderFullPath, TargetFileName); } }

        // ── Uygulama sırasında ──
        public ExecStep Step { get; set; }
        public long ElapsedMs { get; set; }
        public int RewrittenRefCount { get; set; }

        /// <summary>Yeniden yazma haritasında KULLANILACAK hedef yol: yeni kopyalandı / zaten kopyalanmıştı.
        /// Atlanan/sanal/bulunamayan düğümde null.</summary>
        public string ResolvedReferencePath
        {
            get
            {
                // Only Copy and SkipExists produce a path; every other action returns null, and
                // both map builders on MigrationPlan skip such nodes.
                if (Action != NodeAction.Copy && Action != NodeAction.SkipExists) return null;
                return TargetFullPath;
            }
        }

        /// <summary>Bu düğüm kopyalanacak mı?</summary>
        public bool WillCopy { get { return Action == NodeAction.Copy; } }

        public bool IsModel
        {
            get
            {
                string ext = PathSafe.ExtensionLower(FileName);
                // Drawings are not models here, although NeedsReferenceRewrite below includes
                // them.
                return ext == ".sldasm" || ext == ".sldprt";
            }
        }

        public bool NeedsReferenceRewrite
        {
            get
            {
                string ext = PathSafe.ExtensionLower(FileName);
                // Parts, assemblies and drawings all qualify, since each of these file types can
                // hold references to other files.
                return ext == ".sldasm" || ext == ".slddrw" || ext == ".sldprt";
            }
        }

        /// <summary>
        /// Either terminal step counts as done: checked in, or added to the vault.
        /// </summary>
        public bool IsDone { get { return Step == ExecStep.CheckedIn || Step == ExecStep.AddedToVault; } }

        public override string ToString()
        {
            return FileName + " [" + Kind + "/" + Action + "] → " + TargetFullPath;
        }
    }

    /// <summary>Kaynak kasada çözülemeyen bir referans.</summary>
    public sealed class UnresolvedReference
    {
        public string ParentFileName { get; set; } = "";
        public string ParentSourcePath { get; set; } = "";
        public string MissingFileName { get; set; } = "";
        public string MissingSourcePath { get; set; } = "";
        public string Reason { get; set; } = "";
        public int Occurrences { get; set; }

        /// <summary>
        /// Records which list items led to this missing reference, each once regardless of case.
        /// </summary>
        public HashSet<string> OriginEntryItems { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>İki ayrı kaynak düğüm aynı hedef yola eşlenmiş.</summary>
    public sealed class NameConflict
    {
        public string TargetFullPath { get; set; } = "";
        public string FileName { get; set; } = "";
        public int ExistingSourceFileId { get; set; }
        public string ExistingSourcePath { get; set; } = "";
        public int ConflictingSourceFileId { get; set; }
        public string ConflictingSourcePath { get; set; } = "";
        public string UsedByEntries { get; set; } = "";
        public string Resolution { get; set; } = "";
    }

    /// <summary>Bir plan = Excel + Vault enumerasyonu birleşimi + aksiyonlar.</summary>
    public sealed class MigrationPlan
    {
        public DateTime CreatedAt { get; } = DateTime.Now;
        public List<MigrationEntry> Entries { get; } = new List<MigrationEntry>();
        /// <summary>
        /// Keyed by source file id, so each source file appears at most once in the plan however
        /// many rows reach it.
        /// </summary>
        public Dictionary<int, PlanNode> NodesByFileId { get; } = new Dictionary<int, PlanNode>();
        /// <summary>
        /// Kept apart from the dictionary; Nodes, CountOf and the map builders enumerate the
        /// dictionary, not this order.
        /// </summary>
        public List<PlanNode> ExecutionOrder { get; } = new List<PlanNode>();
        public List<UnresolvedReference> UnresolvedRefs { get; } = new List<UnresolvedReference>();
        public List<NameConflict> Conflicts { get; } = new List<NameConflict>();
        public List<string> ListProblems { get; } = new List<string>(); // liste düzeyi sorunlar

        public IEnumerable<PlanNode> Nodes { get { return NodesByFileId.Values; } }

        public int CountOf(NodeAction a) { return NodesByFileId.Values.Count(n => n.Action == a); }
        /// <summary>
        /// Counts only nodes whose Action is Copy; SkipExists nodes of the same kind are not
        /// included.
        /// </summary>
        public int CopyCount(NodeKind k) { return NodesByFileId.Values.Count(n => n.Kind == k && n.WillCopy); }

        /// <summary>Kaynak tam yol → hedef tam yol (yalnız çözümlenen düğümler).</summary>
        public Dictionary<string, string> BuildReferenceMap()
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (PlanNode n in NodesByFileId.Values)
            {
                string target = n.ResolvedReferencePath;
                // Nodes lacking a source path are skipped; if two nodes share a source path,
                // ignoring case, the later one enumerated overwrites the earlier.
                if (string.IsNullOrEmpty(target) || string.IsNullOrEmpty(n.SourceFullPath)) continue;
                map[n.SourceFullPath] = target;
            }
            return map;
        }

        /// <summary>Dosya adı → hedef tam yol. Belirsiz adlar (farklı hedefler ya da çözümlenmemiş
        /// aynı adlı düğüm) haritadan çıkarılır.</summary>
        public Dictionary<string, string> BuildReferenceMapByFileName()
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var ambiguous = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (PlanNode n in NodesByFileId.Values)
            {
                string target = n.ResolvedReferencePath;
                if (string.IsNullOrEmpty(target) || string.IsNullOrEmpty(n.FileName)) continue;
                string existing;
                // The first resolved target for a name is kept; a later node with the same name
                // and the same target is harmless, but a different target marks the name
                // ambiguous.
                if (!map.TryGetValue(n.FileName, out existing)) map[n.FileName] = target;
                else if (!string.Equals(existing, target, StringComparison.OrdinalIgnoreCase)) ambiguous.Add(n.FileName);
            }
            // Second pass: a name is also ambiguous when another node of that name has no resolved
            // path, unless that node is SkipVirtual. Example: two "bolt.sldprt" nodes, one Copy
            // and one with a non-resolving action other than SkipVirtual, remove "bolt.sldprt"
            // from the map.
            foreach (PlanNode n in NodesByFileId.Values)
            {
                if (n.ResolvedReferencePath == null && !string.IsNullOrEmpty(n.FileName) &&
                    map.ContainsKey(n.FileName) && n.Action != NodeAction.SkipVirtual)
                    ambiguous.Add(n.FileName);
            }
            // Removal waits until both passes finish, so every ambiguous name is dropped
            // regardless of the order in which nodes were seen.
            foreach (string name in ambiguous) map.Remove(name);
            return map;
        }
    }
}
