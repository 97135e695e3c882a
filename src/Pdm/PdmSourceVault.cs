/*
 * Adapter over a source PDM vault. It finds files by item number, walks reference trees for direct
 * children and parent drawings, looks up a name inside a folder, and lists folder contents. Every
 * lookup stores IEdmFile5 objects in _files by file ID, so a later GetFile returns them without
 * another vault call. Locate results are cached per item number, ignoring case. Searches start at
 * the folder given to the constructor, or at the vault root when it does not resolve. Most
 * failures come back as error text, null or empty lists, but exceptions inside GetLinkedDrawings
 * and the folder walk reach the caller.
 */
using System;
using System.Collections.Generic;
using EPDM.Interop.epdm;
using VaultMigrate.Engine;
using L = Sofa.Core.Localization.L;

namespace VaultMigrate.Pdm
{
    /// <summary>
    /// Eski PDM kasası için <see cref="ISourceVault"/> adaptörü: arama, başvuru ağacı ve klasör taraması.
    /// </summary>
    internal sealed class PdmSourceVault : ISourceVault
    {
        private readonly IEdmVault5 _vault;
        /// <summary>
        /// Stays 0 when no folder was given or it could not be resolved; PdmSearch.FindExact then
        /// starts at the root.
        /// </summary>
        private readonly int _startFolderId;
        /// <summary>
        /// Keyed by the item number passed to Locate, not by the expanded file name. Results
        /// carrying an Error are cached too, so a failing item is not searched again.
        /// </summary>
        private readonly Dictionary<string, LocateResult> _cache = new Dictionary<string, LocateResult>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Filled by GetFile, ToChildRef, FindInFolder and Walk, and never cleared while the
        /// instance lives.
        /// </summary>
        private readonly Dictionary<int, IEdmFile5> _files = new Dictionary<int, IEdmFile5>();

        public PdmSourceVault(IEdmVault5 vault, string searchFolderRelative)
        {
            _vault = vault;
            if (!string.IsNullOrWhiteSpace(searchFolderRelative))
            {
                try
                {
                    // The relative folder is joined to the vault root path; any failure leaves
                    // searches starting at the root.
                    IEdmFolder5 f = vault.GetFolderFromPath(PathSafe.Combine(vault.RootFolderPath, searchFolderRelative));
                    if (f != null) _startFolderId = f.ID;
                }
                catch { }
            }
        }

        public IEdmVault5 Vault { get { return _vault; } }

        public IEdmFile5 GetFile(int fileId)
        {
            // IDs of 0 or less return null without a vault call. Only found objects are cached, so
            // a missing ID is queried again on the next call.
            if (fileId <= 0) return null;
            IEdmFile5 f;
            if (_files.TryGetValue(fileId, out f)) return f;
            try { f = _vault.GetObject(EdmObjectType.EdmObject_File, fileId) as IEdmFile5; }
            catch { f = null; }
            if (f != null) _files[fileId] = f;
            return f;
        }

        /// <summary>
        /// Bilinen model uzantılı ad tam olarak aranır; değilse verilen uzantılar sırayla eklenerek aranır.
        /// </summary>
        public LocateResult Locate(string itemNo, IList<string> extensions)
        {
            if (string.IsNullOrWhiteSpace(itemNo)) return new LocateResult { Error = L.T("VM.Prob.ItemEmpty") };
            LocateResult hit;
            if (_cache.TryGetValue(itemNo, out hit)) return hit;

            // An item number that already ends in a known model extension is searched as given.
            // Otherwise, for item 4711 with extensions .sldprt and .sldasm, the names 4711.SLDPRT
            // and then 4711.SLDASM are tried.
            if (MigrationEntry.KnownModelExtensions.Contains(PathSafe.ExtensionLower(itemNo)))
            {
                hit = PdmSearch.FindExact(_vault, itemNo, _startFolderId);
            }
            else
            {
                hit = new LocateResult();
                foreach (string e in extensions)
                {
                    string name = itemNo + e.ToUpperInvariant();
                    hit = PdmSearch.FindExact(_vault, name, _startFolderId);
                    // The loop stops at the first name with a match or with a search error. If
                    // nothing matches, hit is the last name's empty result; with no extensions at
                    // all, hit is an empty result without error.
                    if (hit.Matches.Count > 0) break;
                    if (!string.IsNullOrEmpty(hit.Error)) break;
                }
            }
            _cache[itemNo] = hit;
            return hit;
        }

