using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sofa.Core.Localization;
using SolidWorks.Interop.swdocumentmgr;
using VaultMigrate.Dm;
using VaultMigrate.Engine;
using Xunit;

namespace VaultMigrate.Tests
{
    /// <summary>The rules the jobs rest on: target paths, the planner's branches, execution order, the rewriter.</summary>
    public class RuleTests
    {
        [Fact]
        public void TargetPathResolver_Paths_Template_Toolbox_Length()
        {
            // With MaxPathLength 20, "C:\Vault\123456789\12" (21 characters) is too long and the
            // same path ending in "\1" (20) is not, so the limit is inclusive.
            var s = new MigrationSettings { TargetVaultRoot = @"C:\Vault", MaxPathLength = 20 };
            s.ToolboxPrefixes.Add(@"C:\Toolbox");
            s.Normalize();
            var resolver = new TargetPathResolver(s);
            MigrationEntry Row(string raw, string folder = "F")
            {
                var e = new MigrationEntry { ItemNo = "A1", FolderName = folder, RawTargetPath = raw };
                resolver.Resolve(e);
                return e;
            }

            // A relative raw path goes under the vault root, with the row folder after it.
            Assert.Equal(@"C:\Vault\Sub\Dir\F", Row(@"Sub\Dir").TargetFolderFullPath);
            Assert.Equal(@"C:\Vault\F", Row("").TargetFolderFullPath);
            // An absolute path already under the target root is kept as it is.
            Assert.Equal(@"C:\Vault\Old\F", Row(@"C:\Vault\Old").TargetFolderFullPath);
            // An absolute path outside the root that no prefix map covers gives NoPrefix.
            var unmapped = Row(@"D:\Elsewhere\X");
            Assert.Equal(new[] { L.F("VM.Prob.NoPrefix", @"D:\Elsewhere\X") }, unmapped.Problems);
            // "/" becomes "_" and trailing dots are dropped: "A/B.." gives "A_B".
            Assert.Equal("A_B", Row("", "A/B..").RowFolder);
            var bad = new MigrationEntry { ItemNo = "A?1" };
            resolver.Resolve(bad);
            Assert.Equal(new[] { L.F("VM.Prob.InvalidName", "'?'") }, bad.Problems);

            // The Toolbox prefix test ignores case and stops at a folder boundary, so "Toolbox2"
            // is not under "C:\Toolbox".
            Assert.True(resolver.IsUnderToolbox(@"c:\toolbox\ansi\bolt.sldprt"));
            Assert.False(resolver.IsUnderToolbox(@"C:\Toolbox2\bolt.sldprt"));
            // A "SOLIDWORKS Data\browser" path counts as Toolbox without any configured prefix.
            Assert.True(resolver.IsUnderToolbox(@"X:\SOLIDWORKS Data\browser\nut.sldprt"));
            Assert.True(resolver.IsTooLong(@"C:\Vault\123456789\12"));
            Assert.False(resolver.IsTooLong(@"C:\Vault\123456789\1"));
        }

        [Theory]
        [InlineData("bad<name>.sldprt", false)]
        [InlineData("trailing.", false)]
        [InlineData("tab\tname", false)]
        [InlineData("   ", false)]
        [InlineData("Gövde-1 (rev B).sldprt", true)]
        public void PathSafe_IsValidFileName_WindowsRules(string name, bool valid)
        {
            Assert.Equal(valid, PathSafe.IsValidFileName(name));
        }

        /// <summary>
        /// Project puts a P2 in the target's Existing folder. By default the plan links to that
        /// copy. Skip keeps the planned Beta path without linking, and Rename copies P2 beside it
        /// as P2_2.
        /// </summary>
        [Theory]
        [InlineData(ExistingTargetMode.Skip, NodeAction.SkipExistsNoLink, "Beta\\P2.sldprt")]
        [InlineData(ExistingTargetMode.Rename, NodeAction.Copy, "Beta\\P2_2.sldprt")]
        public void Planner_ExistingTargets(ExistingTargetMode mode, NodeAction action, string target)
        {
            using var sb = new Sandbox();
            var list = RunTests.Project(sb);
            var s = sb.Settings();
            s.ExistingTargets = mode;
            var n = Sandbox.Node(sb.Run(s, list, preview: true), "P2.sldprt");
            Assert.Equal(action, n.Action);
            Assert.Equal(sb.T(target), n.TargetFullPath);
        }

