using System;
using System.IO;
using System.Linq;
using EPDM.Interop.epdm;
using Sofa.Core.Localization;
using VaultMigrate.Engine;
using Xunit;

namespace VaultMigrate.Tests
{
    /// <summary>Preview and Apply through MigrationRun.Execute, against stand-in PDM views and disk folders.</summary>
    public class RunTests
    {
        /// <summary>A100 (listed) uses P1, B200 (listed), a Toolbox bolt, two missing parts and a virtual part; it has a
        /// drawing and a PDF. B200 uses P2, which the target already holds elsewhere.</summary>
        internal static string Project(Sandbox sb)
        {
            // A100 also refers to two missing parts and to a virtual part, which is kept only as a
            // vref.
            sb.Write(sb.S("Proj\\A100.sldasm"), "ref " + sb.S("Proj\\P1.sldprt"), "ref " + sb.S("Proj\\B200.sldasm"),
                "ref " + sb.S("SOLIDWORKS Data\\browser\\bolt.sldprt"), "ref " + sb.S("Proj\\gone.sldprt"), "ref " + sb.S("Proj\\gone2.sldprt"), "vref " + sb.S("Proj\\Inner.sldprt"));
            sb.Write(sb.S("Proj\\A100.slddrw"), "ref " + sb.S("Proj\\A100.sldasm"));
            sb.Write(sb.S("Proj\\A100.pdf"));
            sb.Write(sb.S("Proj\\B200.sldasm"), "ref " + sb.S("Proj\\P2.sldprt"));
            foreach (var p in new[] { "Proj\\P1.sldprt", "Proj\\P2.sldprt", "Proj\\Inner.sldprt", "SOLIDWORKS Data\\browser\\bolt.sldprt" })
                sb.Write(sb.S(p));
            // This P2 is the copy the target already holds. The default plan links B200 to it
            // instead of copying.
            sb.Write(sb.T("Existing\\P2.sldprt"));
            // The empty Path column puts each row's folder directly under the target root.
            // Customer is ACME, and Project is X1 or X2.
            return sb.List("A100;Alpha;;ACME;X1", "B200;Beta;;ACME;X2");
        }

        [Fact]
        public void Preview_VaultList_PlansEveryFileAndWritesNothing()
        {
            using var sb = new Sandbox();
            var list = Project(sb);
            var s = sb.Settings();
            s.ToolboxMode = ToolboxMode.Skip;
            // The target is compared before and after, so preview must write nothing there; the
            // report goes elsewhere.
            string before = Sandbox.Snapshot(sb.Target);

            var r = sb.Run(s, list, preview: true);

            Assert.True(string.IsNullOrEmpty(r.FatalError), r.FatalError + "\n" + sb);
            void Is(string file, NodeAction action, string folder, NodeKind? kind = null)
            {
                var n = Sandbox.Node(r, file);
                Assert.Equal(action, n.Action);
                if (folder != null) Assert.Equal(folder, n.TargetFolderFullPath);
                if (kind != null) Assert.Equal(kind, n.Kind);
            }
            Is("A100.sldasm", NodeAction.Copy, sb.T("Alpha"), NodeKind.Assembly);
            Is("P1.sldprt", NodeAction.Copy, sb.T("Alpha"), NodeKind.Part);
            Is("B200.sldasm", NodeAction.Copy, sb.T("Beta"));
            Is("P2.sldprt", NodeAction.SkipExists, sb.T("Existing"));
            Is("bolt.sldprt", NodeAction.SkipToolbox, null, NodeKind.Toolbox);
            Is("Inner.sldprt", NodeAction.SkipVirtual, null, NodeKind.Virtual);
            // The drawing and the PDF are not referenced by A100, yet they follow it into Alpha.
            Is("A100.slddrw", NodeAction.Copy, sb.T("Alpha"), NodeKind.Drawing);
            Is("A100.pdf", NodeAction.Copy, sb.T("Alpha"), NodeKind.Derivative);
            // Missing references are reported in the order the assembly holds them.
            Assert.Equal(new[] { "gone.sldprt", "gone2.sldprt" }, r.Plan.UnresolvedRefs.Select(u => u.MissingFileName).ToArray());
            Assert.True(r.Plan.Entries.All(e => e.Found));

            string html = File.ReadAllText(Path.Combine(r.ReportDir, "report.html"));
            Assert.Contains("A100.slddrw", html);
            Assert.Contains("gone.sldprt", html);
            Assert.Contains(L.T("VM.Action.SkipToolbox"), html);
            Assert.Equal(before, Sandbox.Snapshot(sb.Target));
        }

        [Fact]
        public void Preview_FolderInput_OneRowPerAssembly_TargetsByLayout()
        {
            using var sb = new Sandbox();
            Project(sb);
            // In folder mode every assembly under the source folder becomes a row, named after its
            // file. Mirror keeps the Sub level under the base folder, and Flat drops it.
            sb.Write(sb.S("Proj\\Sub\\C300.sldasm"));
            var s = sb.Settings();
            s.InputMode = InputMode.Folder;
            s.SourceFolder = "Proj";
            s.FolderModeTargetBase = "Imported";

            var mirror = sb.Run(s, null, preview: true);
            Assert.Equal(new[] { "A100", "B200", "C300" }, mirror.Plan.Entries.Select(e => e.ItemNo));
            Assert.Equal(sb.T("Imported\\Sub\\C300"), mirror.Plan.Entries[2].TargetFolderFullPath);
            Assert.Equal(NodeAction.Copy, Sandbox.Node(mirror, "C300.sldasm").Action);

            s.FolderModeLayout = FolderLayout.Flat;
            var flat = sb.Run(s, null, preview: true);
            Assert.Equal(sb.T("Imported\\C300"), flat.Plan.Entries[2].TargetFolderFullPath);
        }

