/*
 * Contracts between the migration engine and its surroundings. IRunContext receives progress, log
 * lines and per-item results, and NullRunContext is an instance that discards them all.
 * ISourceVault finds files and their direct references at the source, ISourceFetcher copies them
 * into a staging folder, and ITargetVault checks what already exists at the target. LocatedFile,
 * LocateResult and ChildRef carry the results between these contracts.
 */
using System.Collections.Generic;
using System.Linq;
using Sofa.Core.UI;

namespace VaultMigrate.Engine
{
    /// <summary>Motorun ilerleme, günlük ve sonuç satırı bildirdiği yer.</summary>
    public interface IRunContext
    {
        void Check();
        void Progress(string message, int done, int total);
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Debug(string message);
        void Item(ResultStatus status, string item, string message);
        void Step(string name);
    }

    /// <summary>Hiçbir şey yapmayan bağlam.</summary>
    public sealed class NullRunContext : IRunContext
    {
        /// <summary>
        /// The class holds no state, so this single shared instance can serve every caller.
        /// </summary>
        public static readonly NullRunContext Instance = new NullRunContext();
        public void Check() { }
        public void Progress(string message, int done, int total) { }
        public void Info(string message) { }
        public void Warn(string message) { }
        public void Error(string message) { }
        public void Debug(string message) { }
        public void Item(ResultStatus status, string item, string message) { }
        public void Step(string name) { }
    }

    /// <summary>Kaynak: PDM kasası ya da disk klasörü.</summary>
    public interface ISourceVault
    {
        LocateResult Locate(string itemNo, IList<string> extensions);
        List<ChildRef> GetChildren(int fileId, int folderId, out string error);
        List<ChildRef> GetLinkedDrawings(int fileId, int folderId);
        ChildRef FindInFolder(int folderId, string fileName);
        List<LocatedFile> ListFiles(string folderFullPath, bool recursive, IList<string> extensions, out string error);
    }

    /// <summary>Kaynak dosyaları hazırlık klasörüne getirir.</summary>
    public interface ISourceFetcher
    {
        string PrepareLatest(IReadOnlyCollection<PlanNode> nodes);
        bool CopyToStaging(PlanNode node, string stageDir, string fileName, out string error, out string method, out int version);
    }

    /// <summary>Hedef kasada varlık denetimi.</summary>
    public interface ITargetVault
    {
        bool FileExists(string folderFullPath, string fileName);
        LocateResult FindExact(string fileName);
    }

    public sealed class LocatedFile
    {
        public int FileId { get; set; }
        public int ParentFolderId { get; set; }
        public string Name { get; set; } = "";
        public string FullPath { get; set; } = "";
        public int Version { get; set; }
        public long Size { get; set; }
    }

    public sealed class LocateResult
    {
        /// <summary>
        /// Error sits beside Matches, so a lookup can report a failure and still return whatever
        /// matches it found.
        /// </summary>
        public List<LocatedFile> Matches { get; } = new List<LocatedFile>();
        public string Error { get; set; }
        /// <summary>
        /// Ambiguous is true from two matches on, while Single is set only for exactly one. Zero
        /// and several matches both give a null Single, so callers tell them apart with Ambiguous
        /// or Matches.Count.
        /// </summary>
        public bool Ambiguous { get { return Matches.Count > 1; } }
        /// <summary>
        /// Joins the full paths with " | " for messages; this is an empty string when there are no
        /// matches.
        /// </summary>
        public string MatchesText { get { return string.Join(" | ", Matches.Select(m => m.FullPath)); } }
        public LocatedFile Single { get { return Matches.Count == 1 ? Matches[0] : null; } }
    }

    /// <summary>Bir dosyanın doğrudan başvurusu.</summary>
    public sealed class ChildRef
    {
        public int FileId { get; set; }
        public int FolderId { get; set; }
        public string Name { get; set; } = "";
        public string FullPath { get; set; } = "";
        public bool Missing { get; set; }
        public bool IsInternalComponent { get; set; }
        /// <summary>
        /// IsPart and IsAssembly compare against exact lower-case strings, so they rely on
        /// ExtensionLower to lower mixed-case names such as "X.SLDPRT".
        /// </summary>
        public string Extension { get { return PathSafe.ExtensionLower(Name); } }
        public bool IsPart { get { return Extension == ".sldprt"; } }
        public bool IsAssembly { get { return Extension == ".sldasm"; } }
    }
}
