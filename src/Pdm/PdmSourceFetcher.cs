/*
 * Copies source-vault files into a staging folder. PrepareLatest gets the latest versions of a set
 * of plan nodes into the local cache in one batch, then warns about any node whose local copy is
 * still 0 bytes. CopyToStaging handles one node: it first tries an archive copy through
 * GetFileCopy, then falls back to the local working copy when the file is not checked out. Both
 * methods take file objects from PdmSourceVault.GetFile and report through the shared IRunContext.
 * Failures come back as text instead of exceptions: PrepareLatest returns null on success, and
 * CopyToStaging returns false with error set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using EPDM.Interop.epdm;
using Sofa.Pdm;
using VaultMigrate.Engine;
using L = Sofa.Core.Localization.L;

namespace VaultMigrate.Pdm
{
    /// <summary>
    /// Kaynak kasadaki dosyaları hazırlama klasörüne kopyalar.
    ///
    /// Önce arşivdeki sürüm IEdmFile5.GetFileCopy ile alınır. Bu dosya üretmezse ve kaynak dosya
    /// check-out'ta değilse yerel çalışma kopyası (GetLocalPath) doğrudan kopyalanır.
    /// </summary>
    internal sealed class PdmSourceFetcher : ISourceFetcher
    {
        /// <summary>
        /// Returned through CopyToStaging's method out parameter to record which path produced the
        /// staged file.
        /// </summary>
        public const string MethodArchive = "archive";
        public const string MethodLocalView = "local-view";

        private readonly PdmSourceVault _src;
        /// <summary>
        /// Window handle passed to the PDM calls below (CreateTree, GetFiles, GetFileCopy).
        /// </summary>
        private readonly int _hwnd;
        private readonly IRunContext _ctx;

        public PdmSourceFetcher(PdmSourceVault src, int hwnd, IRunContext ctx)
        {
            _src = src; _hwnd = hwnd; _ctx = ctx;
        }

        /// <summary>
        /// Returns null when nothing was given or the batch succeeded. Otherwise it returns a
        /// message: the localized "none" text when no node could be queued, or failure text with
        /// COM details.
        /// </summary>
        public string PrepareLatest(IReadOnlyCollection<PlanNode> nodes)
        {
            if (nodes == null || nodes.Count == 0) return null;

            object batch = null;
            try
            {
                // The batch utility is a COM object and is released in the finally block whatever
                // the outcome.
                batch = ((IEdmVault7)_src.Vault).CreateUtility(EdmUtility.EdmUtil_BatchGet);
                IEdmBatchGet bg = (IEdmBatchGet)batch;
                EdmVault5 v5 = (EdmVault5)_src.Vault;
                int n = 0;
                foreach (PlanNode node in nodes)
                {
                    // Nodes with source file ID 0 are skipped. A node whose file cannot be added
                    // is warned about and skipped without stopping the batch.
                    if (node.SourceFileId == 0) continue;
                    try
                    {
                        var f = _src.GetFile(node.SourceFileId);
                        if (f == null) continue;
                        // Each selection asks for the file's current version in the node's source
                        // folder.
                        bg.AddSelectionEx(v5, node.SourceFileId, node.SourceFolderId, f.CurrentVersion);
                        n++;
                    }
                    catch (Exception ex)
                    {
                        _ctx.Warn("Sürüm alma listesine eklenemedi: " + node.FileName
                            + " (" + node.SourceFullPath + ") — " + ex.Message);
                    }
                }
                // n counts the queued files; with none queued, the transfer is not started.
                if (n == 0) return L.T("VM.Pdm.GetLatestNone");

                _ctx.Info(string.Format("En son sürümler alınıyor: {0} dosya…", n));
                // CreateTree builds the batch and GetFiles then transfers it; the value 4 is
                // passed as it stands.
                bg.CreateTree(_hwnd, 4);
                bg.GetFiles(_hwnd, null);
                _ctx.Info(string.Format("En son sürümler alındı: {0} dosya.", n));

                // After the transfer, each node's local size is checked, and a size of 0 (also
                // returned when it cannot be read) counts as stale. This only warns and still
                // returns success.
                int stale = 0;
                foreach (PlanNode node in nodes)
                {
                    if (node.SourceFileId != 0 && LocalFileSize(
                        _src.GetFile(node.SourceFileId), node.SourceFolderId) == 0L) stale++;
                }
                if (stale > 0) _ctx.Warn(string.Format(
                    "{0} dosyanın yerel kopyası hâlâ 0 bayt — bunlar doğrudan arşivden çekilecek.", stale));
                return null;
            }
            catch (System.Runtime.InteropServices.COMException ce)
            {
                return L.T("VM.Pdm.GetLatestFailed") + " " + PdmFiles.Describe(ce);
            }
            catch (Exception ex)
            {
                return L.T("VM.Pdm.GetLatestFailed") + " " + ex.Message;
            }
            finally
            {
                if (batch != null) { try { System.Runtime.InteropServices.Marshal.ReleaseComObject(batch); } catch { } }
            }
        }

        /// <summary>
        /// Returns true with method set to MethodArchive or MethodLocalView. On false, error holds
        /// the archive error, the local path and size, the version, the lock state and the folder
        /// ID. version is the file's current version, or 0 if that cannot be read.
        /// </summary>
        public bool CopyToStaging(PlanNode node, string stageDir, string fileName,
            out string error, out string method, out int version)
        {
            error = null; method = null; version = 0;
            IEdmFile5 f = _src.GetFile(node.SourceFileId);
            if (f == null) { error = L.T("VM.Pdm.SourceObjectMissing"); return false; }
            try { version = f.CurrentVersion; } catch { }

            string dest = PathSafe.Combine(stageDir, fileName);
            try { Directory.CreateDirectory(stageDir); }
            catch (Exception ex) { error = L.F("VM.Exec.StageDirFailed", stageDir, ex.Message); return false; }
            // A read-only copy left from an earlier run would block overwriting dest, so the flag
            // is cleared first.
            FileUtil.ClearReadOnly(dest);

            // The lock state is read once and used both for the warning and to block the local
            // fallback.
            bool locked = SafeIsLocked(f);
            if (locked)
                _ctx.Warn("\"" + fileName + "\" kaynak kasada check-out'ta — yerel çalışma kopyası yerine "
                    + "arşivdeki son sürüm alınacak.");

            // 1. Arşivden sürüm alma.
            string copyError = null;
            try
            {
                object versionOrRevision = "";
                // The trailing backslash makes the value name a folder; for example, "C:\Stage"
                // and "C:\Stage\" both become "C:\Stage\".
                object destFolder = stageDir.TrimEnd('\\') + "\\";
                f.GetFileCopy(_hwnd, ref versionOrRevision, ref destFolder, 0, fileName);
                // Success is judged by a non-empty file at dest, not by the call returning. A
                // missing or 0-byte result falls through to the local copy.
                if (FileUtil.IsNonEmptyFile(dest)) { FileUtil.ClearReadOnly(dest); method = MethodArchive; return true; }
                _ctx.Debug("GetFileCopy dosya üretmedi (" + dest + ") — yerel görünümden denenecek.");
            }
            catch (System.Runtime.InteropServices.COMException ce)
            {
                copyError = PdmFiles.Describe(ce);
                _ctx.Warn("GetFileCopy başarısız (" + fileName + "): " + copyError);
            }
            catch (Exception ex)
            {
                copyError = ex.GetType().Name + ": " + ex.Message;
                _ctx.Warn("GetFileCopy başarısız (" + fileName + "): " + copyError);
            }

            // 2. Yerel çalışma kopyası — yalnız kaynak check-out'ta değilse.
            string localPath = null;
            // Any failed lookup leaves localSize at 0, and that alone blocks the fallback below; a
            // null path becomes "" for FileInfo.
            try { localPath = f.GetLocalPath(node.SourceFolderId); } catch { }
            long localSize = 0;
            try { FileInfo li = new FileInfo(localPath ?? ""); if (li.Exists) localSize = li.Length; } catch { }
            // The local copy is used only when the file is not checked out and its local copy has
            // at least one byte.
            if (!locked && localSize > 0)
            {
                try
                {
                    File.Copy(localPath, dest, overwrite: true);
                    if (FileUtil.IsNonEmptyFile(dest)) { FileUtil.ClearReadOnly(dest); method = MethodLocalView; return true; }
                }
                catch (Exception ex) { _ctx.Warn("Yerel görünümden de kopyalanamadı (" + localPath + "): " + ex.Message); }
            }

            // İkisi de olmadı — hedefte kalıntı bırakma, sebebi topla.
            FileUtil.TryDeleteFile(dest);
            // The message ends like "local: 0 B C:\v\a.sldprt | v3 | locked: False | folderId:
            // 12". It shows "-" when no local path is known and "missing <path>" when the path
            // does not exist.
            error = L.T("VM.Exec.ContentFailed")
                + (copyError == null ? "" : "\r\n" + copyError)
                + "\r\nlocal: " + (string.IsNullOrEmpty(localPath) ? "-" : (File.Exists(localPath) ? localSize + " B " : "missing ")
                    + localPath) + " | v" + version + " | locked: " + locked + " | folderId: " + node.SourceFolderId;
            return false;
        }

        /// <summary>Kasa dosyasının yerel kopyasının bayt uzunluğu; okunamazsa 0.</summary>
        public static long LocalFileSize(IEdmFile5 file, int folderId)
        {
            // A null file or any failure gives 0, so callers treat unreadable sizes like empty
            // copies. The folder ID is boxed because GetLocalFileSize takes it by ref.
            if (file == null) return 0L;
            try { object fid = folderId; return file.GetLocalFileSize(ref fid); }
            catch { return 0L; }
        }

        /// <summary>
        /// A failed read counts as not locked.
        /// </summary>
        private static bool SafeIsLocked(IEdmFile5 f)
        {
            try { return f != null && f.IsLocked; } catch { return false; }
        }
    }
}
