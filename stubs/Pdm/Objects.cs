// Stand-in for SOLIDWORKS PDM: folders, files and references of a local vault view.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace EPDM.Interop.epdm
{
    internal sealed class ViewPos : IEdmPos5
    {
        private readonly IList _items;
        private int _next;

        public ViewPos(IList items) { _items = items; }

        public bool IsNull => _next >= _items.Count;
        public object Next() => _next < _items.Count ? _items[_next++] : null;
    }

    internal sealed class ViewFolder : IEdmFolder7
    {
        private readonly string _root, _path;

        public ViewFolder(string root, string path) { _root = root; _path = ViewPath.Norm(path); }

        /// <summary>
        /// Here ID is derived from the local path by ViewIds.Of. In PDM, it is the object's ID from
        /// the vault database.
        /// </summary>
        public int ID => ViewIds.Of(_path);
        public string Name => ViewPath.Name(_path);
        public string LocalPath => _path;

        public IEdmFile5 GetFile(string fileName)
        {
            string p = ViewPath.Find(_path, fileName, false);
            return p == null ? null : new ViewFile(_root, p);
        }

        public IEdmFolder5 GetSubFolder(string name)
        {
            string p = ViewPath.Find(_path, name, true);
            return p == null ? null : new ViewFolder(_root, p);
        }

        public IEdmFolder5 AddFolder(int parentWnd, string name, object folderData = null)
        {
            string p = ViewPath.Combine(_path, name);
            Directory.CreateDirectory(p);
            return new ViewFolder(_root, p);
        }

        public IEdmPos5 GetFirstFilePosition() => new ViewPos(ViewPath.List(_path, false).Select(p => new ViewFile(_root, p)).ToList());
        public IEdmFile5 GetNextFile(IEdmPos5 pos) => (IEdmFile5)((ViewPos)pos).Next();
        public IEdmPos5 GetFirstSubFolderPosition() => new ViewPos(ViewPath.List(_path, true).Select(p => new ViewFolder(_root, p)).ToList());
        public IEdmFolder5 GetNextSubFolder(IEdmPos5 pos) => (IEdmFolder5)((ViewPos)pos).Next();

        /// <summary>Copies each file in under its new name and leaves it checked out (version 0) until UnlockFile.</summary>
        public void AddFiles(int parentWnd, ref EdmAddFileInfo[] files, object callback = null)
        {
            // PDM adds files to the vault's archive and database. This stub only copies each file
            // on disk and records version 0 and checked-out in ViewState.
            for (int i = 0; i < files.Length; i++)
            {
                string src = files[i].mbsPath;
                if (!File.Exists(src)) throw ViewPath.Err("File to add not found: " + src);
                string dest = ViewPath.Combine(_path, string.IsNullOrEmpty(files[i].mbsNewName) ? ViewPath.Name(ViewPath.Norm(src)) : files[i].mbsNewName);
                File.Copy(src, dest, true);
                ViewState.Update(_root, dest, s => { s.Version = 0; s.Locked = true; s.Comments.Clear(); s.Vars.Clear(); });
                files[i].mlFileID = ViewIds.Of(dest);
            }
        }
    }

    internal sealed class ViewFile : IEdmFile5
    {
        private readonly string _root, _path;

        public ViewFile(string root, string path) { _root = root; _path = ViewPath.Norm(path); }

        public int ID => ViewIds.Of(_path);
        public string Name => ViewPath.Name(_path);
        public int CurrentVersion => ViewState.Get(_root, _path).Version;
        public bool IsLocked => ViewState.Get(_root, _path).Locked;

        /// <summary>Check-in: one version more, the comment kept, no longer checked out.</summary>
        public void UnlockFile(int parentWnd, string comment, int flags, object identity)
        {
            // Here parentWnd, flags and identity are ignored, and check-in only updates ViewState.
            // In PDM, UnlockFile checks the file in to the vault.
            ViewState.Update(_root, _path, s =>
            {
                if (!s.Locked) throw ViewPath.Err(Name + " is not checked out.");
                s.Version++;
                s.Locked = false;
                s.Comments.Add(comment ?? "");
            });
        }

        public string GetLocalPath(int folderId) => _path;

        public long GetLocalFileSize(ref object folderId)
        {
            var fi = new FileInfo(_path);
            return fi.Exists ? fi.Length : 0L;
        }

        /// <summary>Copies the current file to a folder (a path ending in '\' or an existing folder) under newName, else to the given path.</summary>
        public void GetFileCopy(int parentWnd, ref object version, ref object destination, int flags, string newName)
        {
            // The version and flags arguments are ignored, and the current local file is always
            // copied. PDM's GetFileCopy fetches the requested version from the archive.
            if (!File.Exists(_path)) throw ViewPath.Err("Local file missing: " + _path);
            string d = Convert.ToString(destination) ?? "";
            bool toFolder = d.EndsWith("\\") || d.EndsWith("/") || Directory.Exists(d);
            File.Copy(_path, toFolder ? ViewPath.Combine(d, string.IsNullOrEmpty(newName) ? Name : newName) : d, true);
        }

        /// <summary>
        /// Both folderId and version are ignored here, and the tree is read from the current local
        /// file. PDM returns the reference tree of the requested version.
        /// </summary>
        public IEdmReference5 GetReferenceTree(int folderId, int version) => new ViewRef(_root, _path, _path, false);
    }

    // A node of the reference tree; _found is null when the stored path resolves to nothing in the view.
    internal sealed class ViewRef : IEdmReference7
    {
        private readonly string _root, _stored, _found;
        private readonly bool _virtual;

        public ViewRef(string root, string stored, string found, bool isVirtual)
        {
            _root = root; _stored = stored; _found = found; _virtual = isVirtual;
        }

        public int FileID => _found == null ? 0 : ViewIds.Of(_found);
        public int FolderID => _found == null ? 0 : ViewIds.Of(ViewPath.Dir(_found));
        public string Name => ViewPath.Name(_found ?? _stored);
        public string FoundPath => _found ?? _stored;
        public IEdmFile5 File => _found == null ? null : new ViewFile(_root, _found);
        public int EdmRefFlags => _virtual ? 2 : 0;

        public IEdmPos5 GetFirstChildPosition(ref string projectName, bool top, bool showExtRefs, int flags) =>
            new ViewPos(_found == null ? new List<ViewRef>() : Children(_root, _found));

        public IEdmPos5 GetFirstChildPosition2(ref string projectName, bool top, bool showExtRefs, int flags, int refFlags) =>
            GetFirstChildPosition(ref projectName, top, showExtRefs, flags);

        public IEdmReference5 GetNextChild(IEdmPos5 pos) => (IEdmReference5)((ViewPos)pos).Next();

        /// <summary>The view's model files whose references resolve to this file.</summary>
        public IEdmPos5 GetFirstParentPosition(int version, bool top) => new ViewPos(_found == null ? new List<ViewRef>() :
            ViewPath.Walk(_root).Where(p => ViewPath.IsModel(p) && !p.Equals(_found, StringComparison.OrdinalIgnoreCase)
                    && Children(_root, p).Any(c => _found.Equals(c._found, StringComparison.OrdinalIgnoreCase)))
                .Select(p => new ViewRef(_root, p, p, false)).ToList());

        public IEdmReference5 GetNextParent(IEdmPos5 pos) => (IEdmReference5)((ViewPos)pos).Next();

        // "ref <path>" / "vref <path>" lines of a stand-in model file: the stored path when it is a file of
        // this view, else the same name beside the referencing file, else unresolved.
        private static List<ViewRef> Children(string root, string path)
        {
            var list = new List<ViewRef>();
            if (!ViewPath.IsModel(path) || !System.IO.File.Exists(path)) return list;
            foreach (string raw in System.IO.File.ReadAllLines(path, Encoding.UTF8))
            {
                string line = raw.Trim();
                bool isVirtual = line.StartsWith("vref ");
                if (!isVirtual && !line.StartsWith("ref ")) continue;
                string stored = ViewPath.Norm(line.Substring(isVirtual ? 5 : 4));
                string found = ViewPath.Rel(root, stored) != null ? ViewPath.Find(ViewPath.Dir(stored), ViewPath.Name(stored), false) : null;
                list.Add(new ViewRef(root, stored, found ?? ViewPath.Find(ViewPath.Dir(path), ViewPath.Name(stored), false), isVirtual));
            }
            return list;
        }
    }
}
