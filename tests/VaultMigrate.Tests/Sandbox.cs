using System;
using System.IO;
using System.Linq;
using System.Text;
using EPDM.Interop.epdm;
using Sofa.Core.UI;
using VaultMigrate.Engine;
using VaultMigrate.Run;

// The tests share PdmViews.txt and the settings file, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace VaultMigrate.Tests
{
    /// <summary>A temp folder with a source and a target PDM view (registered with the stand-in), stand-in SOLIDWORKS
    /// files, the settings that point at them, and a context that keeps the run's log.</summary>
    internal sealed class Sandbox : IRunContext, IDisposable
    {
        public const string DmKey = "TEST-DM-KEY";

        public readonly string Root, Source, Target, SourceName, TargetName;
        public readonly StringBuilder Log = new StringBuilder();

        public Sandbox()
        {
            VmApp.Ensure();
            // Eight hex digits make the folders and view names unique per sandbox. The views file
            // is shared, only appended to and never cleaned.
            string id = Guid.NewGuid().ToString("N").Substring(0, 8);
            // All paths use backslashes, so they compare equal to the paths the tests build with
            // "\\".
            Root = (Path.GetTempPath().TrimEnd('/') + "/vmt-" + id).Replace('/', '\\');
            Source = Root + "\\src";
            Target = Root + "\\tgt";
            Directory.CreateDirectory(Source);
            Directory.CreateDirectory(Target);
            SourceName = "Src" + id;
            TargetName = "Tgt" + id;
            Directory.CreateDirectory(Path.GetDirectoryName(EdmVault5.ViewsFile));
            File.AppendAllText(EdmVault5.ViewsFile, SourceName + "=" + Source + "\n" + TargetName + "=" + Target + "\n");
        }

        public string S(string rel) => Source + "\\" + rel;
        public string T(string rel) => Target + "\\" + rel;

        /// <summary>Writes a file of the stand-in format ("ref &lt;path&gt;", "vref", "prop n=v") under the root.</summary>
        public string Write(string fullPath, params string[] lines)
        {
            Directory.CreateDirectory(PathSafe.DirectoryName(fullPath));
            // Each file starts with a "solid <name>" content line and ends in "\n". The trailing
            // empty line is where the stub's SetCustomProperty inserts new properties.
            File.WriteAllText(fullPath, string.Join("\n", new[] { "solid " + PathSafe.FileName(fullPath) }.Concat(lines)) + "\n");
            return fullPath;
        }

        /// <summary>A ';'-separated list: header Item;Folder;Path;Customer;Project, then the rows.</summary>
        public string List(params string[] rows)
        {
            string path = Root + "\\list.csv";
            // The default settings use columns A, B and C. Header names matter only where a test
            // names a column by its header.
            File.WriteAllText(path, string.Join("\n", new[] { "Item;Folder;Path;Customer;Project" }.Concat(rows)) + "\n");
            return path;
        }

        public MigrationSettings Settings(bool withKey = false)
        {
            var s = new MigrationSettings
            {
                SourceVaultRoot = Source, SourceVaultName = SourceName,
                TargetVaultRoot = Target, TargetVaultName = TargetName,
                ItemColumn = "A", FolderNameColumn = "B", TargetPathColumn = "C",
                PartLibraryPath = "Library", CheckInCommentTemplate = "Moved {File} from {SourceVault}",
            };
            if (withKey) s.DmLicenseKey = DmKey;
            return s;
        }

        public RunReport Run(MigrationSettings s, string list, bool preview, int trialRowLimit = 0)
        {
            // The key is registered on every run. Whether the run uses it depends only on the
            // settings' DmLicenseKey.
            SolidWorks.Interop.swdocumentmgr.SwDMClassFactory.AcceptKeyForTest(DmKey);
            return MigrationRun.Execute(new RunRequest { Settings = s, ListPath = list ?? "", PreviewOnly = preview, TrialRowLimit = trialRowLimit }, this);
        }

        /// <summary>Every file under the folder with its content, to see that nothing changed.</summary>
        public static string Snapshot(string dir) => string.Join("\n", Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
            .OrderBy(f => f, StringComparer.Ordinal).Select(f => f + "=" + File.ReadAllText(f)));

        /// <summary>
        /// Single throws when no node or more than one node has the name, which is compared
        /// regardless of case.
        /// </summary>
        public static PlanNode Node(RunReport r, string fileName) => r.Plan.Nodes.Single(n => n.FileName.Equals(fileName, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// A failed delete leaves the temp folder behind but does not fail the test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(Root, true); } catch { } }

        public override string ToString() => Log.ToString();

        // IRunContext: keeps the log for failure messages.
        public void Check() { }
        /// <summary>
        /// Progress and Step are ignored; only messages are logged.
        /// </summary>
        public void Progress(string message, int done, int total) { }
        public void Info(string message) { Log.AppendLine("INFO  " + message); }
        public void Warn(string message) { Log.AppendLine("WARN  " + message); }
        public void Error(string message) { Log.AppendLine("ERROR " + message); }
        public void Debug(string message) { Log.AppendLine("DEBUG " + message); }
        public void Item(ResultStatus status, string item, string message) { Log.AppendLine("ITEM  [" + status + "] " + item + " " + message); }
        public void Step(string name) { }
    }
}