        /// <summary>Doğrudan alt başvurular (tekrarlar ayıklanır).</summary>
        public List<ChildRef> GetChildren(int fileId, int folderId, out string error)
        {
            error = null;
            var list = new List<ChildRef>();
            IEdmFile5 file = GetFile(fileId);
            if (file == null) { error = L.F("VM.Pdm.FileObjectMissing", fileId); return list; }
            IEdmReference5 root;
            try { root = file.GetReferenceTree(folderId, 0); }
            catch (Exception ex) { error = L.F("VM.Pdm.TreeFailed", PdmSearch.SafeStr(() => file.Name), ex.Message); return list; }
            if (root == null) return list;
            try
            {
                IEdmPos5 pos = FirstChildPosition(root);
                var seen = new HashSet<int>();
                // GetNextChild moves pos forward, and the loop ends when the position becomes
                // null.
                while (pos != null && !pos.IsNull)
                {
                    IEdmReference5 child = root.GetNextChild(pos);
                    if (child == null) continue;
                    int fid = PdmSearch.SafeInt(() => child.FileID);
                    // Only references with a known file ID are deduplicated; every reference with
                    // ID 0 is kept.
                    if (fid != 0 && !seen.Add(fid)) continue; // aynı dosya birden çok kez gelebilir
                    list.Add(ToChildRef(child));
                }
            }
            catch (Exception ex) { error = L.F("VM.Pdm.TreeFailed", PdmSearch.SafeStr(() => file.Name), ex.Message); }
            return list;
        }

        /// <summary>
        /// IEdmReference7.GetFirstChildPosition2 is tried first. When that interface is absent, or
        /// the call throws COMException or NotImplementedException, it falls back to
        /// GetFirstChildPosition. unused is reset because the first call may have changed it
        /// through ref.
        /// </summary>
        private static IEdmPos5 FirstChildPosition(IEdmReference5 root)
        {
            string unused = "";
            var r7 = root as IEdmReference7;
            if (r7 != null)
            {
                try { return r7.GetFirstChildPosition2(ref unused, true, false, 1, 0); }
                catch (System.Runtime.InteropServices.COMException) { }
                catch (NotImplementedException) { }
            }
            unused = "";
            return root.GetFirstChildPosition(ref unused, true, false, 0);
        }

        /// <summary>
        /// Başvuruyu <see cref="ChildRef"/>'e çevirir; başvurunun dosya nesnesi önbelleğe alınır.
        /// </summary>
        private ChildRef ToChildRef(IEdmReference5 r)
        {
            var c = new ChildRef
            {
                FileId = PdmSearch.SafeInt(() => r.FileID),
                FolderId = PdmSearch.SafeInt(() => r.FolderID),
                Name = PdmSearch.SafeStr(() => r.Name),
                FullPath = PdmSearch.SafeStr(() => r.FoundPath),
            };
            // The referenced file object is cached, so a later GetFile for this ID needs no vault
            // lookup.
            IEdmFile5 heldFile = null;
            try { heldFile = r.File; } catch { }
            if (heldFile != null && c.FileId > 0) _files[c.FileId] = heldFile;
            var r7 = r as IEdmReference7;
            if (r7 != null)
            {
                // Bit value 2 of EdmRefFlags sets IsInternalComponent; if the read fails, the
                // default stays.
                try { c.IsInternalComponent = (r7.EdmRefFlags & 2) != 0; } catch { }
            }
            // When FoundPath is empty, the held file's local path in the reference's folder is
            // used instead.
            if (string.IsNullOrWhiteSpace(c.FullPath) && heldFile != null && c.FolderId != 0)
            {
                try { c.FullPath = heldFile.GetLocalPath(c.FolderId); } catch { }
            }
            return c;
        }

