// Stand-in for SOLIDWORKS PDM: the client interfaces the app calls (called members only).
namespace EPDM.Interop.epdm
{
    public interface IEdmObject5
    {
        int ID { get; }
        string Name { get; }
    }

    public interface IEdmPos5
    {
        bool IsNull { get; }
    }

    public interface EdmCallback { }

    public interface IEdmGetOpCallback { }

    public interface IEdmVault5
    {
        void LoginAuto(string vaultName, int parentWnd);
        bool IsLoggedIn { get; }
        string Name { get; }
        string RootFolderPath { get; }
        IEdmFolder5 RootFolder { get; }
        int RootFolderID { get; }
        IEdmObject5 GetObject(EdmObjectType type, int id);
        IEdmFolder5 GetFolderFromPath(string path);
        IEdmSearch5 CreateSearch();
    }

    public interface IEdmVault7 : IEdmVault5
    {
        string GetVaultNameFromPath(string path);
        object CreateUtility(EdmUtility type);
    }

    public interface IEdmFolder5 : IEdmObject5
    {
        string LocalPath { get; }
        IEdmFile5 GetFile(string fileName);
        IEdmFolder5 GetSubFolder(string name);
        IEdmFolder5 AddFolder(int parentWnd, string name, object folderData = null);
        IEdmPos5 GetFirstFilePosition();
        IEdmFile5 GetNextFile(IEdmPos5 pos);
        IEdmPos5 GetFirstSubFolderPosition();
        IEdmFolder5 GetNextSubFolder(IEdmPos5 pos);
    }

    public interface IEdmFolder7 : IEdmFolder5
    {
        void AddFiles(int parentWnd, ref EdmAddFileInfo[] files, object callback = null);
    }

    public interface IEdmFile5 : IEdmObject5
    {
        int CurrentVersion { get; }
        bool IsLocked { get; }
        void UnlockFile(int parentWnd, string comment, int flags, object identity);
        string GetLocalPath(int folderId);
        long GetLocalFileSize(ref object folderId);
        void GetFileCopy(int parentWnd, ref object version, ref object destination, int flags, string newName);
        IEdmReference5 GetReferenceTree(int folderId, int version);
    }

    public interface IEdmSearch5
    {
        string FileName { get; set; }
        bool FindFiles { get; set; }
        bool FindFolders { get; set; }
        bool Recursive { get; set; }
        int StartFolderID { get; set; }
        IEdmSearchResult5 GetFirstResult();
        IEdmSearchResult5 GetNextResult();
    }

    public interface IEdmSearchResult5 : IEdmObject5
    {
        int ParentFolderID { get; }
        string Path { get; }
        int Version { get; }
        int FileSize { get; }
    }

    public interface IEdmReference5
    {
        int FileID { get; }
        int FolderID { get; }
        string Name { get; }
        string FoundPath { get; }
        IEdmFile5 File { get; }
        IEdmPos5 GetFirstChildPosition(ref string projectName, bool top, bool showExtRefs, int flags);
        IEdmReference5 GetNextChild(IEdmPos5 pos);
        IEdmPos5 GetFirstParentPosition(int version, bool top);
        IEdmReference5 GetNextParent(IEdmPos5 pos);
    }

    public interface IEdmReference7 : IEdmReference5
    {
        int EdmRefFlags { get; }
        IEdmPos5 GetFirstChildPosition2(ref string projectName, bool top, bool showExtRefs, int flags, int refFlags);
    }
}
