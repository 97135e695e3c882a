using System;
using System.Collections.Generic;
using System.IO;
using EPDM.Interop.epdm;
using Sofa.Core.Localization;
using VaultMigrate.Engine;

namespace VaultMigrate.Pdm
{
    // Adds the staged file to the target vault under its original name (AddFiles), writes the
    // card variables and then checks it in unless it is to be kept checked out.
    internal sealed class VaultAdder
    {
        private readonly IEdmVault5 _vault;
        private readonly IRunContext _ctx;

        public VaultAdder(IEdmVault5 vault, IRunContext ctx)
        {
            _vault = vault;
            _ctx = ctx;
        }

        /// <summary>
        /// Failures are returned in Error rather than thrown. Check-in and variable problems leave
        /// Success true and are recorded only in Note.
        /// </summary>
        public AddResult Add(IEdmFolder5 folder, string stagePath, string comment, bool keepCheckedOut, int hwnd,
            IDictionary<string, string> cardVariables)
        {
            var r = new AddResult();
            string fileName = PathSafe.FileName(stagePath);

            if (folder == null) { r.Error = L.T("VM.Pdm.NoTargetFolder"); return r; }
            if (!File.Exists(stagePath)) { r.Error = L.F("VM.Pdm.StageMissing", stagePath); return r; }
            // A zero-byte stage file is refused before anything touches the vault.
            if (FileUtil.Size(stagePath) == 0) { r.Error = L.F("VM.Exec.ZeroBytes", stagePath); return r; }

            // Already known in the vault? Leave it alone and report it as skipped
            if (SafeGetFile(folder, fileName) != null)
            {
                // An existing vault file counts as success, so it is not reported as an error.
                r.Success = true; r.Skipped = true;
                r.Note = L.T("VM.Pdm.AlreadyInVault");
                return r;
            }

            // A local file with this name that the vault does not know is a leftover from a previous run;
            // remove it so AddFiles can place its own copy.
            RemoveStrayLocalFile(folder, fileName);

            var cb = new VaultAddCallback(_ctx);
            // AddFiles takes this one-element array by ref and writes mlFileID back. It starts at
            // 0 so that an unset ID can be detected below.
            var info = new EdmAddFileInfo[1];
            info[0].mbsPath = stagePath;
            info[0].mbsNewName = fileName;
            info[0].mlEdmAddFlags = 0;
            info[0].mlFileID = 0;
            info[0].mlSrcDocumentID = 0;
            info[0].mlSrcProjectID = 0;

            try
            {
                ((IEdmFolder7)folder).AddFiles(hwnd, ref info, cb);
                r.FileId = info[0].mlFileID;
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                // Messages(cb) appends whatever the callback collected, so the reason PDM gave
                // reaches the error text.
                r.Error = L.F("VM.Pdm.AddFailed", fileName) + " " + Sofa.Pdm.PdmFiles.Describe(ex) + Messages(cb);
                return r;
            }
            catch (Exception ex)
            {
                r.Error = L.F("VM.Pdm.AddFailed", fileName) + " " + ex.GetType().Name + ": " + ex.Message + Messages(cb);
                return r;
            }

            // File entry — ID may already come from info[0]; otherwise resolve from the folder
            IEdmFile5 targetFile = SafeGetFile(folder, fileName);
            if (targetFile == null)
            {
                // AddFiles returned but the file did not come up in the folder — report what PDM said
                r.Error = L.F("VM.Pdm.AddNotFound", fileName) + Messages(cb);
                return r;
            }
            r.Success = true;
            // If the ID still cannot be read, FileId stays 0 and the add still counts as
            // successful.
            if (r.FileId == 0) { try { r.FileId = targetFile.ID; } catch { } }

            // The content is in the vault but the local copy exists with zero bytes — flag it as a warning.
            if (PdmSourceFetcher.LocalFileSize(targetFile, folder.ID) == 0 &&
                File.Exists(PathSafe.Combine(SafeLocal(folder), fileName)))
                r.Note += L.T("VM.Pdm.LocalZero") + " ";

            if (cardVariables != null && cardVariables.Count > 0)
            {
                // A failure writing variables does not undo the add. Errors are collected and
                // appended to Note.
                try { r.VariableErrors.AddRange(Sofa.Pdm.PdmVars.WriteFile(_vault, targetFile, folder.ID, cardVariables, false, comment, hwnd, true)); }
                catch (Exception ex) { r.VariableErrors.Add(ex.Message); }
                if (r.VariableErrors.Count > 0)
                    r.Note += L.T("VM.Pdm.VarErrors") + " " + string.Join("; ", r.VariableErrors) + " ";
            }

            if (keepCheckedOut)
            {
                r.CheckedIn = false;
                r.Note += L.T("VM.Pdm.KeptCheckedOut") + Messages(cb);
            }
            else if (!SafeIsLocked(targetFile))
            {
                // Not checked out: it is already checked in, nothing left to do
                r.CheckedIn = true;
                r.Note += L.T("VM.Pdm.CheckedIn") + Messages(cb);
            }
            else
            {
                try
                {
                    // The file stays in the vault even when this fails. Only Note and the warning
                    // record the failure.
                    targetFile.UnlockFile(hwnd, comment ?? "", 8, null);
                    r.CheckedIn = true;
                    r.Note += L.T("VM.Pdm.CheckedIn") + Messages(cb);
                }
                catch (Exception ex)
                {
                    var com = ex as System.Runtime.InteropServices.COMException;
                    string msg = com != null ? Sofa.Pdm.PdmFiles.Describe(com) : ex.Message;
                    r.Note += L.T("VM.Pdm.CheckInFailed") + " " + msg + Messages(cb);
                    // Log the state of the local copy alongside the failure to help diagnose it.
                    _ctx.Warn(fileName + ": check-in edilemedi: " + msg + " | " + DescribeLocalState(folder, fileName));
                }
            }
            return r;
        }