        /// <summary>Bir dosyayı kullanan üst .slddrw'lar (tekrarlar ayıklanır).</summary>
        public List<ChildRef> GetLinkedDrawings(int fileId, int folderId)
        {
            var list = new List<ChildRef>();
            IEdmFile5 file = GetFile(fileId);
            if (file == null) return list;
            IEdmReference5 root = file.GetReferenceTree(folderId, 0);
            if (root == null) return list;
            IEdmPos5 pos = root.GetFirstParentPosition(0, false);
            var seen = new HashSet<int>();
            while (pos != null && !pos.IsNull)
            {
                IEdmReference5 p = root.GetNextParent(pos);
                if (p == null) continue;
                string nm = PdmSearch.SafeStr(() => p.Name);
                if (!nm.EndsWith(".slddrw", StringComparison.OrdinalIgnoreCase)) continue;
                if (!seen.Add(PdmSearch.SafeInt(() => p.FileID))) continue;
                list.Add(ToChildRef(p));
            }
            return list;
        }

        /// <summary>
        /// Verilen klasörde adı bilinen dosyayı bulur; bulunamazsa null.
        /// </summary>
        public ChildRef FindInFolder(int folderId, string fileName)
        {
            IEdmFolder5 folder;
            // A missing folder or file, or any failure, gives null. FullPath is built from the
            // folder's local path and the file name.
            try { folder = _vault.GetObject(EdmObjectType.EdmObject_Folder, folderId) as IEdmFolder5; }
            catch { return null; }
            if (folder == null) return null;
            IEdmFile5 f;
            try { f = folder.GetFile(fileName); }
            catch { return null; }
            if (f == null) return null;
            _files[f.ID] = f;
            return new ChildRef { FileId = f.ID, FolderId = folderId, Name = PdmSearch.SafeStr(() => f.Name),
                FullPath = PathSafe.Combine(PdmSearch.SafeStr(() => folder.LocalPath), PdmSearch.SafeStr(() => f.Name)) };
        }

        public List<LocatedFile> ListFiles(string folderFullPath, bool recursive, IList<string> extensions, out string error)
        {
            error = null;
            var list = new List<LocatedFile>();
            IEdmFolder5 start;
            // The path must be a full vault path; when it throws or resolves to null, error is set
            // and the list comes back empty.
            try { start = _vault.GetFolderFromPath(folderFullPath); }
            catch (Exception ex) { error = L.F("VM.Pdm.FolderMissing", folderFullPath) + " " + ex.Message; return list; }
            if (start == null) { error = L.F("VM.Pdm.FolderMissing", folderFullPath); return list; }
            Walk(start, recursive, extensions, list);
            return list;
        }

        /// <summary>
        /// Depth-first: the folder's own files come first, then each subfolder in turn. Files are
        /// matched by comparing the list's entries with the lowercased extension from
        /// PathSafe.ExtensionLower, so the entries need that form.
        /// </summary>
        private void Walk(IEdmFolder5 folder, bool recursive, IList<string> extensions, List<LocatedFile> list)
        {
            string dir = PdmSearch.SafeStr(() => folder.LocalPath);
            IEdmPos5 pf = folder.GetFirstFilePosition();
            while (pf != null && !pf.IsNull)
            {
                IEdmFile5 f = folder.GetNextFile(pf);
                if (f == null) continue;
                string nm = PdmSearch.SafeStr(() => f.Name);
                if (!extensions.Contains(PathSafe.ExtensionLower(nm))) continue;
                _files[f.ID] = f;
                list.Add(new LocatedFile
                {
                    FileId = f.ID,
                    ParentFolderId = folder.ID,
                    Name = nm,
                    FullPath = PathSafe.Combine(dir, nm),
                    Version = PdmSearch.SafeInt(() => f.CurrentVersion),
                });
            }
            if (!recursive) return;
            IEdmPos5 pd = folder.GetFirstSubFolderPosition();
            while (pd != null && !pd.IsNull)
            {
                IEdmFolder5 sub = folder.GetNextSubFolder(pd);
                if (sub != null) Walk(sub, true, extensions, list);
            }
        }
    }
}
