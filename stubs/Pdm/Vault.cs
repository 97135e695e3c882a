// Stand-in for SOLIDWORKS PDM: a vault is a local view folder registered in PdmViews.txt ("VaultName=<root folder>" per line).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace EPDM.Interop.epdm
{
    public class EdmVault5 : IEdmVault7
    {
        /// <summary>The registered views, one "VaultName=&lt;root folder&gt;" per line; read again at each login.</summary>
        public static readonly string ViewsFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PdmViews.txt");

        private string _name, _root;

        /// <summary>
        /// Unlike PDM, this login checks no user or password and ignores parentWnd: it only finds
        /// the view's root folder by name in ViewsFile.
        /// </summary>
        public void LoginAuto(string vaultName, int parentWnd)
        {
            var view = Views().FirstOrDefault(v => v.Key.Equals((vaultName ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
            if (view.Key == null) throw ViewPath.Err("No vault view named '" + vaultName + "' is registered in " + ViewsFile);
            _name = view.Key;
            _root = view.Value;
        }

        public bool IsLoggedIn => _root != null;
        public string Name => _name;
        public string RootFolderPath => _root ?? throw ViewPath.Err("Not logged in to a vault.");
        public IEdmFolder5 RootFolder => new ViewFolder(RootFolderPath, RootFolderPath);
        public int RootFolderID => ViewIds.Of(RootFolderPath);

        public IEdmObject5 GetObject(EdmObjectType type, int id)
        {
            string p = ViewIds.PathOf(id);
            if (p != null && ViewPath.Rel(RootFolderPath, p) != null)
            {
                if (type == EdmObjectType.EdmObject_File && File.Exists(p) && ViewPath.Name(p) != ViewState.FileName)
                    return new ViewFile(_root, p);
                if (type == EdmObjectType.EdmObject_Folder && Directory.Exists(p)) return new ViewFolder(_root, p);
            }
            throw ViewPath.Err("No " + type + " with ID " + id + " in vault '" + _name + "'.");
        }

        public IEdmFolder5 GetFolderFromPath(string path)
        {
            string p = ViewPath.Norm(path);
            return ViewPath.Rel(RootFolderPath, p) != null && Directory.Exists(p) ? new ViewFolder(_root, p) : null;
        }

        public IEdmSearch5 CreateSearch() => new ViewSearch(this);

        public string GetVaultNameFromPath(string path)
        {
            string best = null, bestRoot = "";
            foreach (var v in Views())
                if (ViewPath.Rel(v.Value, path) != null && v.Value.Length > bestRoot.Length) { best = v.Key; bestRoot = v.Value; }
            return best ?? throw ViewPath.Err("'" + path + "' is not inside a registered vault view.");
        }

        /// <summary>
        /// Only the batch-get utility exists in this stub; the other PDM utilities, such as batch
        /// add or batch unlock, throw E_NOTIMPL (0x80004001) here.
        /// </summary>
        public object CreateUtility(EdmUtility type)
        {
            if (type != EdmUtility.EdmUtil_BatchGet) throw new COMException(type + " is not available.", unchecked((int)0x80004001));
            return new ViewBatchGet();
        }

        private static Dictionary<string, string> Views()
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (File.Exists(ViewsFile))
                foreach (string line in File.ReadAllLines(ViewsFile))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0) d[line.Substring(0, eq).Trim()] = ViewPath.Norm(line.Substring(eq + 1));
                }
            return d;
        }
    }

    // Get latest: the view is the local copy, so getting a file only checks that it is still there.
    internal sealed class ViewBatchGet : IEdmBatchGet
    {
        private readonly List<KeyValuePair<EdmVault5, int>> _selection = new List<KeyValuePair<EdmVault5, int>>();

        /// <summary>
        /// parentFolderId and versionOrDate are ignored here, so asking for an older version gets
        /// the same check as asking for the latest.
        /// </summary>
        public void AddSelectionEx(EdmVault5 vault, int fileId, int parentFolderId, object versionOrDate)
        {
            _selection.Add(new KeyValuePair<EdmVault5, int>(vault, fileId));
        }

        /// <summary>
        /// Empty in this stub; in PDM this step builds the list of files to get before GetFiles
        /// runs.
        /// </summary>
        public void CreateTree(int parentWnd, int getCmdFlags) { }

        /// <summary>
        /// Unlike PDM, no file is copied from the archive to the local view and the callback is
        /// never called; each selected ID is only looked up again.
        /// </summary>
        public void GetFiles(int parentWnd, IEdmGetOpCallback callback)
        {
            foreach (var s in _selection) s.Key.GetObject(EdmObjectType.EdmObject_File, s.Value);   // throws when gone
        }
    }

    // Exact (case-insensitive) name search from StartFolderID (0 = root) down.
    internal sealed class ViewSearch : IEdmSearch5
    {
        private readonly EdmVault5 _vault;
        private List<IEdmSearchResult5> _hits;
        private int _next;

        public ViewSearch(EdmVault5 vault) { _vault = vault; }

        public string FileName { get; set; }
        public bool FindFiles { get; set; } = true;
        public bool FindFolders { get; set; }
        public bool Recursive { get; set; } = true;
        public int StartFolderID { get; set; }

        public IEdmSearchResult5 GetFirstResult()
        {
            string start = StartFolderID == 0 ? _vault.RootFolderPath
                : ((IEdmFolder5)_vault.GetObject(EdmObjectType.EdmObject_Folder, StartFolderID)).LocalPath;
            _hits = new List<IEdmSearchResult5>();
            _next = 0;
            Collect(start);
            return GetNextResult();
        }

        public IEdmSearchResult5 GetNextResult() => _hits != null && _next < _hits.Count ? _hits[_next++] : null;

        private void Collect(string dir)
        {
            int dirId = ViewIds.Of(dir);
            if (FindFiles)
                foreach (string p in ViewPath.List(dir, false).Where(Match))
                {
                    var f = new ViewFile(_vault.RootFolderPath, p);
                    _hits.Add(new ViewHit(f.ID, f.Name, dirId, p, f.CurrentVersion, (int)new FileInfo(p).Length));
                }
            foreach (string d in ViewPath.List(dir, true))
            {
                if (FindFolders && Match(d)) _hits.Add(new ViewHit(ViewIds.Of(d), ViewPath.Name(d), dirId, d, 0, 0));
                if (Recursive) Collect(d);
            }
        }

        /// <summary>
        /// FileName must equal the whole name here (case-insensitive); PDM's search also accepts
        /// wildcards, which this stub treats as plain characters.
        /// </summary>
        private bool Match(string path) => string.IsNullOrEmpty(FileName) || ViewPath.Name(path).Equals(FileName, StringComparison.OrdinalIgnoreCase);
    }

    internal sealed class ViewHit : IEdmSearchResult5
    {
        public ViewHit(int id, string name, int parentFolderId, string path, int version, int size)
        {
            ID = id; Name = name; ParentFolderID = parentFolderId; Path = path; Version = version; FileSize = size;
        }

        public int ID { get; }
        public string Name { get; }
        public int ParentFolderID { get; }
        public string Path { get; }
        public int Version { get; }
        public int FileSize { get; }
    }

    // IDs handed out on first sight of a path, kept for the process (shared by all vault objects).
    internal static class ViewIds
    {
        /// <summary>
        /// Unlike PDM, whose object IDs come from the vault database and stay the same between
        /// sessions, these IDs start at 1 in the order paths are first seen and last only for the
        /// process.
        /// </summary>
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<string> Paths = new List<string>();

        public static int Of(string path)
        {
            lock (Ids)
            {
                string p = ViewPath.Norm(path);
                int id;
                if (!Ids.TryGetValue(p, out id)) { Paths.Add(p); Ids[p] = id = Paths.Count; }
                return id;
            }
        }

        public static string PathOf(int id)
        {
            lock (Ids) return id > 0 && id <= Paths.Count ? Paths[id - 1] : null;
        }
    }

    // .pdmstate at the view root: one line per fact, "<path relative to the root>\t<key>\t<value>", each part URI-escaped; keys: version, locked, comment (one per check-in), var:<name>.
    internal sealed class ViewState
    {
        public const string FileName = ".pdmstate";
        private static readonly object Gate = new object();

        public int Version = 1;   // a file with no entry is checked in at version 1
        public bool Locked;
        public readonly List<string> Comments = new List<string>();
        public readonly Dictionary<string, string> Vars = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static ViewState Get(string root, string path)
        {
            ViewState s;
            lock (Gate) return Load(root).TryGetValue(ViewPath.Rel(root, path), out s) ? s : new ViewState();
        }

        public static void Update(string root, string path, Action<ViewState> change)
        {
            lock (Gate)
            {
                var all = Load(root);
                string key = ViewPath.Rel(root, path);
                ViewState s;
                if (!all.TryGetValue(key, out s)) all[key] = s = new ViewState();
                change(s);
                var lines = new List<string>();
                foreach (var e in all)
                {
                    lines.Add(Line(e.Key, "version", e.Value.Version.ToString()));
                    if (e.Value.Locked) lines.Add(Line(e.Key, "locked", "1"));
                    lines.AddRange(e.Value.Comments.Select(c => Line(e.Key, "comment", c)));
                    lines.AddRange(e.Value.Vars.Select(v => Line(e.Key, "var:" + v.Key, v.Value)));
                }
                File.WriteAllLines(ViewPath.Combine(root, FileName), lines);
            }
        }

        private static string Line(params string[] parts) => string.Join("\t", parts.Select(p => Uri.EscapeDataString(p ?? "")));

        private static Dictionary<string, ViewState> Load(string root)
        {
            var all = new Dictionary<string, ViewState>(StringComparer.OrdinalIgnoreCase);
            string file = ViewPath.Combine(root, FileName);
            if (!File.Exists(file)) return all;
            foreach (string line in File.ReadAllLines(file))
            {
                string[] p = line.Split('\t').Select(Uri.UnescapeDataString).ToArray();
                if (p.Length != 3) continue;
                ViewState s;
                if (!all.TryGetValue(p[0], out s)) all[p[0]] = s = new ViewState();
                if (p[1] == "version") s.Version = int.Parse(p[2]);
                else if (p[1] == "locked") s.Locked = true;
                else if (p[1] == "comment") s.Comments.Add(p[2]);
                else if (p[1].StartsWith("var:")) s.Vars[p[1].Substring(4)] = p[2];
            }
            return all;
        }
    }

    // Path helpers: every path is kept with backslashes and no trailing separator.
    internal static class ViewPath
    {
        private static readonly char[] Seps = { '\\', '/' };

        public static string Norm(string p) => (p ?? "").Trim().Replace('/', '\\').TrimEnd('\\');
        public static string Name(string p) => p.Substring(p.LastIndexOfAny(Seps) + 1);
        public static string Dir(string p) { int i = p.LastIndexOfAny(Seps); return i > 0 ? p.Substring(0, i) : ""; }
        public static string Combine(string dir, string name) => Norm(dir) + "\\" + name;

        public static string Rel(string root, string path)
        {
            string r = Norm(root), p = Norm(path);
            if (p.Equals(r, StringComparison.OrdinalIgnoreCase)) return "";
            return r.Length > 0 && p.StartsWith(r + "\\", StringComparison.OrdinalIgnoreCase) ? p.Substring(r.Length + 1) : null;
        }

        public static bool IsModel(string p)
        {
            string n = p.ToLowerInvariant();
            return n.EndsWith(".sldprt") || n.EndsWith(".sldasm") || n.EndsWith(".slddrw");
        }

        /// <summary>Files (or sub-folders) of a folder, sorted, without the state file.</summary>
        public static List<string> List(string dir, bool folders)
        {
            if (dir.Length == 0 || !Directory.Exists(dir)) return new List<string>();
            return (folders ? Directory.GetDirectories(dir) : Directory.GetFiles(dir))
                .Select(p => Combine(dir, Name(Norm(p)))).Where(p => folders || Name(p) != ViewState.FileName)
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
        }

        public static string Find(string dir, string name, bool folder) =>
            List(dir, folder).FirstOrDefault(p => Name(p).Equals(name, StringComparison.OrdinalIgnoreCase));

        public static IEnumerable<string> Walk(string dir) => List(dir, false).Concat(List(dir, true).SelectMany(Walk));

        public static COMException Err(string message) => new COMException(message, unchecked((int)0x80004005));
    }
}
