// Replaces the maker's Sofa.Pdm helpers: vault creation, COM error text and card variable writing over the PDM stand-in.
using System.Collections.Generic;
using System.Runtime.InteropServices;
using EPDM.Interop.epdm;

namespace Sofa.Pdm
{
    public static class PdmFiles
    {
        public static IEdmVault5 CreateVault() => new EdmVault5();

        public static string Describe(COMException ex) => "0x" + ex.ErrorCode.ToString("X8") + ": " + ex.Message;
    }

    public static class PdmVars
    {
        /// <summary>
        /// Writes card variables of a vault file (kept in the view's state file) and, with checkIn, checks the file in
        /// with the comment. Returns one text per variable that could not be written. The stand-in shows no dialogs (quiet).
        /// </summary>
        public static List<string> WriteFile(IEdmVault5 vault, IEdmFile5 file, int folderId, IDictionary<string, string> values,
            bool checkIn, string comment, int parentWnd, bool quiet)
        {
            var failed = new List<string>();
            ViewState.Update(vault.RootFolderPath, file.GetLocalPath(folderId), s =>
            {
                foreach (var v in values)
                {
                    if (string.IsNullOrWhiteSpace(v.Key)) failed.Add("'" + v.Key + "' = '" + v.Value + "': blank variable name");
                    else s.Vars[v.Key.Trim()] = v.Value ?? "";
                }
            });
            if (checkIn && file.IsLocked) file.UnlockFile(parentWnd, comment, 0, null);
            return failed;
        }
    }
}