        [Fact]
        public void Apply_Vault_CopiesRewritesAddsAndChecksIn_ThenSkipsExisting()
        {
            using var sb = new Sandbox();
            var list = Project(sb);
            var s = sb.Settings(withKey: true);
            // The extra columns are named by letter (D) and by header (Project). The card
            // variable's value X1 shows up in the vault state below.
            s.ExtraColumns.Add(new ExtraColumn { Column = "D", Kind = ExtraKind.Property, Name = "Customer" });
            s.ExtraColumns.Add(new ExtraColumn { Column = "Project", Kind = ExtraKind.CardVariable, Name = "ProjectNo" });

            var r = sb.Run(s, list, preview: false);

            Assert.True(string.IsNullOrEmpty(r.FatalError), r.FatalError + "\n" + sb);
            // P2 is linked to the existing copy, the bolt stays untouched, Inner is virtual and
            // the gone parts are missing, so only these five files are copied.
            var copied = new[] { "Alpha\\A100.sldasm", "Alpha\\P1.sldprt", "Beta\\B200.sldasm", "Alpha\\A100.slddrw", "Alpha\\A100.pdf" };
            foreach (var f in copied) Assert.True(File.Exists(sb.T(f)), f + "\n" + sb);
            Assert.Equal(copied.Length, r.DoneCount);
            string asm = File.ReadAllText(sb.T("Alpha\\A100.sldasm"));
            Assert.Contains("ref " + sb.T("Alpha\\P1.sldprt"), asm);
            Assert.Contains("ref " + sb.T("Beta\\B200.sldasm"), asm);
            Assert.Contains("ref " + sb.S("SOLIDWORKS Data\\browser\\bolt.sldprt"), asm);   // Toolbox left untouched
            Assert.Contains("prop Customer=ACME", asm);
            // B200's reference is rewritten to the copy the target already held.
            Assert.Contains("ref " + sb.T("Existing\\P2.sldprt"), File.ReadAllText(sb.T("Beta\\B200.sldasm")));

            var vault = new EdmVault5();
            vault.LoginAuto(sb.TargetName, 0);
            var file = vault.GetFolderFromPath(sb.T("Alpha")).GetFile("A100.sldasm");
            // Checked in: the file is unlocked, at version 1.
            Assert.False(file.IsLocked);
            Assert.Equal(1, file.CurrentVersion);
            string state = Uri.UnescapeDataString(File.ReadAllText(sb.T(".pdmstate")));
            Assert.Contains("Moved A100.sldasm from " + sb.SourceName, state);
            Assert.Contains("X1", state);

            var audit = File.ReadAllLines(Path.Combine(r.ReportDir, "audit.csv"));
            // The audit holds a header line plus one line per copied file.
            Assert.Equal(1 + copied.Length, audit.Length);

            // A second apply finds every file already in the target, so it plans no copies.
            var again = sb.Run(s, list, preview: false);
            Assert.Equal(0, again.PlannedCopyCount);
            Assert.Equal(NodeAction.SkipExists, Sandbox.Node(again, "A100.sldasm").Action);
        }

        [Fact]
        public void Apply_TrialRowLimit_CopiesOnlyTheFirstRowsFiles()
        {
            using var sb = new Sandbox();
            Project(sb);
            sb.Write(sb.S("Proj\\Sub\\C300.sldasm"));
            var list = sb.List("A100;Alpha", "C300;Gamma");

            // With a trial limit of 1 only the first row's files are copied, and the Gamma folder
            // is never created.
            var r = sb.Run(sb.Settings(withKey: true), list, preview: false, trialRowLimit: 1);

            Assert.True(File.Exists(sb.T("Alpha\\A100.sldasm")), sb.ToString());
            Assert.Equal(NodeAction.SkipTrialLimit, Sandbox.Node(r, "C300.sldasm").Action);
            Assert.False(Directory.Exists(sb.T("Gamma")));
            Assert.Contains(L.F("VM.Lic.TrialLimited", 1, 1), r.Warnings);
        }

        [Fact]
        public void Apply_DiskSource_CopiesAndRewritesStoredPaths()
        {
            using var sb = new Sandbox();
            // The stored reference points outside the source root. The part is still found and the
            // reference is rewritten to its copy.
            sb.Write(sb.S("Proj\\A100.sldasm"), "ref C:\\OldServer\\Proj\\P1.sldprt");
            sb.Write(sb.S("Proj\\P1.sldprt"));
            var s = sb.Settings(withKey: true);
            s.SourceKind = SourceKind.Disk;

            var r = sb.Run(s, sb.List("A100;Alpha"), preview: false);

            Assert.True(string.IsNullOrEmpty(r.FatalError), r.FatalError + "\n" + sb);
            Assert.True(File.Exists(sb.T("Alpha\\P1.sldprt")), sb.ToString());
            Assert.Contains("ref " + sb.T("Alpha\\P1.sldprt"), File.ReadAllText(sb.T("Alpha\\A100.sldasm")));
        }

        [Fact]
        public void Apply_RefusedDmKey_StopsWithTheDmTextAndWritesNothing()
        {
            using var sb = new Sandbox();
            var list = Project(sb);
            var s = sb.Settings();
            // A refused key stops the run with the Document Manager's text before anything reaches
            // the target.
            s.DmLicenseKey = "NOT-THE-ACCEPTED-KEY";
            string before = Sandbox.Snapshot(sb.Target);

            var r = sb.Run(s, list, preview: false);

            Assert.Equal(L.T("VM.Dm.KeyRefused"), r.FatalError);
            Assert.Equal(before, Sandbox.Snapshot(sb.Target));
        }
    }
}
