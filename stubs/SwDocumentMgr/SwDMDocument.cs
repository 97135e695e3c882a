// Stand-in for the SOLIDWORKS Document Manager: an open document over the stand-in text file format.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SolidWorks.Interop.swdocumentmgr
{
    // File lines: "ref <full path>" external reference, "vref <full path>" virtual component,
    // "prop <name>=<value>" custom property; any other line is content and is kept as it is.
    public sealed class SwDMDocument
    {
        private readonly string _path;
        private readonly bool _readOnly;
        private readonly List<string> _lines;
        private readonly string _newLine;
        private bool _closed;

        internal SwDMDocument(string path, bool readOnly)
        {
            _path = path;
            _readOnly = readOnly;
            string text = File.ReadAllText(path, Encoding.UTF8);
            _newLine = text.Contains("\r\n") ? "\r\n" : "\n";
            _lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).ToList();
        }

        /// <summary>Every reference of the file in order; isVirtual marks the virtual components.</summary>
        public string[] GetAllExternalReferences(out bool[] isVirtual)
        {
            Check();
            var refs = new List<string>();
            var virt = new List<bool>();
            foreach (var line in _lines)
            {
                if (line.StartsWith("ref ")) { refs.Add(line.Substring(4).Trim()); virt.Add(false); }
                else if (line.StartsWith("vref ")) { refs.Add(line.Substring(5).Trim()); virt.Add(true); }
            }
            isVirtual = virt.ToArray();
            return refs.ToArray();
        }

        /// <summary>Points every external reference to oldPath at newPath; false when there is none.</summary>
        public bool ReplaceReference(string oldPath, string newPath)
        {
            Check();
            bool found = false;
            for (int i = 0; i < _lines.Count; i++)
                if (_lines[i].StartsWith("ref ") && string.Equals(_lines[i].Substring(4).Trim(), oldPath, StringComparison.OrdinalIgnoreCase))
                {
                    _lines[i] = "ref " + newPath;
                    found = true;
                }
            return found;
        }

        /// <summary>Sets the custom property, adding it when the file does not have it.</summary>
        public void SetCustomProperty(string name, string value)
        {
            Check();
            for (int i = 0; i < _lines.Count; i++)
            {
                int eq = _lines[i].IndexOf('=');
                string have = _lines[i].StartsWith("prop ") && eq > 0 ? _lines[i].Substring(5, eq - 5).Trim() : null;
                if (string.Equals(have, name, StringComparison.OrdinalIgnoreCase))
                {
                    _lines[i] = "prop " + have + "=" + value;
                    return;
                }
            }
            // New property before the trailing empty line the file ends with, if any.
            int at = _lines.Count > 0 && _lines[_lines.Count - 1].Length == 0 ? _lines.Count - 1 : _lines.Count;
            _lines.Insert(at, "prop " + name + "=" + value);
        }

        /// <summary>Writes the document back to its file; the error when it cannot (read-only document, file not writable).</summary>
        public SwDmDocumentSaveError Save()
        {
            Check();
            if (_readOnly) return SwDmDocumentSaveError.ReadOnly;
            try { File.WriteAllText(_path, string.Join(_newLine, _lines), new UTF8Encoding(false)); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { return SwDmDocumentSaveError.Fail; }
            return SwDmDocumentSaveError.None;
        }

        public void CloseDoc() => _closed = true;

        private void Check()
        {
            if (_closed) throw new InvalidOperationException("Document Manager: " + _path + " is closed.");
        }
    }
}