        /// <summary>
        /// Two different parts named P1 both land in Alpha. Every mode records exactly one
        /// conflict.
        /// </summary>
        [Theory]
        [InlineData(DuplicateTargetMode.KeepFirst, NodeAction.Copy, NodeAction.SkipConflict, "P1.sldprt")]
        [InlineData(DuplicateTargetMode.Rename, NodeAction.Copy, NodeAction.Copy, "P1_2.sldprt")]
        [InlineData(DuplicateTargetMode.SkipAll, NodeAction.SkipConflict, NodeAction.SkipConflict, "P1.sldprt")]
        public void Planner_DuplicateTargets(DuplicateTargetMode mode, NodeAction first, NodeAction second, string secondName)
        {
            using var sb = new Sandbox();
            sb.Write(sb.S("Proj\\A100.sldasm"), "ref " + sb.S("Proj\\P1.sldprt"), "ref " + sb.S("Other\\P1.sldprt"));
            sb.Write(sb.S("Proj\\P1.sldprt"));
            sb.Write(sb.S("Other\\P1.sldprt"));
            var s = sb.Settings();
            s.DuplicateTargets = mode;
            var r = sb.Run(s, sb.List("A100;Alpha"), preview: true);
            // Ordering by source file id gives a stable first and second node.
            var nodes = r.Plan.Nodes.Where(n => n.FileName == "P1.sldprt").OrderBy(n => n.SourceFileId).ToList();
            Assert.Equal(new[] { first, second }, nodes.Select(n => n.Action).ToArray());
            Assert.Equal(secondName, nodes[1].TargetFileName);
            Assert.Single(r.Plan.Conflicts);
        }

        /// <summary>
        /// SourceSearchFolder "Proj" limits where listed items are looked up. The B200 in Other is
        /// a plain child of A100 and follows its parent to Alpha.
        /// </summary>
        [Fact]
        public void Planner_SameNameElsewhere_IsNotAliasedOntoTheListedEntry()
        {
            using var sb = new Sandbox();
            sb.Write(sb.S("Proj\\A100.sldasm"), "ref " + sb.S("Other\\B200.sldasm"));
            sb.Write(sb.S("Proj\\B200.sldasm"));
            sb.Write(sb.S("Other\\B200.sldasm"));
            var s = sb.Settings();
            s.SourceSearchFolder = "Proj";
            var r = sb.Run(s, sb.List("A100;Alpha", "B200;Beta"), preview: true);
            var other = r.Plan.Nodes.Single(n => n.SourceFullPath == sb.S("Other\\B200.sldasm"));
            Assert.Null(other.OwningEntry);
            Assert.Equal(sb.T("Alpha"), other.TargetFolderFullPath);
        }

        /// <summary>Unlisted sub-assemblies, the parts layout and the Toolbox mode decide where unlisted files go.</summary>
        [Theory]
        [InlineData("Unlisted=ToParent", "U1.sldasm", NodeAction.Copy, "Alpha")]
        [InlineData("Unlisted=ToLibrary", "U1.sldasm", NodeAction.Copy, "Library")]
        [InlineData("Unlisted=Skip", "U1.sldasm", NodeAction.SkipNotListed, "Alpha")]
        [InlineData("Parts=WithParent", "P4.sldprt", NodeAction.Copy, "Alpha")]
        [InlineData("Parts=ByProject", "P4.sldprt", NodeAction.Copy, "Library")]
        [InlineData("Toolbox=LeaveUntouched", "bolt.sldprt", NodeAction.SkipToolbox, "")]
        [InlineData("Toolbox=CopyAsPart", "bolt.sldprt", NodeAction.Copy, "Library")]
        public void Planner_UnlistedFilesFollowTheLayoutRules(string rule, string file, NodeAction action, string folder)
        {
            using var sb = new Sandbox();
            var list = RunTests.Project(sb);
            // This overwrites the A100 that Project wrote, so A100 now uses only U1 and the bolt.
            sb.Write(sb.S("Proj\\A100.sldasm"), "ref " + sb.S("Proj\\Sub\\U1.sldasm"), "ref " + sb.S("SOLIDWORKS Data\\browser\\bolt.sldprt"));
            sb.Write(sb.S("Proj\\Sub\\U1.sldasm"), "ref " + sb.S("Proj\\Sub\\P4.sldprt"));
            sb.Write(sb.S("Proj\\Sub\\P4.sldprt"));
            var s = sb.Settings();
            // A rule reads "Key=Value", and only that one setting differs from the sandbox
            // defaults.
            var (key, value) = (rule.Split('=')[0], rule.Split('=')[1]);
            if (key == "Unlisted") s.UnlistedAssemblies = (UnlistedAssemblyMode)Enum.Parse(typeof(UnlistedAssemblyMode), value);
            if (key == "Parts") s.PartsLayout = (PartsLayout)Enum.Parse(typeof(PartsLayout), value);
            if (key == "Toolbox") s.ToolboxMode = (ToolboxMode)Enum.Parse(typeof(ToolboxMode), value);

            var r = sb.Run(s, list, preview: true);
            var n = Sandbox.Node(r, file);
            Assert.Equal(action, n.Action);
            // Skipping an unlisted assembly also drops its children from the plan and lists the
            // assembly as unresolved.
            if (action == NodeAction.SkipNotListed)
            {
                Assert.DoesNotContain(r.Plan.Nodes, x => x.FileName == "P4.sldprt");
                Assert.Contains(r.Plan.UnresolvedRefs, u => u.MissingFileName == "U1.sldasm");
            }
            else Assert.Equal(folder == "" ? "" : sb.T(folder), n.TargetFolderFullPath);
        }