        private static string Messages(VaultAddCallback cb)
        {
            // Returns "" when the callback collected nothing, so callers can append it
            // unconditionally.
            return (cb != null && cb.Messages.Count > 0) ? " | PDM: " + string.Join(" ; ", cb.Messages) : "";
        }

        // Deletes a local file left over from a previous run; if that fails, it will be overwritten.
        private void RemoveStrayLocalFile(IEdmFolder5 folder, string fileName)
        {
            try
            {
                string path = PathSafe.Combine(SafeLocal(folder), fileName);
                if (!File.Exists(path)) return;
                FileUtil.ClearReadOnly(path);
                File.Delete(path);
                _ctx.Info("Önceki koşudan kalan yerel artık silindi: " + path);
            }
            catch (Exception ex)
            {
                _ctx.Debug("Yerel artık silinemedi (" + fileName + "): " + ex.Message + " — üzerine yazılacak.");
            }
        }

        // One line about whether the local copy exists and how big it is on disk.
        private static string DescribeLocalState(IEdmFolder5 folder, string fileName)
        {
            try
            {
                string path = PathSafe.Combine(SafeLocal(folder), fileName);
                var fi = new FileInfo(path);
                return fi.Exists
                    ? string.Format("yerel kopya: VAR, {0} bayt, {1}", fi.Length, path)
                    : "yerel kopya: YOK, " + path;
            }
            catch (Exception ex) { return "yerel kopya durumu okunamadı: " + ex.Message; }
        }

        /// <summary>
        /// These helpers swallow every exception. A failed lookup in SafeGetFile looks the same as
        /// "not in the vault".
        /// </summary>
        private static string SafeLocal(IEdmFolder5 f) { try { return f.LocalPath ?? ""; } catch { return ""; } }
        private static IEdmFile5 SafeGetFile(IEdmFolder5 folder, string name) { try { return folder.GetFile(name); } catch { return null; } }
        private static bool SafeIsLocked(IEdmFile5 f) { try { return f != null && f.IsLocked; } catch { return false; } }

        public sealed class AddResult
        {
            public bool Success { get; set; }   // reached the vault (also when kept checked out)
            public bool Skipped { get; set; }   // was already there
            public string Error { get; set; } = "";
            public int FileId { get; set; }
            public bool CheckedIn { get; set; }
            public string Note { get; set; } = "";
            public List<string> VariableErrors { get; } = new List<string>();
        }
    }
}
