/*
 * Finds the PDM folder object for a full path under the configured vault root. It walks down from
 * the vault's root folder one path segment at a time and adds any folder that does not exist yet.
 * Each resolved path is cached case-insensitively for the life of the instance, so asking for the
 * same path again makes no further PDM calls.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using EPDM.Interop.epdm;
using Sofa.Core.Localization;
using VaultMigrate.Engine;

namespace VaultMigrate.Pdm
{
    internal sealed class VaultFolderService
    {
        private readonly IEdmVault5 _vault;
        private readonly string _vaultRoot;
        private readonly IRunContext _ctx;
        /// <summary>
        /// Only the final requested paths are cached. Intermediate folders are looked up again on
        /// each walk that passes through them.
        /// </summary>
        private readonly Dictionary<string, IEdmFolder5> _cache = new Dictionary<string, IEdmFolder5>(StringComparer.OrdinalIgnoreCase);

        public VaultFolderService(IEdmVault5 vault, string vaultRoot, IRunContext ctx)
        {
            _vault = vault;
            _vaultRoot = PathSafe.Normalize(vaultRoot);
            _ctx = ctx;
        }

        /// <summary>
        /// Finds the PDM folder for a full path under the vault, creating it if missing (AddFolder).
        /// </summary>
        public IEdmFolder5 EnsureFolderPath(string fullFolderPath, int hwnd)
        {
            string norm = PathSafe.Normalize(fullFolderPath);
            IEdmFolder5 cached;
            if (_cache.TryGetValue(norm, out cached)) return cached;

            // A path outside the vault root cannot be mapped, so it throws instead of creating
            // folders elsewhere.
            string rel = PathSafe.ToRelative(_vaultRoot, norm);
            if (rel == null)
                throw new InvalidOperationException(L.F("VM.Pdm.NotUnderRoot", _vaultRoot, fullFolderPath));

            IEdmFolder5 current = _vault.RootFolder ?? throw new InvalidOperationException(L.T("VM.Pdm.NoRoot"));
            // Empty segments are dropped, so doubled or trailing backslashes do not produce blank
            // folder names.
            string[] parts = rel.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                IEdmFolder5 sub = GetSubFolder(current, parts[i]);
                if (sub == null)
                {
                    try
                    {
                        sub = current.AddFolder(hwnd, parts[i], null);
                        _ctx.Info("Klasör oluşturuldu: " + PathSafe.Combine(current.LocalPath, parts[i]));
                    }
                    catch (COMException ex)
                    {
                        // Another step in the same run may have created it between queries — retry
                        sub = GetSubFolder(current, parts[i]);
                        // The PDM error is kept as the inner exception and its description is
                        // added to the message.
                        if (sub == null) throw new InvalidOperationException(L.F("VM.Pdm.FolderCreateFailed", parts[i], current.LocalPath) + "\r\n" + Sofa.Pdm.PdmFiles.Describe(ex), ex);
                    }
                }
                current = sub;
            }
            // A path is cached only after the whole walk succeeds, so a failed creation is tried
            // again on the next call.
            _cache[norm] = current;
            return current;
        }

        private static IEdmFolder5 GetSubFolder(IEdmFolder5 parent, string name)
        {
            try { return parent.GetSubFolder(name); }
            catch (COMException) { return null; }   // PDM throws COMException in "not found" cases
        }
    }
}
