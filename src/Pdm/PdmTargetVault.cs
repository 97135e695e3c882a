/*
 * Answers two questions about a target vault: whether a named file exists in a given folder, and
 * where a file name occurs anywhere in the vault. FindExact caches results per name, ignoring case
 * and including error results, so each distinct name is searched once per instance.
 */
using System;
using System.Collections.Generic;
using EPDM.Interop.epdm;
using VaultMigrate.Engine;

namespace VaultMigrate.Pdm
{
    /// <summary>Hedef kasada dosya varlığı denetimi ve ad araması.</summary>
    internal sealed class PdmTargetVault : ITargetVault
    {
        private readonly IEdmVault5 _vault;
        private readonly Dictionary<string, LocateResult> _cache = new Dictionary<string, LocateResult>(StringComparer.OrdinalIgnoreCase);

        public PdmTargetVault(IEdmVault5 vault) { _vault = vault; }

        public bool FileExists(string folderFullPath, string fileName)
        {
            // Returns false both when the folder or file is missing and when the lookup throws.
            return TryGetFile(_vault, folderFullPath, fileName) != null;
        }

        /// <summary>Kasa genelinde tam ad araması, tüm eşleşmeler (<see cref="LocateResult"/>); sonuçlar önbelleğe alınır.</summary>
        public LocateResult FindExact(string fileName)
        {
            LocateResult hit;
            if (_cache.TryGetValue(fileName, out hit)) return hit;
            // No start folder is passed, so the search covers the whole vault from its root.
            hit = PdmSearch.FindExact(_vault, fileName);
            _cache[fileName] = hit;
            return hit;
        }

        public static IEdmFile5 TryGetFile(IEdmVault5 vault, string folderFullPath, string fileName)
        {
            try
            {
                // A null folder returns null before GetFile is called.
                IEdmFolder5 f = vault.GetFolderFromPath(folderFullPath);
                return f == null ? null : f.GetFile(fileName);
            }
            catch { return null; }
        }
    }
}
