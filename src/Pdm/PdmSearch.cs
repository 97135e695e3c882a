/*
 * Runs a recursive file search in a PDM vault and collects into a LocateResult every result whose
 * name equals the requested name, ignoring case. If the search throws, a localized message goes
 * into Error, and any matches gathered before the failure are kept. SafeInt and SafeStr wrap
 * property reads that may throw, returning 0 or an empty string so that one bad result does not
 * end the search.
 */
using System;
using EPDM.Interop.epdm;
using VaultMigrate.Engine;
using L = Sofa.Core.Localization.L;

namespace VaultMigrate.Pdm
{
    internal static class PdmSearch
    {
        /// <summary>Kasa araması — tam dosya adına göre, tüm eşleşmeler.</summary>
        public static LocateResult FindExact(IEdmVault5 vault, string fileName, int startFolderId = 0)
        {
            var r = new LocateResult();
            try
            {
                IEdmSearch5 s = vault.CreateSearch();
                s.FileName = fileName;
                s.FindFiles = true;
                s.FindFolders = false;
                s.Recursive = true;
                // A start folder ID of 0 or less means the search starts at the vault root.
                s.StartFolderID = startFolderId > 0 ? startFolderId : vault.RootFolderID;
                IEdmSearchResult5 res = s.GetFirstResult();
                while (res != null)
                {
                    // Each result is checked again, so only exact names are kept; searching
                    // "A.SLDPRT" keeps "a.sldprt" and drops any other name.
                    if (string.Equals(res.Name, fileName, StringComparison.OrdinalIgnoreCase))
                    {
                        r.Matches.Add(new LocatedFile
                        {
                            FileId = res.ID,
                            ParentFolderId = res.ParentFolderID,
                            Name = res.Name,
                            FullPath = res.Path,
                            Version = SafeInt(() => res.Version),
                            Size = SafeInt(() => res.FileSize),
                        });
                    }
                    res = s.GetNextResult();
                }
            }
            catch (Exception ex) { r.Error = L.F("VM.Pdm.SearchFailed", fileName, ex.Message); }
            return r;
        }

        /// <summary>
        /// A Version or FileSize read that fails becomes 0 instead of aborting the whole search.
        /// </summary>
        public static int SafeInt(Func<int> f) { try { return f(); } catch { return 0; } }
        public static string SafeStr(Func<string> f) { try { return f() ?? ""; } catch { return ""; } }
    }
}