        [Fact]
        public void BuildExecutionOrder_PutsChildrenBeforeParents()
        {
            var plan = new MigrationPlan();
            foreach (var id in new[] { 1, 2, 3, 4 }) plan.NodesByFileId[id] = new PlanNode { SourceFileId = id };
            plan.NodesByFileId[1].ChildFileIds.AddRange(new[] { 2, 3 });
            plan.NodesByFileId[2].ChildFileIds.Add(4);
            // With the cycle 1→2→4→1, children come first depth-first and node 1 is not revisited,
            // giving 4, 2, 3, 1.
            plan.NodesByFileId[4].ChildFileIds.Add(1);   // a cycle must not loop
            MigrationPlanner.BuildExecutionOrder(plan);
            Assert.Equal(new[] { 4, 2, 3, 1 }, plan.ExecutionOrder.Select(n => n.SourceFileId));
        }

        [Fact]
        public void ReferenceRewriter_ByPathByName_ToolboxUntouched_UnresolvedListed()
        {
            using var sb = new Sandbox();
            string file = sb.Write(sb.Root + "\\A.sldasm", @"ref C:\Src\a.sldprt", @"ref C:\Other\b.sldprt", @"ref C:\Toolbox\c.sldprt",
                @"ref C:\Src\d.sldprt", @"vref C:\Src\e.sldprt");
            SwDMClassFactory.AcceptKeyForTest(Sandbox.DmKey);
            using var dm = new DmSession(Sandbox.DmKey);

            // Path keys match regardless of case and slash direction. b matches by file name alone
            // and d matches nothing. e is mapped but stays a vref, so only a and b count as
            // rewritten.
            var res = new ReferenceRewriter(dm).Rewrite(file,
                new Dictionary<string, string> { [@"c:/src/A.SLDPRT"] = @"T:\P\a.sldprt", [@"C:\Src\e.sldprt"] = @"T:\P\e.sldprt" },
                new Dictionary<string, string> { ["b.sldprt"] = @"T:\P\b.sldprt" },
                p => p.StartsWith(@"C:\Toolbox"), new List<ExtraValue> { new ExtraValue { Name = "Customer", Value = "ACME" } });

            Assert.True(res.Success, res.Error);
            Assert.Equal(2, res.Rewritten);
            Assert.Equal(new[] { @"C:\Toolbox\c.sldprt" }, res.Untouched);
            Assert.Equal(new[] { @"C:\Src\d.sldprt" }, res.Unresolved);
            var text = File.ReadAllText(file);
            foreach (var line in new[] { @"ref T:\P\a.sldprt", @"ref T:\P\b.sldprt", @"ref C:\Toolbox\c.sldprt", @"vref C:\Src\e.sldprt", "prop Customer=ACME" })
                Assert.Contains(line, text);

            // A file that cannot be saved (here: held open by another stream) is not a success.
            using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                Assert.False(new ReferenceRewriter(dm).Rewrite(file, new Dictionary<string, string>(), new Dictionary<string, string>(), p => false, null).Success);
        }
    }
}
