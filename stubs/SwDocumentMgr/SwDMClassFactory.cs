// Stand-in for the SOLIDWORKS Document Manager: class factory with the licence key check, and the application.
using System;
using System.IO;

namespace SolidWorks.Interop.swdocumentmgr
{
    public enum SwDmDocumentOpenError { None, FileNotFound, FileTypeUnknown }
    public enum SwDmDocumentSaveError { None, Fail, ReadOnly }

    public static class SwDMClassFactory
    {
        // The one key this stand-in accepts; none until a test names it. No key is built in.
        private static volatile string _acceptedKey;

        /// <summary>Only tests call this: tells the stand-in which key to accept (null: refuse all again).</summary>
        public static void AcceptKeyForTest(string key) => _acceptedKey = key;

        /// <summary>The application for the key, or null when the key is refused.</summary>
        public static SwDMApplication GetApplication(string key)
        {
            string accepted = _acceptedKey;
            if (string.IsNullOrEmpty(accepted) || !string.Equals(key, accepted, StringComparison.Ordinal)) return null;
            return new SwDMApplication();
        }
    }

    public sealed class SwDMApplication
    {
        internal SwDMApplication() { }

        /// <summary>The stand-in file format has one version.</summary>
        public int GetLatestSupportedFileVersion() => 1;

        /// <summary>Opens a .sldprt/.sldasm/.slddrw stand-in file; null and the reason when it cannot.</summary>
        public SwDMDocument GetDocument(string path, bool readOnly, out SwDmDocumentOpenError error)
        {
            string ext = (Path.GetExtension(path ?? "") ?? "").ToLowerInvariant();
            if (ext != ".sldprt" && ext != ".sldasm" && ext != ".slddrw") { error = SwDmDocumentOpenError.FileTypeUnknown; return null; }
            if (!File.Exists(path)) { error = SwDmDocumentOpenError.FileNotFound; return null; }
            error = SwDmDocumentOpenError.None;
            return new SwDMDocument(path, readOnly);
        }
    }
}
