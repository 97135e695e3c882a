/*
 * Callback passed to PDM operations that answers every message box without user interaction and
 * keeps its text. MsgBox stores each non-blank message in Messages and also logs it as a warning
 * through the run context. The other callbacks do nothing, and SetProgress always returns true.
 */
using System.Collections.Generic;
using EPDM.Interop.epdm;
using VaultMigrate.Engine;

namespace VaultMigrate.Pdm
{
    /// <summary>PDM işlemlerinin kullanıcıya göstereceği iletileri toplar ve günlüğe yazar; sorulara Evet/Tamam yanıtı verir.</summary>
    internal sealed class VaultAddCallback : IEdmCallback6
    {
        /// <summary>
        /// Trimmed, non-blank message texts in the order they arrived.
        /// </summary>
        public List<string> Messages { get; }
        private readonly IRunContext _ctx;

        public VaultAddCallback(IRunContext ctx)
        {
            Messages = new List<string>();
            _ctx = ctx;
        }

        public EdmMBoxResult MsgBox(int lParentWnd, int lMsgID, string bsMsg, EdmMBoxType eType)
        {
            string m = (bsMsg ?? "").Trim();
            if (m.Length > 0)
            {
                Messages.Add(m);
                _ctx.Warn("  PDM iletisi (id " + lMsgID + "): " + m);
            }
            // Yes/no questions get Yes, so EdmMbt_YesNoCancel also gets Yes; every other box type
            // gets OK.
            return eType == EdmMBoxType.EdmMbt_YesNo || eType == EdmMBoxType.EdmMbt_YesNoCancel
                ? EdmMBoxResult.EdmMbr_Yes : EdmMBoxResult.EdmMbr_OK;
        }

        public void Resolve(int lParentWnd, ref EdmCmdData[] ppoItems) { }
        public bool SetProgress(int lBarIndex, int lPos, string bsMsg) { return true; }
        public void SetProgressRange(int lBarIndex, int lMax) { }
        public void SetStatusMessage(int lBarIndex, string bsMessage) { }
    }
}
