/*
 * Opens and holds PDM vault connections for a migration run. The target vault is always opened;
 * the source vault is opened only when the source kind is a vault, otherwise Source stays null.
 * FillMissingVaultNames can fill in blank vault names from the configured root paths, and Open
 * then logs in by those names and checks each vault's real root path against its configured root.
 * Dispose releases whichever COM vault objects were obtained.
 */
using System;
using EPDM.Interop.epdm;
using Sofa.Core.Localization;
using VaultMigrate.Engine;

namespace VaultMigrate.Pdm
{
    internal sealed class VaultSession : IDisposable
    {
        public IEdmVault5 Source { get; private set; }
        public IEdmVault5 Target { get; private set; }

        private bool _disposed;

        /// <summary>
        /// Fills in missing vault names from the configured root paths (IEdmVault7.GetVaultNameFromPath);
        /// if that fails, the name of the view folder is used. Only reads the registry, asks nothing.
        /// </summary>
        public static void FillMissingVaultNames(MigrationSettings s, IRunContext ctx)
        {
            if (s.SourceKind == SourceKind.Vault)
                s.SourceVaultName = Resolve(s.SourceVaultName, s.SourceVaultRoot, "kaynak", ctx);
            s.TargetVaultName = Resolve(s.TargetVaultName, s.TargetVaultRoot, "hedef", ctx);
        }

        private static string Resolve(string name, string root, string role, IRunContext ctx)
        {
            // A name that is already set is never replaced. Without a root there is nothing to
            // derive a name from.
            if (!string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(root)) return name;
            try
            {
                // A separate vault object is created only for this lookup; no login is done.
                string found = ((IEdmVault7)Sofa.Pdm.PdmFiles.CreateVault()).GetVaultNameFromPath(root);
                if (!string.IsNullOrWhiteSpace(found))
                {
                    ctx.Info(role + " kasa adı yoldan çözüldü: " + root + " → \"" + found + "\"");
                    return found;
                }
            }
            catch (Exception ex) { ctx.Warn(role + " kasa adı '" + root + "' yolundan çözülemedi: " + ex.Message); }

            // Trailing backslashes are trimmed first, so a root that ends in a separator still
            // gives its last folder's name.
            string guess = PathSafe.FileName(root.TrimEnd('\\'));
            if (!string.IsNullOrWhiteSpace(guess))
            {
                ctx.Warn(role + " kasa adı için görünüm klasörünün adı kullanılıyor: \"" + guess + "\". Yanlışsa ayarlarda kasa adını girin.");
                return guess;
            }
            // Reached only when both ways of deriving a name fail, so the name comes back
            // unchanged and blank.
            return name;
        }

        /// <summary>
        /// Logs into the vaults with LoginAuto (the PDM client must already be installed).
        /// The vault names come from the settings.
        /// </summary>
        public static VaultSession Open(MigrationSettings s, int hwnd, IRunContext ctx)
        {
            var session = new VaultSession();
            try
            {
                if (s.SourceKind == SourceKind.Vault)
                    session.Source = Login(s.SourceVaultName, s.SourceVaultRoot, hwnd, L.T("VM.Role.Source"));
                session.Target = Login(s.TargetVaultName, s.TargetVaultRoot, hwnd, L.T("VM.Role.Target"));

                // Both vaults are checked by name, case-insensitively, so the source and target
                // cannot be the same vault.
                if (session.Source != null &&
                    string.Equals(session.Source.Name, session.Target.Name, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(L.T("VM.Val.SameVault"));

                ctx.Info("Kasalara bağlanıldı: " + s.SourceVaultName + " (" + s.SourceVaultRoot + ") → " +
                         s.TargetVaultName + " (" + s.TargetVaultRoot + ")");
                return session;
            }
            catch
            {
                // Any failure during login or validation releases the vaults already opened before
                // the exception goes on to the caller.
                session.Dispose();
                throw;
            }
        }

        private static IEdmVault5 Login(string vaultName, string root, int hwnd, string role)
        {
            if (string.IsNullOrWhiteSpace(vaultName))
                throw new InvalidOperationException(L.F("VM.Pdm.NoVaultName", role));

            IEdmVault5 vault = Sofa.Pdm.PdmFiles.CreateVault();
            try { vault.LoginAuto(vaultName, hwnd); }
            catch (System.Runtime.InteropServices.COMException ex)
            { throw new InvalidOperationException(L.F("VM.Pdm.LoginFailed", vaultName, role) + "\r\n" + Sofa.Pdm.PdmFiles.Describe(ex), ex); }

            // A login that returns without throwing but leaves the vault logged out is still
            // treated as a failure.
            if (!vault.IsLoggedIn)
                throw new InvalidOperationException(L.F("VM.Pdm.LoginFailed", vaultName, role));

            // Reject a mismatch between the configured root path and the vault's actual root
            string actualRoot = "";
            // If the root path cannot be read, actualRoot stays empty and the mismatch check below
            // is skipped.
            try { actualRoot = PathSafe.Normalize(vault.RootFolderPath); } catch { }
            if (actualRoot.Length > 0 &&
                !actualRoot.Equals(PathSafe.Normalize(root), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(L.F("VM.Pdm.RootMismatch", vaultName, actualRoot, root));
            }

            return vault;
        }

        public void Dispose()
        {
            // Calling Dispose more than once does nothing after the first call.
            if (_disposed) return;
            _disposed = true;
            // The properties are set to null after release, so later code sees no vault instead of
            // a released COM object.
            if (Source != null) { try { System.Runtime.InteropServices.Marshal.ReleaseComObject(Source); } catch { /* COM object may already be gone; not critical at the end of the run */ } Source = null; }
            if (Target != null) { try { System.Runtime.InteropServices.Marshal.ReleaseComObject(Target); } catch { /* see above */ } Target = null; }
        }
    }
}
