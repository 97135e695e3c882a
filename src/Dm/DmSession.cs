using System;
using Sofa.Core.Localization;
using SolidWorks.Interop.swdocumentmgr;

namespace VaultMigrate.Dm
{
    // SOLIDWORKS Document Manager oturumu: lisans anahtarıyla açılır, belgeleri açar, referanslarını okur.
    internal sealed class DmSession : IDisposable
    {
        private SwDMApplication _app;

        public DmSession(string licenseKey)
        {
            _app = SwDMClassFactory.GetApplication(licenseKey);
            if (_app == null) throw new InvalidOperationException(L.T("VM.Dm.KeyRefused"));
        }

        /// <summary>True until Dispose.</summary>
        public bool IsOpen => _app != null;

        public string LatestVersionText => _app == null ? "" : _app.GetLatestSupportedFileVersion().ToString();

        /// <summary>Opens a document; null and the reason when it cannot.</summary>
        public SwDMDocument Open(string path, bool readOnly, out string error)
        {
            error = null;
            if (_app == null) { error = L.T("VM.Dm.NoSession"); return null; }
            SwDmDocumentOpenError e;
            var doc = _app.GetDocument(path, readOnly, out e);
            if (doc == null) error = L.F("VM.Dm.OpenFailed", path, e);
            return doc;
        }

        /// <summary>All references of the document; isVirtual marks the virtual (internal) components.</summary>
        public string[] ReadReferences(SwDMDocument doc, out bool[] isVirtual) => doc.GetAllExternalReferences(out isVirtual);

        public static string Describe(Exception ex) => ex.GetType().Name + ": " + ex.Message;

        public static void Close(SwDMDocument doc) => doc?.CloseDoc();

        /// <summary>Settings "Test" button: is the key accepted, and which file version it reads.</summary>
        public static bool TestKey(string key, out string result)
        {
            try
            {
                using (var s = new DmSession(key))
                    result = L.F("VM.Dm.KeyOk", s.LatestVersionText);
                return true;
            }
            catch (InvalidOperationException ex)
            {
                result = ex.Message;
                return false;
            }
        }

        public void Dispose() => _app = null;
    }
}
