/*
 * Declares, as embedded interop types, the PDM COM interfaces, structs and enums the program uses.
 * Each is marked TypeIdentifier, so the runtime treats it as equal to the library's own type with
 * the same identity. The interfaces cover batch get, batch variable update, progress and prompt
 * callbacks, and string dictionaries. The structs carry data across COM, and the enums give names
 * to numeric codes. No logic runs here, so correctness depends on GUIDs, member order, DispIds and
 * field layout matching the COM library exactly.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

// Kullanılan PDM COM tiplerinin gömülü (embedded interop) tanımları.
namespace EPDM.Interop.epdm
{
    /// <summary>
    /// Has no InterfaceType, so it defaults to a dual interface whose slots follow declaration
    /// order; members must not be reordered. InternalCall means the runtime supplies the COM call
    /// path, so no bodies exist. The version-or-date argument crosses as a VARIANT, so either kind
    /// of value fits.
    /// </summary>
    [ComImport, Guid("08A72628-20FA-421C-AAC8-AF9B02C23936"), TypeIdentifier]
    public interface IEdmBatchGet
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        void AddSelectionEx([In, MarshalAs(UnmanagedType.Interface)] EdmVault5 poVault, [In] int lFileID, [In] int lParentFolderID, [In, MarshalAs(UnmanagedType.Struct)] object oVersionOrFileDate);

        [MethodImpl(MethodImplOptions.InternalCall)]
        void CreateTree([In] int lParentWnd, [In] int lEdmGetCmdFlags);

        /// <summary>
        /// Optional lets callers leave out the progress callback argument.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        void GetFiles([In] int lParentWnd, [In, Optional, MarshalAs(UnmanagedType.Interface)] IEdmGetOpCallback poCallback);
    }

    /// <summary>
    /// SetFolderVar passes the value by ref as a VARIANT and defaults its flags to 0. CommitUpdate
    /// returns an int and hands back EdmBatchError2 records. The DispIds fix the dispatch ids used
    /// for late-bound calls.
    /// </summary>
    [ComImport, Guid("F43CDFAC-8E20-4161-B483-9311C1CD947D"), TypeIdentifier]
    public interface IEdmBatchUpdate2
    {
        [DispId(2), MethodImpl(MethodImplOptions.InternalCall)]
        void SetFolderVar([In] int lFolderID, [In] int lVariableID, [In, MarshalAs(UnmanagedType.Struct)] ref object poValue, [In] int lEdmBatchFlags = 0);

        [DispId(3), MethodImpl(MethodImplOptions.InternalCall)]
        int CommitUpdate(out EdmBatchError2[] ppoRetErrors, [In, Optional, MarshalAs(UnmanagedType.Interface)] EdmCallback poCallback);
    }

    /// <summary>
    /// Declared as IUnknown only, so every call goes through the vtable and the method order here
    /// must stay exactly as written. Progress is addressed by bar index, and SetProgress returns a
    /// bool to its caller.
    /// </summary>
    [ComImport, Guid("55237F51-D4DD-4DE4-930C-AD04D5921B56"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), TypeIdentifier]
    public interface IEdmCallback6
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        void SetProgressRange([In] int lBarIndex, [In] int lMax);

        [MethodImpl(MethodImplOptions.InternalCall)]
        bool SetProgress([In] int lBarIndex, [In] int lPos, [In, MarshalAs(UnmanagedType.BStr)] string bsMsg);

        [MethodImpl(MethodImplOptions.InternalCall)]
        void SetStatusMessage([In] int lBarIndex, [In, MarshalAs(UnmanagedType.BStr)] string bsMessage);

        /// <summary>
        /// Defaults to an OK-only box and returns the chosen button as EdmMBoxResult.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        EdmMBoxResult MsgBox([In] int lParentWnd, [In] int lMsgID, [In, MarshalAs(UnmanagedType.BStr)] string bsMsg, [In] EdmMBoxType eType = EdmMBoxType.EdmMbt_OKOnly);

        /// <summary>
        /// The array is passed by ref in both directions, so the callee can replace or edit the
        /// EdmCmdData items.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        void Resolve([In] int lParentWnd, [In, Out] ref EdmCmdData[] ppoItems);
    }

    /// <summary>
    /// Inherits IEdmObject5, so its own methods come after that interface's in the slot layout.
    /// StringGetAt returns a bool and writes the value to its out string. Every string crosses as a
    /// BSTR.
    /// </summary>
    [ComImport, Guid("656C1CE8-E21B-4FDB-A493-484ABBBA5197"), TypeIdentifier]
    public interface IEdmDictionary5 : IEdmObject5
    {
        [DispId(12), MethodImpl(MethodImplOptions.InternalCall)]
        bool StringGetAt([In, MarshalAs(UnmanagedType.BStr)] string bsKey, [MarshalAs(UnmanagedType.BStr)] out string pbsRetValue);

        [DispId(15), MethodImpl(MethodImplOptions.InternalCall)]
        void StringRemoveAt([In, MarshalAs(UnmanagedType.BStr)] string bsKey);

        [DispId(16), MethodImpl(MethodImplOptions.InternalCall)]
        void StringSetAt([In, MarshalAs(UnmanagedType.BStr)] string bsKey, [In, MarshalAs(UnmanagedType.BStr)] string bsValue);
    }

    /// <summary>
    /// Uses sequential layout packed to 4 bytes, matching the native struct, so fields must not be
    /// reordered or retyped. The two path and name strings marshal as BSTRs.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4), Guid("4A17B084-208D-408B-96BC-1CF491ABFEE3"), TypeIdentifier("5FA2C692-8393-4F31-9BDB-05E6F807D0D3", "EPDM.Interop.epdm.EdmAddFileInfo")]
    public struct EdmAddFileInfo
    {
        public int mlSrcDocumentID;
        public int mlSrcProjectID;
        [MarshalAs(UnmanagedType.BStr)]
        public string mbsPath;
        [MarshalAs(UnmanagedType.BStr)]
        public string mbsNewName;
        public int mlEdmAddFlags;
        public int mlFileID;
    }

    /// <summary>
    /// Four consecutive ints, 16 bytes under Pack = 4. Each record names a file, folder and
    /// variable together with an error code.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4), Guid("413146C4-C3C7-4730-ABFF-354FB15768F4"), TypeIdentifier("5FA2C692-8393-4F31-9BDB-05E6F807D0D3", "EPDM.Interop.epdm.EdmBatchError2")]
    public struct EdmBatchError2
    {
        public int mlFileID;
        public int mlFolderID;
        public int mlVariableID;
        public int mlErrorCode;
    }

    /// <summary>
    /// Field order and types are fixed by the sequential layout. Strings marshal as BSTRs, and
    /// mpoExtra crosses as an IDispatch object.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4), Guid("1BA982EE-D893-4E4B-BA85-FBB8E4414F54"), TypeIdentifier("5FA2C692-8393-4F31-9BDB-05E6F807D0D3", "EPDM.Interop.epdm.EdmCmdData")]
    public struct EdmCmdData
    {
        public int mlObjectID1;
        public int mlObjectID2;
        public int mlObjectID3;
        public int mlObjectID4;
        [MarshalAs(UnmanagedType.BStr)]
        public string mbsStrData1;
        [MarshalAs(UnmanagedType.BStr)]
        public string mbsStrData2;
        [MarshalAs(UnmanagedType.BStr)]
        public string mbsStrData3;
        public int mlLongData1;
        public int mlLongData2;
        public int mlLongData3;
        [MarshalAs(UnmanagedType.IDispatch)]
        public object mpoExtra;
    }

    /// <summary>
    /// The codes run from 1 to 10. The first seven have the same numbers as the Win32 dialog
    /// results OK through No.
    /// </summary>
    [TypeIdentifier("5FA2C692-8393-4F31-9BDB-05E6F807D0D3", "EPDM.Interop.epdm.EdmMBoxResult")]
    public enum EdmMBoxResult
    {
        EdmMbr_OK = 1,
        EdmMbr_Cancel = 2,
        EdmMbr_Abort = 3,
        EdmMbr_Retry = 4,
        EdmMbr_Ignore = 5,
        EdmMbr_Yes = 6,
        EdmMbr_No = 7,
        EdmMbr_OkAll = 8,
        EdmMbr_YesAll = 9,
        EdmMbr_NoAll = 10
    }

    /// <summary>
    /// Button sets use values 0 to 5, and the icons use 32, 48 and 64, so the two ranges never
    /// overlap and can be combined with OR. Example: EdmMbt_YesNo (4) | EdmMbt_Icon_Question (32) =
    /// 36. These numbers also equal the Win32 MessageBox constants.
    /// </summary>
    [TypeIdentifier("5FA2C692-8393-4F31-9BDB-05E6F807D0D3", "EPDM.Interop.epdm.EdmMBoxType")]
    public enum EdmMBoxType
    {
        EdmMbt_OKOnly = 0,
        EdmMbt_OKCancel = 1,
        EdmMbt_AbortRetryIgnore = 2,
        EdmMbt_YesNoCancel = 3,
        EdmMbt_YesNo = 4,
        EdmMbt_RetryCancel = 5,
        EdmMbt_Icon_Question = 32,
        EdmMbt_Icon_Warning = 48,
        EdmMbt_Icon_Information = 64
    }
    /// <summary>
    /// Plain sequential codes from 0 to 18, with 0 meaning invalid. They are not flags, so compare
    /// them for equality.
    /// </summary>
    [TypeIdentifier("5FA2C692-8393-4F31-9BDB-05E6F807D0D3", "EPDM.Interop.epdm.EdmObjectType")]
    public enum EdmObjectType
    {
        EdmObject_Invalid = 0,
        EdmObject_File = 1,
        EdmObject_Folder = 2,
        EdmObject_State = 3,
        EdmObject_Transition = 4,
        EdmObject_Card = 5,
        EdmObject_CardControl = 6,
        EdmObject_User = 7,
        EdmObject_UserGroup = 8,
        EdmObject_Variable = 9,
        EdmObject_Attribute = 10,
        EdmObject_Label = 11,
        EdmObject_Dictionary = 12,
        EdmObject_Workflow = 13,
        EdmObject_Category = 14,
        EdmObject_BOM = 15,
        EdmObject_Item = 16,
        EdmObject_ItemFolder = 17,
        EdmObject_ItemRootFolder = 18
    }
    /// <summary>
    /// Every member except None is a single bit, so rights combine with OR and are tested with AND.
    /// Example: EditUserMgr (1) | EditWorkflow (2) = 3, and 3 &amp; 2 is non-zero. The highest
    /// value, 0x40000000, still fits in a signed int.
    /// </summary>
    [TypeIdentifier("5FA2C692-8393-4F31-9BDB-05E6F807D0D3", "EPDM.Interop.epdm.EdmSysRightFlags")]
    public enum EdmSysRightFlags
    {
        EdmSysRight_None = 0,
        EdmSysRight_EditUserMgr = 1,
        EdmSysRight_EditWorkflow = 2,
        EdmSysRight_EditAddins = 4,
        EdmSysRight_MandatoryVersionComments = 8,
        EdmSysRight_MandatoryStateComments = 0x10,
        EdmSysRight_MandatoryMailLogin = 0x20,
        EdmSysRight_EditSharedSearchQuery = 0x40,
        EdmSysRight_ExportWebFolder = 0x80,
        EdmSysRight_EditTemplates = 0x100,
        EdmSysRight_EditReportQuery = 0x200,
        EdmSysRight_CanPurgeHistory = 0x400,
        EdmSysRight_CanAddDelLabels = 0x800,
        EdmSysRight_CantIgnoreWarnings = 0x1000,
        EdmSysRight_ModifyCategories = 0x2000,
        EdmSysRight_ModifyVariables = 0x4000,
        EdmSysRight_ModifyRevisionNumbers = 0x8000,
        EdmSysRight_ModifyColumns = 0x10000,
        EdmSysRight_ModifyCardLists = 0x20000,
        EdmSysRight_ModifySerialNumbers = 0x40000,
        EdmSysRight_ModifyLicenseKey = 0x80000,
        EdmSysRight_ModifyMailCfg = 0x100000,
        EdmSysRight_ModifyItemNoGen = 0x200000,
        EdmSysRight_ModifyReplication = 0x400000,
        EdmSysRight_ModifySearchForms = 0x1000000,
        EdmSysRight_ModifyTemplateForms = 0x2000000,
        EdmSysRight_MaySeeAdminTool = 0x4000000,
        EdmSysRight_RefuseLogin = 0x8000000,
        EdmSysRight_ModifyColdStore = 0x10000000,
        EdmSysRight_ModifyIndexing = 0x20000000,
        EdmSysRight_ModifyERPCfg = 0x40000000
    }
    /// <summary>
    /// Plain identifying numbers passed whole across COM, not bit flags. Their values must stay
    /// exactly as declared.
    /// </summary>
    [TypeIdentifier("5FA2C692-8393-4F31-9BDB-05E6F807D0D3", "EPDM.Interop.epdm.EdmUtility")]
    public enum EdmUtility
    {
        EdmUtil_Search = 1,
        EdmUtil_BatchUpdate = 2,
        EdmUtil_UserMgr = 3,
        EdmUtil_WorkflowMgr = 4,
        EdmUtil_CategoryMgr = 5,
        EdmUtil_BatchUnlock = 6,
        EdmUtil_BatchLinkConvert = 7,
        EdmUtil_AddCustomRefs = 8,
        EdmUtil_VariableMgr = 9,
        EdmUtil_TemplateMgr = 10,
        EdmUtil_SerNoGen = 11,
        EdmUtil_BatchGet = 12,
        EdmUtil_BatchList = 13,
        EdmUtil_BatchAddFolders = 14,
        EdmUtil_RawReferenceMgr = 15,
        EdmUtil_BatchAdd = 16,
        EdmUtil_History = 17,
        EdmUtil_RevisionMgr = 18,
        EdmUtil_ClearLocalCache = 19,
        EdmUtil_BatchDelete = 20,
        EdmUtil_HistoryUpdate = 21,
        EdmUtil_BatchChangeState = 22,
        EdmUtil_BatchItemGeneration = 23,
        EdmUtil_BomMgr = 24,
        EdmUtil_BatchItemReferenceUpdate = 25,
        EdmUtil_BatchRefVars = 26,
        EdmUtil_UpdateReferences = 27,
        EdmUtil_FindUser = 29,
        EdmUtil_TaskMgr = 30
    }
}
