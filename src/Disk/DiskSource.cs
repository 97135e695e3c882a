/*
 * Turns a shared disk folder into a migration source. On first use it walks the root folder once
 * and indexes .sldasm, .sldprt and .slddrw files by file name, giving files and folders synthetic
 * integer ids that stand in for vault ids. Child lookups read each document's references through
 * DmSession, cache them per id, and resolve stored paths against the disk, recording corrected
 * spellings in StoredAliases. Drawing lookups reuse the same cached references, and staging copies
 * files straight from their full path. Every lookup shares the id maps, so an id only has meaning
 * inside one DiskSource instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sofa.Core.Localization;
using VaultMigrate.Dm;
using VaultMigrate.Engine;
using VaultMigrate.Pdm;

namespace VaultMigrate.Disk
{
    /// <summary>
    /// Kütüphanesi PDM Vault'ta değil, paylaşılan bir disk klasöründe olan montajlar için kaynak okuyucu.
    /// Referansları SolidWorks Document Manager ile okunur; dosyalar doğrudan diskten hazırlık klasörüne kopyalanır.
    /// </summary>
    internal sealed class DiskSource : ISourceVault, ISourceFetcher
    {
        private readonly string _root;
        private readonly DmSession _dm;
        private readonly IRunContext _ctx;
        /// <summary>
        /// Set before the walk starts, so later calls never scan again, even after a walk that was
        /// cut short.
        /// </summary>
        private bool _indexed;

        // Disk yollarına, Vault'taki dosya/klasör kimlikleri gibi kullanılan sentetik kimlikler verilir.
        private readonly Dictionary<string, int> _idByPath = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Reverse of _idByPath. It holds the normalized spelling first registered for each id, and
        /// Located reports that spelling as FullPath.
        /// </summary>
        private readonly Dictionary<int, string> _pathById = new Dictionary<int, string>();
        /// <summary>
        /// Folder ids use their own sequence starting at 1, so a file and a folder can share the
        /// same number.
        /// </summary>
        private readonly Dictionary<string, int> _folderIdByPath = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<int, string> _folderById = new Dictionary<int, string>();
        /// <summary>
        /// Keyed by file name with its extension, ignoring case. Each list keeps the raw
        /// Directory.GetFiles paths in walk order, so same-named files from different folders
        /// collect in one list.
        /// </summary>
        private readonly Dictionary<string, List<string>> _byName = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Values keep the "|V|" prefix on virtual references. Entries are added only when the
        /// document opened, so a failed read is tried again on the next call.
        /// </summary>
        private readonly Dictionary<int, string[]> _refCache = new Dictionary<int, string[]>();

        /// <summary>Saklı referans yazımı → diskte çözülen (normalize edilmiş) yol.</summary>
        public Dictionary<string, string> StoredAliases { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public DiskSource(string root, DmSession dm, IRunContext ctx)
        {
            _root = PathSafe.Normalize(root);
            _dm = dm;
            _ctx = ctx;
        }

        /// <summary>
        /// Walks depth-first with an explicit stack instead of recursion. It calls _ctx.Check once
        /// per folder, so a run can stop between folders.
        /// </summary>
        private void EnsureIndex()
        {
            if (_indexed) return;
            _indexed = true;

            int count = 0;
            var stack = new Stack<string>();
            stack.Push(_root);
            while (stack.Count > 0)
            {
                _ctx.Check();
                string dir = stack.Pop();
                string[] files = new string[0], subs = new string[0];
                // GetFiles runs first. If only GetDirectories throws, that folder's files are
                // still indexed, but its subfolders are skipped after the warning.
                try { files = Directory.GetFiles(dir); subs = Directory.GetDirectories(dir); }
                catch (Exception ex) { _ctx.Warn("Klasör okunamadı: " + dir + " — " + ex.Message); }

                foreach (var f in files)
                {
                    // Files outside IndexedExtensions, and names starting with "~$", get no id
                    // here.
                    if (!IndexedExtensions.Contains(PathSafe.ExtensionLower(f))) continue;
                    string name = PathSafe.FileName(f);
                    if (name.StartsWith("~$")) continue;
                    IdOf(f);
                    List<string> list;
                    if (!_byName.TryGetValue(name, out list)) _byName[name] = list = new List<string>();
                    list.Add(f);
                    // Reports progress at 500, 1000, 1500 and so on. The zero passed as the total
                    // means no upper bound is known.
                    if (++count % 500 == 0) _ctx.Progress(L.F("VM.Disk.Indexing", count), count, 0);
                }
                foreach (var d in subs) stack.Push(d);
            }
            _ctx.Info(string.Format("Disk kaynağı tarandı: {0} SOLIDWORKS dosyası ({1})", count, _root));
        }

        /// <summary>
        /// Normalizes the path and returns its existing id. Otherwise it assigns Count + 1, so the
        /// first path gets 1 and ids rise without gaps, and it also registers the containing
        /// folder. Two paths that differ only in case share one id because the dictionary ignores
        /// case.
        /// </summary>
        private int IdOf(string path)
        {
            path = PathSafe.Normalize(path);
            int id;
            if (_idByPath.TryGetValue(path, out id)) return id;
            id = _idByPath.Count + 1;
            _idByPath[path] = id;
            _pathById[id] = path;
            var dir = PathSafe.DirectoryName(path);
            FolderIdOf(dir);
            return id;
        }

        /// <summary>
        /// Uses the same scheme as IdOf, but in the separate folder id sequence.
        /// </summary>
        private int FolderIdOf(string dir)
        {
            dir = PathSafe.Normalize(dir);
            int id;
            if (_folderIdByPath.TryGetValue(dir, out id)) return id;
            id = _folderIdByPath.Count + 1;
            _folderIdByPath[dir] = id;
            _folderById[id] = dir;
            return id;
        }

        /// <summary>
        /// Registering the path is a side effect even when missing is true, so an unresolved
        /// reference still gets a stable file id.
        /// </summary>
        private ChildRef RefFor(string path, bool missing = false)
        {
            return new ChildRef
            {
                FileId = IdOf(path), FolderId = FolderIdOf(PathSafe.DirectoryName(path)),
                Name = PathSafe.FileName(path), FullPath = PathSafe.Normalize(path), Missing = missing
            };
        }

        /// <summary>
        /// FullPath comes from _pathById, so it uses the first registered spelling rather than the
        /// argument's. Size is read from disk at call time.
        /// </summary>
        private LocatedFile Located(string path)
        {
            int id = IdOf(path);
            return new LocatedFile
            {
                FileId = id, ParentFolderId = FolderIdOf(PathSafe.DirectoryName(path)),
                Name = PathSafe.FileName(path), FullPath = _pathById[id], Size = FileUtil.Size(path)
            };
        }

        public LocateResult Locate(string itemNo, IList<string> extensions)
        {
            EnsureIndex();
            var res = new LocateResult();
            // Only a blank item number sets Error. When nothing matches, Matches stays empty and
            // no error is set.
            if (string.IsNullOrWhiteSpace(itemNo)) { res.Error = L.T("VM.Prob.ItemEmpty"); return res; }

            // Öğe numarası bilinen bir model uzantısıyla bitiyorsa olduğu gibi aranır, değilse her uzantı eklenerek denenir.
            var namesToTry = MigrationEntry.KnownModelExtensions.Contains(PathSafe.ExtensionLower(itemNo))
                ? new[] { itemNo }
                : extensions.Select(e => itemNo + e).ToArray();
            // Example: "A100" with extensions ".sldasm" and ".sldprt" tries "A100.sldasm" first.
            // It tries "A100.sldprt" only if no indexed file has the first name. Every same-named
            // file in every folder is returned, so callers can get several matches.
            foreach (var nm in namesToTry)
            {
                List<string> hits;
                if (_byName.TryGetValue(nm, out hits))
                {
                    foreach (var h in hits) res.Matches.Add(Located(h));
                    if (res.Matches.Count > 0) break;
                }
            }
            return res;
        }

        // --- Referans okuma (sonucu önbelleğe alır) ---
        private string[] References(int fileId, out string error)
        {
            error = null;
            string[] cached;
            if (_refCache.TryGetValue(fileId, out cached)) return cached;
            string path;
            // An unknown id yields the error "?" and an empty array, and nothing is cached.
            if (!_pathById.TryGetValue(fileId, out path)) { error = "?"; return new string[0]; }

            SolidWorks.Interop.swdocumentmgr.SwDMDocument doc = null;
            try
            {
                bool[] virt;
                doc = _dm.Open(path, true, out error);
                // Each reference whose flag is true in the parallel virt array gets a "|V|"
                // prefix. Positions past virt's length count as not virtual. Example:
                // ["a.sldprt","b.sldprt"] with virt [false,true] becomes
                // ["a.sldprt","|V|b.sldprt"].
                var refs = doc == null ? new string[0] : _dm.ReadReferences(doc, out virt).Select((x, i) => (virt.Length > i && virt[i] ? "|V|" : "") + x).ToArray();
                if (doc != null) _refCache[fileId] = refs;
                return refs;
            }
            catch (Exception ex) { error = DmSession.Describe(ex); return new string[0]; }
            finally { DmSession.Close(doc); }
        }

        // --- ISourceVault ---
        public List<ChildRef> GetChildren(int fileId, int folderId, out string error)
        {
            // Turns a document's stored references into child entries. The error comes straight
            // from References.
            EnsureIndex();
            var list = new List<ChildRef>();
            var refs = References(fileId, out error);

            // When the id is unknown, parentDir is empty, so the same-folder step in ResolveStored
            // gets an empty folder.
            string parentDir = _pathById.TryGetValue(fileId, out var myPath) ? PathSafe.DirectoryName(myPath) : "";

            var seen = new HashSet<int>();
            foreach (var raw in refs)
            {
                // Strips the "|V|" marker so resolution works on the bare path, and keeps the flag
                // for IsInternalComponent.
                bool isVirt = raw.StartsWith("|V|");
                string r = isVirt ? raw.Substring(3) : raw;
                if (string.IsNullOrWhiteSpace(r)) continue;
                string resolved = ResolveStored(r, parentDir);
                // An alias is recorded only when the normalized resolved path differs from the
                // stored text, ignoring case. A later reference with the same stored text
                // overwrites it.
                if (resolved != null && !string.Equals(PathSafe.Normalize(resolved), r, StringComparison.OrdinalIgnoreCase))
                    StoredAliases[r] = PathSafe.Normalize(resolved); // Düzeltilmiş yazım.
                // An unresolved reference keeps its stored path and is marked Missing.
                var c = resolved != null ? RefFor(resolved) : RefFor(r, missing: true);
                c.IsInternalComponent = isVirt;
                // For a duplicate id only the first entry is kept. If a file is referenced both as
                // virtual and as ordinary, the first occurrence decides IsInternalComponent.
                if (seen.Add(c.FileId)) list.Add(c);
            }
            return list;
        }

        /// <summary>Saklı bir referans yolunu diskte çözer: önce yolun kendisi, sonra üst dosyanın klasöründeki aynı ad,
        /// sonra dizindeki aynı adlı dosyalar (tek aday ya da üst klasör altındaki ilk aday). Çözülemezse null döner.</summary>
        private string ResolveStored(string stored, string parentDir)
        {
            // Exceptions from File.Exists on an unusable path are swallowed, so resolution moves
            // on to the next step.
            try { if (File.Exists(stored)) return stored; } catch { /* geçersiz yol */ }
            string name = PathSafe.FileName(stored);
            string sameFolder = PathSafe.Combine(parentDir, name);
            try { if (File.Exists(sameFolder)) return sameFolder; } catch { }
            List<string> cands;
            if (_byName.TryGetValue(name, out cands))
            {
                // A single indexed candidate is returned wherever it is, even outside the parent's
                // folder tree.
                if (cands.Count == 1) return cands[0];
                // With several candidates, the first one in walk order wins if
                // PathSafe.ToRelative(parentDir, its folder) gives a value for it.
                var pick = cands.FirstOrDefault(p => PathSafe.ToRelative(parentDir, PathSafe.DirectoryName(p)) != null);
                if (pick != null) return pick;
                // If none of several candidates fits, it warns with up to five of them and returns
                // null. A name missing from the index returns null with no warning.
                _ctx.Warn(string.Format("Referans belirsiz ({0}): {1} aday — {2}", name, cands.Count, string.Join(" | ", cands.Take(5))));
            }
            return null;
        }

        public List<ChildRef> GetLinkedDrawings(int fileId, int folderId)
        {
            EnsureIndex();
            var list = new List<ChildRef>();
            string model;
            if (!_pathById.TryGetValue(fileId, out model)) return list;
            string modelName = PathSafe.FileName(model), baseName = PathSafe.FileNameWithoutExtension(model);
            string dir = PathSafe.DirectoryName(model);

            var candidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<string> byName;
            // Candidates are same-base-name drawings anywhere in the index, plus every drawing in
            // the model's own folder. The case-insensitive set drops exact duplicates.
            if (_byName.TryGetValue(baseName + ".slddrw", out byName)) foreach (var p in byName) candidates.Add(p);
            // If the folder is unreadable, only the index candidates remain, and no error is
            // reported.
            try { foreach (var p in Directory.GetFiles(dir, "*.slddrw")) candidates.Add(PathSafe.Normalize(p)); } catch { }

            foreach (var c in candidates)
            {
                string err;
                // IdOf gives the drawing an id if it lacks one, so References can open it and
                // cache its list for later calls.
                var refs = References(IdOf(c), out err);
                // A drawing matches if any reference, with "|V|" removed, equals the model's full
                // path, or if any reference's file name equals the model's name. The name test
                // also accepts a drawing that points at a same-named model in another folder.
                if (refs.Any(r => string.Equals(r.Replace("|V|", ""), model, StringComparison.OrdinalIgnoreCase)
                               || string.Equals(PathSafe.FileName(r), modelName, StringComparison.OrdinalIgnoreCase))) list.Add(RefFor(c));
            }
            return list;
        }

        public ChildRef FindInFolder(int folderId, string fileName)
        {
            string dir;
            // Only folder ids already handed out work here, and the index walk is not triggered. A
            // found file is registered and gets an id.
            if (!_folderById.TryGetValue(folderId, out dir)) return null;
            string p = PathSafe.Combine(dir, fileName);
            try { return File.Exists(p) ? RefFor(p) : null; } catch { return null; }
        }

        public List<LocatedFile> ListFiles(string folderFullPath, bool recursive, IList<string> extensions, out string error)
        {
            error = null;
            var list = new List<LocatedFile>();
            try
            {
                // Enumeration is lazy. A failure partway through returns the files listed so far
                // together with the error.
                foreach (var f in Directory.EnumerateFiles(folderFullPath, "*.*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
                {
                    // ExtensionLower yields lower case, so the extensions list needs lower-case
                    // entries with a leading dot to match. Files listed here get ids even when
                    // they lie outside the root.
                    if (extensions.Contains(PathSafe.ExtensionLower(f)) && !PathSafe.FileName(f).StartsWith("~$")) list.Add(Located(f));
                }
            }
            catch (Exception ex) { error = L.F("VM.Pdm.FolderMissing", folderFullPath) + " " + ex.Message; }
            return list;
        }

        // ISourceFetcher: disk kaynağında önceden hazırlanacak bir şey yok.
        public string PrepareLatest(IReadOnlyCollection<PlanNode> nodes) => null;

        public bool CopyToStaging(PlanNode node, string stageDir, string fileName, out string error, out string method, out int version)
        {
            // Disk copies have no version, so version is reported as 0 and method as "disk".
            error = null; method = "disk"; version = 0;
            string src = node.SourceFullPath;
            string dst = PathSafe.Combine(stageDir, fileName);
            try
            {
                Directory.CreateDirectory(stageDir);
                // If FileUtil.IsNonEmptyFile rejects the source, the method returns before
                // touching dst, so an existing staged file stays in place.
                if (!FileUtil.IsNonEmptyFile(src)) { error = L.F("VM.Disk.SourceEmpty", src); return false; }
                // File.Copy with overwrite fails on a read-only destination, so the flag is
                // cleared first. It is cleared again after copying, since the copy can carry over
                // the source's read-only attribute.
                FileUtil.ClearReadOnly(dst);
                File.Copy(src, dst, true);
                FileUtil.ClearReadOnly(dst);
                if (FileUtil.IsNonEmptyFile(dst)) return true;
                error = L.F("VM.Exec.ZeroBytes", dst);
            }
            catch (Exception ex) { error = ex.Message; }
            // Reached only after a zero-byte result or an exception, so a failed copy leaves no
            // staged file behind.
            FileUtil.TryDeleteFile(dst);
            return false;
        }

        /// <summary>
        /// Matching ignores case, although EnsureIndex already passes lower-case extensions.
        /// </summary>
        private static readonly HashSet<string> IndexedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { ".sldasm", ".sldprt", ".slddrw" };
    }
}
