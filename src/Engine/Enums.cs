/*
 * Enumerations for the migration's setting choices and for the per-file and per-row states that
 * the plan and the report display.
 */
namespace VaultMigrate.Engine
{
    // Ayarların ve planın seçenekleri; ilk değer varsayılandır.
    public enum SourceKind { Vault, Disk }
    public enum InputMode { List, Folder }
    public enum ExtraKind { Property, CardVariable }
    public enum FolderLayout { Mirror, Flat }
    public enum PartsLayout { WithParent, ByProject }
    public enum UnlistedAssemblyMode { ToParent, ToLibrary, Skip }
    public enum ToolboxMode { LeaveUntouched, Skip, CopyAsPart }
    public enum DuplicateTargetMode { KeepFirst, Rename, SkipAll }
    public enum ExistingTargetMode { Reuse, Skip, Rename }

    /// <summary>
    /// Copy is pinned to 0, so a NodeAction that was never assigned reads as Copy. Every other
    /// value is either a reason the file is not copied or Error.
    /// </summary>
    public enum NodeAction
    {
        Copy = 0, SkipExists, SkipExistsNoLink, SkipVirtual, SkipToolbox, SkipNotListed,
        SkipConflict, SkipPathTooLong, SkipTrialLimit, Error
    }

    public enum NodeKind { Unknown, Assembly, Part, Drawing, Derivative, Virtual, Toolbox }
    public enum ExecStep { Pending, CopiedToStaging, ReferencesRewritten, AddedToVault, CheckedIn, Skipped, Error }
    public enum EntryStatus { Skipped, Ready, Partial, Failed, Ok, OkWithWarnings }
}
