/*
 * Rewrites one SOLIDWORKS file in place through a DmSession: it opens the file for writing,
 * redirects each non-virtual external reference to a mapped target, writes the row's custom
 * properties and saves. Each reference is looked up by its normalized full path first and by its
 * bare file name second. A caller-supplied predicate marks references that must stay as they are.
 * Every outcome, including exceptions, lands in a RewriteResult instead of being thrown, and the
 * document is closed on every path.
 */
using System;
using System.Collections.Generic;
using Sofa.Core.Localization;
using SolidWorks.Interop.swdocumentmgr;
using VaultMigrate.Engine;

namespace VaultMigrate.Dm
{
    // Çalışma kopyasındaki referansları hedef yollara çevirir ve satırın özellik sütunlarını dosyaya yazar.
    internal sealed class ReferenceRewriter
    {
        private readonly DmSession _dm;

        public ReferenceRewriter(DmSession dm)
        {
            _dm = dm;
        }

        /// <summary>Throws when there is no usable Document Manager session.</summary>
        public void VerifyLicense()
        {
            if (_dm == null || !_dm.IsOpen) throw new InvalidOperationException(L.T("VM.Dm.NoSession"));
        }

        /// <summary>
        /// Each reference ends up in one of four places: Untouched when leaveUntouched accepts it,
        /// Unresolved when neither map has it, silently kept when its target normalizes to the same
        /// path, or replaced. Rewritten counts only the replacements the document reports as done.
        /// Success is set only after Save returns None. Example: "C:\A\x.sldprt" is missing from
        /// mapByPath, but mapByName has "x.sldprt", so the reference is replaced with that entry's
        /// value.
        /// </summary>
        public RewriteResult Rewrite(string path, IDictionary<string, string> mapByPath, IDictionary<string, string> mapByName,
            Func<string, bool> leaveUntouched, List<ExtraValue> properties)
        {
            var r = new RewriteResult();
            SwDMDocument doc = null;
            try
            {
                VerifyLicense();
                string error;
                doc = _dm.Open(path, false, out error);
                if (doc == null) { r.Error = error; return r; }

                // Yol eşlemesi normalize edilmiş yolla, ad eşlemesi dosya adıyla; ikisi de büyük/küçük harf duyarsız.
                var byPath = Index(mapByPath, PathSafe.Normalize);
                // Name keys are used unchanged with a case-insensitive comparer, and lookups pass
                // PathSafe.FileName(old), so mapByName keys must be bare file names to ever match.
                var byName = Index(mapByName, k => k);

                bool[] isVirtual;
                var refs = _dm.ReadReferences(doc, out isVirtual);
                for (int i = 0; i < refs.Length; i++)
                {
                    if (isVirtual[i]) continue;     // sanal bileşen dosyanın içindedir
                    string old = refs[i];
                    if (leaveUntouched(old)) { r.Untouched.Add(old); continue; }
                    string target;
                    if (!byPath.TryGetValue(PathSafe.Normalize(old), out target) && !byName.TryGetValue(PathSafe.FileName(old), out target))
                    {
                        r.Unresolved.Add(old);
                        continue;
                    }
                    // A reference that already points at its target, ignoring case, is skipped, so
                    // it is neither replaced nor counted.
                    if (string.Equals(PathSafe.Normalize(old), PathSafe.Normalize(target), StringComparison.OrdinalIgnoreCase)) continue;
                    if (doc.ReplaceReference(old, target)) r.Rewritten++;
                }

                if (properties != null)
                    foreach (var p in properties) doc.SetCustomProperty(p.Name, p.Value ?? "");

                var saved = doc.Save();
                if (saved != SwDmDocumentSaveError.None) { r.Error = L.F("VM.Dm.SaveFailed", path, saved); return r; }
                r.Success = true;
            }
            catch (Exception ex)
            {
                r.Error = DmSession.Describe(ex);
            }
            finally
            {
                // The document is closed here on the early returns and after exceptions too; Close
                // does nothing when doc is still null.
                DmSession.Close(doc);
            }
            return r;
        }

        private static Dictionary<string, string> Index(IDictionary<string, string> map, Func<string, string> key)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in map) d[key(kv.Key)] = kv.Value;
            return d;
        }
    }

    internal sealed class RewriteResult
    {
        public bool Success { get; set; }
        public string Error { get; set; } = "";
        public int Rewritten { get; set; }
        public List<string> Untouched { get; } = new List<string>();
        public List<string> Unresolved { get; } = new List<string>();
    }
}
