/*
 * Turns a list of migration entries into a plan of per-file nodes keyed by source file ID. Each
 * valid entry is located in the source vault and becomes a root. Descend and ProcessChild then
 * walk its references depth-first and give each child a target folder and an action. Drawings and
 * derivative files are attached to the models being copied, and target checks reuse, skip or
 * rename files that already exist or collide. Build runs these stages in a fixed order, because
 * each stage reads the actions and target paths the earlier ones set on the shared _plan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sofa.Core.Localization;
using Sofa.Core.UI;

namespace VaultMigrate.Engine
{
    /// <summary>
    /// Builds the migration plan:
    ///   excel entries -> locate source roots -> walk references -> resolve target folders ->
    ///   existing-link checks -> drawings/derivatives -> conflicts -> execution order -> row limit.
    /// </summary>
    public sealed class MigrationPlanner
    {
        /// <summary>
        /// These fields are fixed for the planner's lifetime. Only _plan is replaced, once per
        /// Build call.
        /// </summary>
        private readonly MigrationSettings _s;
        private readonly ISourceVault      _src;
        private readonly ITargetVault      _tgt;
        private readonly IRunContext       _ctx;
        /// <summary>
        /// The resolver is built from the same settings. It sets folder-entry targets, decides
        /// toolbox membership and checks path length.
        /// </summary>
        private readonly TargetPathResolver _resolver;
        /// <summary>
        /// Build creates this plan. GetOrCreateNode, RecordUnresolved and the check stages all
        /// write into it, so none of them can run before Build has started.
        /// </summary>
        private MigrationPlan              _plan;

        // Excel entries indexed by normalized item key.
        private readonly Dictionary<string, MigrationEntry> _listIndex =
            new Dictionary<string, MigrationEntry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Holds the source file IDs whose children have already been walked. Descend adds an ID
        /// before doing anything else, so a model referenced by several parents or roots is
        /// expanded only once, and a reference cycle ends at the second visit.
        /// </summary>
        private readonly HashSet<int> _descended = new HashSet<int>();

        public MigrationPlanner(MigrationSettings s, ISourceVault src, ITargetVault tgt, IRunContext ctx = null)
        {
            _s = s; _src = src; _tgt = tgt;
            // A null context is replaced by a shared instance, so the rest of the class calls
            // Check, Progress and the log methods without null tests.
            _ctx = ctx ?? NullRunContext.Instance;
            _resolver = new TargetPathResolver(s);
        }

        // ======================================================================
        //  Entries from source folder
        // ======================================================================
        public List<MigrationEntry> EntriesFromFolder(List<string> listProblems)
        {
            var list = new List<MigrationEntry>();
            // A relative source folder is taken as relative to the source vault root.
            var folder = _s.SourceFolder;
            if (!PathSafe.IsRooted(folder))
                folder = PathSafe.Combine(_s.SourceVaultRoot, folder);

            string err;
            // Only .sldasm files are listed. A listing error is added to the list problems, but
            // any files that did come back are still turned into entries.
            var files = _src.ListFiles(folder, _s.SourceFolderRecursive, new[] { ".sldasm" }, out err);
            if (!string.IsNullOrEmpty(err)) listProblems.Add(err);

            // Files are numbered after a case-insensitive sort by full path, so the same folder
            // content gives the same Row numbers on every run. The first file is row 1.
            int row = 0;
            foreach (var f in files.OrderBy(x => x.FullPath, StringComparer.OrdinalIgnoreCase))
            {
                // Entries built here are already marked Found and carry the source IDs, so Build
                // uses them directly instead of searching by item number. Item number and folder
                // name both come from the file name without its extension, e.g. "A-100.SLDASM"
                // gives "A-100".
                var e = new MigrationEntry
                {
                    Row              = ++row,
                    ItemNo           = PathSafe.FileNameWithoutExtension(f.Name),
                    FolderName       = PathSafe.FileNameWithoutExtension(f.Name),
                    RawTargetPath    = "",
                    Found            = true,
                    SourceFileId     = f.FileId,
                    SourceFolderId   = f.ParentFolderId,
                    SourceFullPath   = f.FullPath,
                    SourceVersion    = f.Version,
                    SourceSize       = f.Size,
                };
                e.ItemKey = MigrationEntry.NormalizeItemKey(e.ItemNo);
                // An invalid file name is recorded as a problem on the entry, but the entry is
                // still added to the list.
                if (!PathSafe.IsValidFileName(f.Name))
                    e.Problems.Add(L.F("VM.Prob.InvalidName", PathSafe.DescribeInvalidChars(f.Name)));

                // The file's directory relative to the listed folder drives its target. A file
                // directly in that folder, or a null from ToRelative, gives an empty relative
                // path.
                var rel = PathSafe.ToRelative(folder, PathSafe.DirectoryName(f.FullPath)) ?? "";
                _resolver.ResolveFolderEntry(e, rel);
                list.Add(e);
            }

            // Duplicate marking runs once, over the finished list.
            ListReader.MarkDuplicates(list);
            // An empty folder still returns an empty list, plus a problem that names the folder
            // searched.
            if (list.Count == 0)
                listProblems.Add(L.F("VM.Prob.NoAssembliesInFolder", folder));
            return list;
        }

        // ======================================================================
        //  Build
        // ======================================================================
        public MigrationPlan Build(List<MigrationEntry> entries, IEnumerable<string> listProblems)
        {
            // The plan holds every entry, invalid ones included, together with any problems from
            // reading the list.
            _plan = new MigrationPlan();
            _plan.Entries.AddRange(entries);
            if (listProblems != null) _plan.ListProblems.AddRange(listProblems);

            // Only valid entries with a non-empty key are indexed, and a later entry with the same
            // key replaces an earlier one. ProcessChild uses this index to recognize a referenced
            // component that is itself listed.
            foreach (var e in entries.Where(x => x.IsValid && !string.IsNullOrEmpty(x.ItemKey)))
                _listIndex[e.ItemKey] = e;

            // ---- 1. locate each excel entry in the source vault ------------------
            var roots = new List<(MigrationEntry entry, PlanNode node)>();
            int done = 0;
            foreach (var entry in entries)
            {
                _ctx.Check();
                // Progress reports the running count against the total, e.g. 3 of 10 entries.
                _ctx.Progress(L.F("VM.Run.Locating", entry.ItemNo), ++done, entries.Count);

                // Invalid entries are never searched for. They are marked Skipped, their note is
                // set to the problem text, and they are reported.
                if (!entry.IsValid)
                {
                    entry.Status = EntryStatus.Skipped;
                    entry.StatusNote = entry.ProblemsText;
                    _ctx.Warn(string.Format(
                        "Satır {0} atlandı — \"{1}\": {2}",
                        entry.Row, entry.ItemNo, entry.ProblemsText));
                    _ctx.Item(ResultStatus.Skipped, Label(entry), entry.ProblemsText);
                    continue;
                }

                LocatedFile src;
                // An entry that arrives already located, as EntriesFromFolder produces, is rebuilt
                // into a LocatedFile from its stored fields and the vault search is skipped. A
                // SourceFileId of 0 forces a search even when Found is set.
                if (entry.Found && entry.SourceFileId != 0)
                {
                    src = new LocatedFile
                    {
                        FileId = entry.SourceFileId, ParentFolderId = entry.SourceFolderId,
                        FullPath = entry.SourceFullPath, Name = PathSafe.FileName(entry.SourceFullPath),
                        Version = entry.SourceVersion, Size = entry.SourceSize
                    };
                }
                else
                {
                    // The entry is searched by item number against the configured extensions. A
                    // search error, no match, or several matches each fail the entry with its own
                    // note. Only a single match goes on.
                    var loc = _src.Locate(entry.ItemNo, _s.SearchExtensions);
                    if (!string.IsNullOrEmpty(loc.Error))
                    {
                        entry.Status = EntryStatus.Failed;
                        entry.StatusNote = loc.Error;
                        _ctx.Error(string.Format(
                            "Satır {0} — \"{1}\" aranırken hata: {2}",
                            entry.Row, entry.ItemNo, loc.Error));
                        _ctx.Item(ResultStatus.Failed, Label(entry), loc.Error);
                        continue;
                    }
                    if (loc.Matches.Count == 0)
                    {
                        entry.Status = EntryStatus.Failed;
                        entry.StatusNote = L.F("VM.Prob.NotFound", Candidates(entry.ItemNo), _s.SourceVaultName, _s.SourceVaultRoot);
                        _ctx.Warn(string.Format(
                            "Satır {0} — BULUNAMADI: \"{1}\" (denenen: {2} | kasa: {3} @ {4})",
                            entry.Row, entry.ItemNo, Candidates(entry.ItemNo), _s.SourceVaultName, _s.SourceVaultRoot));
                        _ctx.Item(ResultStatus.Failed, Label(entry), entry.StatusNote);
                        continue;
                    }
                    if (loc.Ambiguous)
                    {
                        entry.Status = EntryStatus.Failed;
                        entry.StatusNote = L.F("VM.Prob.Ambiguous", loc.Matches.Count, loc.MatchesText);
                        _ctx.Warn(string.Format(
                            "Satır {0} — BELİRSİZ: \"{1}\" için {2} dosya → {3}",
                            entry.Row, entry.ItemNo, loc.Matches.Count, loc.MatchesText));
                        _ctx.Item(ResultStatus.Failed, Label(entry), entry.StatusNote);
                        continue;
                    }
                    src = loc.Single;
                }

                // The located name is checked as well, so a found file whose name cannot be
                // created fails here instead of becoming a root.
                if (!PathSafe.IsValidFileName(src.Name))
                {
                    entry.Status = EntryStatus.Failed;
                    entry.StatusNote = L.F("VM.Prob.InvalidName", PathSafe.DescribeInvalidChars(src.Name));
                    _ctx.Item(ResultStatus.Failed, Label(entry), entry.StatusNote);
                    continue;
                }

                _ctx.Info(string.Format(
                    "Satır {0} — \"{1}\" bulundu: {2} (v{3}) → {4}",
                    entry.Row, entry.ItemNo, src.FullPath, src.Version, entry.TargetFolderFullPath));
                // The located source fields are written back onto the entry, so later stages and
                // the summaries read them from one place.
                entry.Found          = true;
                entry.SourceFileId   = src.FileId;
                entry.SourceFolderId = src.ParentFolderId;
                entry.SourceFullPath = src.FullPath;

                // If a node for this file already exists it is returned. Two entries that point at
                // the same file therefore share one node, and the later entry's OwningEntry and
                // target folder overwrite the earlier ones.
                var node = GetOrCreateNode(src.FileId, src.ParentFolderId, src.Name, src.FullPath);
                // Only ".sldprt" gives Part. Any other located extension is treated as an
                // assembly.
                node.Kind                  = PathSafe.ExtensionLower(src.Name) == ".sldprt" ? NodeKind.Part : NodeKind.Assembly;
                node.OwningEntry           = entry;
                node.TargetFolderFullPath  = entry.TargetFolderFullPath;
                node.TargetFileName        = src.Name;
                node.SizeBytes             = src.Size;
                node.SourceVersion         = src.Version.ToString();
                // Tagging the node with the entry's item number is how SummarizeEntries and
                // ApplyRowLimit later tell which nodes belong to which entry.
                node.OriginEntryItems.Add(entry.ItemNo);
                roots.Add((entry, node));
            }

            // ---- 2. walk references ------------------------------------------------
            done = 0;
            // Walking starts only after every root exists. A listed root reached inside another
            // root's tree is therefore found as an existing node, and if it gets expanded there,
            // its own turn returns at once through _descended.
            foreach (var (entry, node) in roots)
            {
                _ctx.Check();
                _ctx.Progress(L.F("VM.Run.Walking", entry.ItemNo), ++done, roots.Count);
                try
                {
                    // Roots start at depth 0. Any failure that escapes Descend marks the entry
                    // Failed and the root node Error, and lets the next root continue.
                    // Cancellation is rethrown so it ends the whole Build.
                    Descend(node, entry.ItemNo, depth: 0);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    entry.Status = EntryStatus.Failed;
                    entry.StatusNote = L.F("VM.Prob.TreeFailed", ex.Message);
                    node.Action = NodeAction.Error;
                    node.ErrorText = ex.GetType().Name + ": " + ex.Message;
                    _ctx.Error(string.Format(
                        "AĞAÇ GEZİLEMEDİ — \"{0}\" ({1}): {2}",
                        entry.ItemNo, node.SourceFullPath, ex));
                }
            }

            // ---- 3. drawings and derivative exports follow their owning model ------
            CollectDrawingsAndDerivatives();

            // ---- 4. existing-target checks, conflicts ---------------------------------
            ApplyTargetChecks();

            // ---- 5. execution order (children first), entry summaries ----------------
            BuildExecutionOrder(_plan);
            // Runs after the execution order is built and sets each found entry's counts and
            // status. The per-entry result lines below read those final values.
            SummarizeEntries();

            // ---- 6. a per-entry status line, once the per-node result lists are final
            foreach (var entry in entries.Where(x => x.Found))
                _ctx.Item(entry.Status == EntryStatus.Ready ? ResultStatus.Ok : ResultStatus.Warn,
                          Label(entry),
                          L.F("VM.Run.EntrySummary", entry.NodeCount, entry.CopiedCount, entry.SkippedCount, entry.ErrorCount, entry.UnresolvedRefCount));

            // The closing line counts every node in the plan, the nodes still set to copy, the
            // unresolved references and the name conflicts.
            _ctx.Info($"Plan hazır: {_plan.NodesByFileId.Count} dosya, {_plan.NodesByFileId.Values.Count(n => n.WillCopy)} kopyalanacak, " +
                      $"{_plan.UnresolvedRefs.Count} çözümsüz referans, {_plan.Conflicts.Count} isim çakışması.");
            return _plan;
        }

        /// <summary>Names a "missing" log line names: an extension-qualified
        /// item number is searched exactly; a bare one is searched with every
        /// configured extension.</summary>
        private string Candidates(string item) =>
            PathSafe.Extension(item).Length > 0 ? item
                : string.Join(", ", _s.SearchExtensions.Select(x => item + x.ToUpperInvariant()));

        /// <summary>
        /// E.g. row 7 with item A-100 gives "#7 A-100".
        /// </summary>
        private static string Label(MigrationEntry e) => "#" + e.Row + " " + e.ItemNo;

        // ======================================================================
        //  Depth-first reference walk
        // ======================================================================
        private void Descend(PlanNode parent, string originItem, int depth)
        {
            // Because the ID is recorded first, a model shared by several assemblies is expanded
            // under the first parent that reaches it. Later parents only link to the existing node
            // in ProcessChild.
            if (!_descended.Add(parent.SourceFileId)) return;               // visit each model once
            // Depth above 64 stops this branch with a warning. The ID is already in _descended, so
            // this model is not expanded from any other parent either.
            if (depth > 64) { _ctx.Warn("Referans ağacı çok derin, durduruldu: " + parent.FileName); return; }
            _ctx.Check();

            var children = _src.GetChildren(parent.SourceFileId, parent.SourceFolderId, out var childErr);
            // A listing error is kept on the parent and, for a node still set to copy, also
            // becomes its Reason. The parent keeps its Copy action, and any children that did come
            // back are still processed.
            if (childErr != null) { parent.ErrorText = childErr; if (parent.Action == NodeAction.Copy) parent.Reason = childErr; }

            // The indent is two spaces per level, capped at 16 spaces from depth 8 onward.
            _ctx.Debug($"[{new string(' ', Math.Min(depth, 8) * 2)}{parent.FileName}] {children.Count} bileşen (kaynak: {parent.SourceFullPath})");

            foreach (var child in children)
            {
                try
                {
                    // Each child is handled inside its own try, so one failing component does not
                    // stop its siblings.
                    ProcessChild(parent, child, originItem, depth);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    // Name the exact parent and component that failed, including
                    // orphaned / unnamed references — otherwise the run silently
                    // drops them.
                    var cname = string.IsNullOrWhiteSpace(child?.Name) ? "(adsız)" : child.Name;
                    _ctx.Error(string.Format(
                        "BİLEŞEN İŞLENEMEDİ — üst: {0} ({1}) | bileşen: \"{2}\" | yol: {3} | ID: {4} | {5}: {6}",
                        parent.FileName, parent.SourceFullPath, cname, child?.FullPath, child?.FileId, ex.GetType().Name, ex.Message));
                    // A failed child with a real file ID still gets an Error node, tagged with its
                    // parent's name and the entry, so it shows up in the plan. A child with ID 0
                    // is only logged.
                    if (child != null && child.FileId != 0)
                    {
                        var n = GetOrCreateNode(child.FileId, child.FolderId, cname, child.FullPath);
                        n.Action = NodeAction.Error;
                        n.Reason = L.F("VM.Reason.ChildFailed", ex.Message);
                        n.ErrorText = ex.GetType().Name + ": " + ex.Message;
                        n.ParentNames.Add(parent.FileName);
                        n.OriginEntryItems.Add(originItem);
                    }
                }
            }
        }

        private void Link(PlanNode parent, PlanNode child, string originItem, int depth)
        {
            // Depth keeps the shallowest level at which the node was reached, and 0 means not set
            // yet. E.g. first reached with depth 2 it gets 3; reached again under a root at depth
            // 0 it becomes min(3, 1) = 1.
            child.Depth = child.Depth == 0 ? depth + 1 : Math.Min(child.Depth, depth + 1);
            child.ParentNames.Add(parent.FileName);
            child.OriginEntryItems.Add(originItem);
            // ChildFileIds drives BuildExecutionOrder. A child reached twice under the same parent
            // is therefore recorded only once.
            if (!parent.ChildFileIds.Contains(child.SourceFileId))
                parent.ChildFileIds.Add(child.SourceFileId);
        }

        private void ProcessChild(PlanNode parent, ChildRef c, string originItem, int depth)
        {
            // With toolbox mode Skip, a missing component under the toolbox is not treated as
            // missing here. If it has an ID and a name, it passes on to the toolbox branch and
            // becomes a SkipToolbox node without an unresolved-reference row.
            var underToolboxSkip = _s.ToolboxMode == ToolboxMode.Skip && _resolver.IsUnderToolbox(c.FullPath);

            // Skip components the reference report could not resolve — they
            // would become orphaned rows with an empty file name, still
            // indexed by FileId 0 and somewhere on the execution order.
            if (c.FileId == 0 || string.IsNullOrWhiteSpace(c.Name) || (c.Missing && !underToolboxSkip))
            {
                _ctx.Warn(string.Format(
                    "Atlanan bileşen (bulunamadı/kimliksiz/adsız) — üst: {0} | ad: \"{1}\" | yol: {2} | ID: {3}",
                    parent.FileName, c.Name, c.FullPath, c.FileId));
                // Only named components outside a skipped toolbox become unresolved references.
                // Unnamed ones are logged and dropped.
                if (!string.IsNullOrWhiteSpace(c.Name) && !underToolboxSkip)
                    RecordUnresolved(parent, c, L.T("VM.Reason.RefMissing"), originItem);
                return;
            }
            // A name Windows cannot create must not reach the planner as a
            // file name. Record a row that can only fail, so nothing is
            // dropped silently.
            if (!PathSafe.IsValidFileName(c.Name))
            {
                // The node is linked to its parent even though it can only fail, so it is counted
                // in the entry's errors.
                var n = GetOrCreateNode(c.FileId, c.FolderId, c.Name, c.FullPath);
                n.Action = NodeAction.Error;
                n.Reason = L.F("VM.Prob.InvalidName", PathSafe.DescribeInvalidChars(c.Name));
                n.ErrorText = n.Reason;
                Link(parent, n, originItem, depth);
                _ctx.Warn("GEÇERSİZ AD — \"" + c.Name + "\" (" + PathSafe.DescribeInvalidChars(c.Name) +
                          ") | üst: " + parent.FileName + " | yol: " + c.FullPath);
                return;
            }
            // Internal components get a node with a skip action and are linked, but never
            // descended.
            if (c.IsInternalComponent)
            {
                var n = GetOrCreateNode(c.FileId, c.FolderId, c.Name, c.FullPath);
                n.Kind = NodeKind.Virtual;
                n.Action = NodeAction.SkipVirtual;
                n.Reason = L.T("VM.Reason.Virtual");
                Link(parent, n, originItem, depth);
                return;
            }
            // Toolbox components are never descended. In CopyAsPart mode a component gets the Part
            // Library as target, but only when no earlier path has set a target. In every other
            // mode its action is overwritten with SkipToolbox.
            if (_resolver.IsUnderToolbox(c.FullPath))
            {
                var n = GetOrCreateNode(c.FileId, c.FolderId, c.Name, c.FullPath);
                n.Kind = NodeKind.Toolbox;
                if (_s.ToolboxMode != ToolboxMode.CopyAsPart)
                {
                    n.Action = NodeAction.SkipToolbox;
                    n.Reason = L.T("VM.Reason.Toolbox");
                }
                else if (string.IsNullOrEmpty(n.TargetFolderFullPath))
                {
                    n.TargetFolderFullPath = _s.PartLibraryFullPath;
                    n.TargetFileName = c.Name;
                    n.Reason = L.T("VM.Reason.ToolboxCopied");
                }
                Link(parent, n, originItem, depth);
                return;
            }

            // Listed in Excel -> it is a root of its own.
            var key = MigrationEntry.NormalizeItemKey(c.Name);
            // Matching is by normalized name key, so an item listed on its own is recognized when
            // it turns up as a component inside another entry's tree.
            if (_listIndex.TryGetValue(key, out var listed) && listed.IsValid)
            {
                // The same file name can resolve to a *different* file (for
                // example another project's item number) — that is not the
                // same file; do not alias it onto the listed entry.
                var sameFile = !listed.Found || (listed.SourceFileId == c.FileId &&
                               PathSafe.ExtensionLower(listed.SourceFullPath) == c.Extension);
                // If the listed entry has not been located, this component is accepted as its
                // file. If it has been located, both the file ID and the extension must match. A
                // same-named component with another file ID, or with a different extension, falls
                // through and is handled as unlisted.
                if (sameFile)
                {
                    var n = GetOrCreateNode(c.FileId, c.FolderId, c.Name, c.FullPath);
                    // The entry's target is copied only while no entry owns the node, so a root
                    // located in stage 1 keeps its own settings.
                    if (n.OwningEntry == null)
                    {
                        n.Kind = c.IsPart ? NodeKind.Part : NodeKind.Assembly;
                        n.OwningEntry = listed;
                        n.TargetFolderFullPath = listed.TargetFolderFullPath;
                        n.TargetFileName = c.Name;
                    }
                    Link(parent, n, originItem, depth);
                    // An entry whose own search failed is marked Found here from the tree.
                    // SummarizeEntries then gives it Ready or Partial instead of Failed. Only this
                    // node is tagged with that entry's item; its descendants carry the walking
                    // root's item.
                    if (!listed.Found)
                    {
                        listed.Found = true;
                        listed.SourceFileId = c.FileId;
                        listed.SourceFolderId = c.FolderId;
                        listed.SourceFullPath = c.FullPath;
                        listed.StatusNote = L.T("VM.Reason.ResolvedFromTree");
                        n.OriginEntryItems.Add(listed.ItemNo);
                    }
                    // The walk continues under the root that reached it, so the subtree's nodes
                    // are counted against originItem.
                    Descend(n, originItem, depth + 1);
                    return;
                }
            }

            // Not listed. Parts land in the Part Library or next to their
            // parent, depending on the parts layout.
            if (c.IsAssembly)
            {
                // Unlisted assemblies follow the unlisted-assembly setting rather than the parts
                // layout.
                DescendUnlistedAssembly(parent, c, originItem, depth);
                return;
            }
            var pn = GetOrCreateNode(c.FileId, c.FolderId, c.Name, c.FullPath);
            // A target is set only for an untouched node: no owner, no target, action still Copy.
            // With layout ByProject it goes to the Part Library; otherwise it goes to the parent's
            // target folder. Any non-assembly reaches this branch, not only parts.
            if (pn.OwningEntry == null && string.IsNullOrEmpty(pn.TargetFolderFullPath) && pn.Action == NodeAction.Copy)
            {
                pn.Kind = NodeKind.Part;
                pn.TargetFolderFullPath = _s.PartsLayout == PartsLayout.ByProject ? _s.PartLibraryFullPath : parent.TargetFolderFullPath;
                pn.TargetFileName = c.Name;
            }
            Link(parent, pn, originItem, depth);
            // Parts are walked too, so any references the source reports under a part also enter
            // the plan.
            Descend(pn, originItem, depth + 1);
        }

        private void DescendUnlistedAssembly(PlanNode parent, ChildRef c, string originItem, int depth)
        {
            var n = GetOrCreateNode(c.FileId, c.FolderId, c.Name, c.FullPath);
            n.Kind = NodeKind.Assembly;
            // In Skip mode the assembly is linked but not descended, and it is also recorded as an
            // unresolved reference. Its entry is therefore summarized as Partial.
            if (_s.UnlistedAssemblies == UnlistedAssemblyMode.Skip)
            {
                n.Action = NodeAction.SkipNotListed;
                n.Reason = L.T("VM.Reason.NotListed");
                Link(parent, n, originItem, depth);
                _ctx.Warn("LİSTEDE YOK — alt montaj \"" + c.Name + "\" atlandı (alt ağacına inilmedi). Üst: " + parent.FileName + " | kaynak: " + c.FullPath);
                RecordUnresolved(parent, c, L.T("VM.Reason.NotListedShort"), originItem);
                return;
            }
            // As with parts, only an untouched node gets a target. ToLibrary puts it in the Part
            // Library; any other non-skip mode puts it in the parent's folder, and the reason
            // names which one was chosen.
            if (n.OwningEntry == null && string.IsNullOrEmpty(n.TargetFolderFullPath) && n.Action == NodeAction.Copy)
            {
                n.TargetFolderFullPath = _s.UnlistedAssemblies == UnlistedAssemblyMode.ToLibrary
                    ? _s.PartLibraryFullPath : parent.TargetFolderFullPath;
                n.TargetFileName = c.Name;
                n.Reason = L.T(_s.UnlistedAssemblies == UnlistedAssemblyMode.ToLibrary ? "VM.Reason.UnlistedToLibrary" : "VM.Reason.UnlistedToParent");
            }
            Link(parent, n, originItem, depth);
            Descend(n, originItem, depth + 1);
        }

        private void RecordUnresolved(PlanNode parent, ChildRef c, string reason, string originItem)
        {
            // Rows are merged by parent file name and missing name, compared case-insensitively.
            // E.g. two entries that both hit the same missing file under the same parent give one
            // row with Occurrences 2 and both item numbers. The first Reason is kept.
            var u = _plan.UnresolvedRefs.FirstOrDefault(x =>
                x.ParentFileName.Equals(parent.FileName, StringComparison.OrdinalIgnoreCase) &&
                x.MissingFileName.Equals(c.Name, StringComparison.OrdinalIgnoreCase));
            if (u == null)
            {
                u = new UnresolvedReference
                {
                    ParentFileName = parent.FileName, ParentSourcePath = parent.SourceFullPath,
                    MissingFileName = c.Name, MissingSourcePath = c.FullPath, Reason = reason
                };
                _plan.UnresolvedRefs.Add(u);
            }
            u.Occurrences++;
            u.OriginEntryItems.Add(originItem);
        }

        // ======================================================================
        //  Drawings (.slddrw) — they follow their model
        // ======================================================================
        private void CollectDrawingsAndDerivatives()
        {
            // Only models already set to copy get drawings. The sort by depth, then name, makes
            // the shallowest model the one whose folder becomes the target of a drawing linked to
            // several models.
            var models = _plan.NodesByFileId.Values
                .Where(n => n.WillCopy && n.IsModel)
                .OrderBy(n => n.Depth)
                .ThenBy(n => n.FileName, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Drawings first (owned by the model they document).
            if (_s.CopyDrawings)
            {
                int done = 0;
                foreach (var model in models)
                {
                    _ctx.Check();
                    _ctx.Progress(L.F("VM.Run.Drawings", model.FileName), ++done, models.Count);
                    List<ChildRef> drawings;
                    // If reading the linked drawings of one model fails, that model gets a warning
                    // and the rest continue.
                    try { drawings = _src.GetLinkedDrawings(model.SourceFileId, model.SourceFolderId); }
                    catch (Exception ex) { _ctx.Warn("Bağlı çizimler okunamadı (" + model.FileName + "): " + ex.Message); continue; }
                    foreach (var dr in drawings)
                    {
                        // Drawings with ID 0 or an invalid name are dropped without a log line.
                        if (dr.FileId == 0) continue;
                        if (!PathSafe.IsValidFileName(dr.Name)) continue;
                        var n = GetOrCreateNode(dr.FileId, dr.FolderId, dr.Name, dr.FullPath);
                        if (n.OwningEntry == null && string.IsNullOrEmpty(n.TargetFolderFullPath) && n.Action == NodeAction.Copy)
                        {
                            n.Kind = NodeKind.Drawing;
                            n.TargetFolderFullPath = model.TargetFolderFullPath;
                            n.TargetFileName = dr.Name;
                        }
                        // Depth is overwritten by each model the drawing is linked to, so it ends
                        // with the last model's depth in this order.
                        n.Depth = model.Depth;
                        n.ParentNames.Add(model.FileName);
                        foreach (var o in model.OriginEntryItems) n.OriginEntryItems.Add(o);
                        // The model is added as the drawing's child, so BuildExecutionOrder puts
                        // the model before the drawing that documents it.
                        if (!n.ChildFileIds.Contains(model.SourceFileId)) n.ChildFileIds.Add(model.SourceFileId);
                    }
                }
            }

            // Derivative export files next to the model — found by file name.
            if (_s.DerivativeExtensions.Count == 0) return;
            // ToList takes a snapshot because CollectDerivativesFor adds nodes to the same
            // dictionary while the loop runs. Derivatives found here are not searched for
            // derivatives of their own. Drawings attached above are included as owners.
            foreach (var model in _plan.NodesByFileId.Values.Where(n => n.WillCopy && (n.IsModel || n.Kind == NodeKind.Drawing)).ToList())
            {
                _ctx.Check();
                CollectDerivativesFor(model);
            }
        }

        private void CollectDerivativesFor(PlanNode owner)
        {
            // Owners without a source path or folder ID are skipped, since the search needs that
            // folder.
            if (string.IsNullOrEmpty(owner.SourceFullPath) || owner.SourceFolderId == 0) return;
            // E.g. owner A-100.SLDPRT with a configured extension .pdf looks for A-100.pdf in the
            // owner's source folder.
            var baseName = PathSafe.FileNameWithoutExtension(owner.FileName);
            foreach (var dotExt in _s.DerivativeExtensions)
            {
                var derName = baseName + dotExt;
                ChildRef found;
                // A failed search warns and moves on to the next extension. A null result or ID 0
                // means no such file.
                try { found = _src.FindInFolder(owner.SourceFolderId, derName); }
                catch (Exception ex) { _ctx.Warn("Türev dosya aranamadı: " + derName + " — " + ex.Message); continue; }
                if (found == null || found.FileId == 0) continue;
                // An empty found name falls back to the searched name. An empty found path is
                // rebuilt from the owner's directory plus that name.
                var n = GetOrCreateNode(found.FileId, owner.SourceFolderId, found.Name.Length > 0 ? found.Name : derName,
                    string.IsNullOrEmpty(found.FullPath) ? PathSafe.Combine(PathSafe.DirectoryName(owner.SourceFullPath), derName) : found.FullPath);
                if (n.OwningEntry == null && string.IsNullOrEmpty(n.TargetFolderFullPath) && n.Action == NodeAction.Copy)
                {
                    n.Kind = NodeKind.Derivative;
                    n.TargetFolderFullPath = owner.TargetFolderFullPath;
                    n.TargetFileName = n.FileName;
                }
                n.Depth = owner.Depth;
                n.ParentNames.Add(owner.FileName);
                foreach (var o in owner.OriginEntryItems) n.OriginEntryItems.Add(o);
                // As with drawings, the owner becomes the derivative's child, so it comes before
                // its derivative in execution order.
                if (!n.ChildFileIds.Contains(owner.SourceFileId)) n.ChildFileIds.Add(owner.SourceFileId);
            }
        }

        // ======================================================================
        //  Target existence / conflicts
        // ======================================================================
        private void ApplyTargetChecks()
        {
            // Planned targets of copying nodes (for conflict detection across entries).
            var reserved = new HashSet<string>(
                _plan.NodesByFileId.Values.Where(n => n.WillCopy && n.TargetFullPath.Length > 0).Select(n => n.TargetFullPath),
                StringComparer.OrdinalIgnoreCase);

            // reserved is filled before any check with the planned target paths of every copying
            // node, so RenameFree never picks a path another node is about to use.
            int done = 0, total = _plan.NodesByFileId.Count;
            // Nodes are visited in source file ID order, so renames come out the same way on each
            // run.
            foreach (var n in _plan.NodesByFileId.Values.ToList().OrderBy(x => x.SourceFileId))
            {
                _ctx.Check();
                _ctx.Progress(L.F("VM.Run.TargetChecks", n.FileName), ++done, total);
                // Only nodes still set to copy are checked. Skipped and failed nodes keep their
                // state.
                if (n.Action != NodeAction.Copy) continue;
                // A copying node with no target folder or file name becomes an error. This is how
                // unresolved targets from the walk surface.
                if (string.IsNullOrEmpty(n.TargetFolderFullPath) || string.IsNullOrEmpty(n.TargetFileName))
                {
                    n.Action = NodeAction.Error;
                    n.Reason = n.ErrorText = L.T("VM.Reason.NoTarget");
                    _ctx.Warn("HEDEF YOK — \"" + n.FileName + "\" için hedef klasör belirlenemedi (kaynak: " + n.SourceFullPath + ").");
                    continue;
                }
                // A target path too long for the configured maximum is skipped before any lookup
                // in the target vault.
                if (_resolver.IsTooLong(n.TargetFullPath))
                {
                    n.Action = NodeAction.SkipPathTooLong;
                    n.Reason = L.F("VM.Reason.TooLong", n.TargetFullPath.Length, _s.MaxPathLength);
                    _ctx.Warn($"YOL ÇOK UZUN ({n.TargetFullPath.Length} > {_s.MaxPathLength}) — {n.TargetFullPath}");
                    continue;
                }

                // Does the target already exist?
                if (_tgt.FileExists(n.TargetFolderFullPath, n.TargetFileName))
                {
                    // A file at the exact planned path counts as a single match in the same
                    // folder.
                    HandleExisting(n, n.TargetFullPath, 1, reserved, sameFolder: true);
                }
                else
                {
                    // Same file name somewhere else in the target vault -> it already exists.
                    var where = _tgt.FindExact(n.TargetFileName);
                    // Otherwise a file with the same name anywhere in the target vault counts as
                    // existing. The first match supplies the path, and the match count goes into
                    // the reason.
                    if (where.Matches.Count > 0)
                        HandleExisting(n, where.Matches[0].FullPath, where.Matches.Count, reserved, sameFolder: false);
                }
            }

            // Conflicts are found only after the existence checks, because Reuse can move a node's
            // target folder to the existing file's folder. That changes the paths being grouped.
            DetectConflicts();

            _ctx.Info($"Hedef kontrolleri bitti — kopyalanacak {_plan.CountOf(NodeAction.Copy)}, zaten var {_plan.CountOf(NodeAction.SkipExists)}, " +
                      $"toolbox {_plan.CountOf(NodeAction.SkipToolbox)}, listede yok {_plan.CountOf(NodeAction.SkipNotListed)}, " +
                      $"çakışma {_plan.CountOf(NodeAction.SkipConflict)}, yol uzun {_plan.CountOf(NodeAction.SkipPathTooLong)}, hata {_plan.CountOf(NodeAction.Error)}");
        }

        private void HandleExisting(PlanNode n, string existingFullPath, int matchCount, HashSet<string> reserved, bool sameFolder)
        {
            // Reuse leaves the file uncopied but points the node at the existing file. When the
            // match is elsewhere, TargetFolderFullPath becomes that file's folder. Skip leaves it
            // uncopied without that link. Rename keeps it copying under a new name.
            switch (_s.ExistingTargets)
            {
                case ExistingTargetMode.Reuse:
                    n.Action = NodeAction.SkipExists;
                    if (!sameFolder)
                    {
                        var dir = PathSafe.DirectoryName(existingFullPath);
                        if (!string.IsNullOrEmpty(dir)) n.TargetFolderFullPath = dir;
                        n.Reason = matchCount == 1 ? L.F("VM.Reason.ExistsElsewhere", existingFullPath) : L.F("VM.Reason.ExistsMany", matchCount, existingFullPath);
                    }
                    else n.Reason = L.T("VM.Reason.Exists");
                    break;
                case ExistingTargetMode.Skip:
                    n.Action = NodeAction.SkipExistsNoLink;
                    n.Reason = L.F("VM.Reason.ExistsSkipped", existingFullPath);
                    break;
                case ExistingTargetMode.Rename:
                    // When RenameFree fails, it has already set the node's action and reason, so
                    // only success writes a reason here.
                    if (RenameFree(n, reserved))
                        n.Reason = L.F("VM.Reason.RenamedExisting", existingFullPath, n.TargetFileName);
                    break;
            }
        }

        private bool RenameFree(PlanNode n, HashSet<string> reserved)
        {
            var baseName = PathSafe.FileNameWithoutExtension(n.FileName);
            var ext = PathSafe.Extension(n.FileName);
            // Suffix numbers 2 through 999 are tried, with {N} replaced by the number. E.g. suffix
            // "_{N}" on Bracket.sldprt tries Bracket_2.sldprt first. A candidate is rejected if it
            // is reserved, exists in the target folder, or exists anywhere in the target vault.
            for (int i = 2; i < 1000; i++)
            {
                var cand = baseName + _s.RenameSuffix.Replace("{N}", i.ToString()) + ext;
                var full = PathSafe.Combine(n.TargetFolderFullPath, cand);
                if (reserved.Contains(full)) continue;
                if (_tgt.FileExists(n.TargetFolderFullPath, cand)) continue;
                if (_tgt.FindExact(cand).Matches.Count > 0) continue;
                n.TargetFileName = cand;
                n.Action = NodeAction.Copy;
                // The name is reserved before the length check, so it stays taken even when this
                // node is then skipped for a path that is too long.
                reserved.Add(full);
                if (_resolver.IsTooLong(full))
                {
                    n.Action = NodeAction.SkipPathTooLong;
                    n.Reason = L.F("VM.Reason.TooLong", full.Length, _s.MaxPathLength);
                    return false;
                }
                return true;
            }
            // An error after 998 rejected candidates.
            n.Action = NodeAction.Error;
            n.Reason = n.ErrorText = L.T("VM.Reason.RenameFailed");
            return false;
        }

        private void DetectConflicts()
        {
            // Groups hold copying or reused nodes that share a target path, case-insensitively,
            // and come from more than one source file. A reused node that points at an existing
            // file thereby clashes with any new copy aimed at the same path.
            var groups = _plan.NodesByFileId.Values
                .Where(n => (n.Action == NodeAction.Copy || n.Action == NodeAction.SkipExists) && !string.IsNullOrEmpty(n.TargetFullPath))
                .GroupBy(n => n.TargetFullPath, StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Select(n => n.SourceFileId).Distinct().Count() > 1)
                .ToList();
            if (groups.Count == 0) return;
            // Renames in this step are checked against a set of target paths from nodes that have
            // a ResolvedReferencePath. Each successful rename adds its new path, so two losers do
            // not receive the same name.
            var reserved = new HashSet<string>(_plan.NodesByFileId.Values.Where(n => n.ResolvedReferencePath != null).Select(n => n.TargetFullPath), StringComparer.OrdinalIgnoreCase);

            foreach (var group in groups)
            {
                // One of them keeps the path: prefer the one that already exists, then the first visited.
                var ordered = group.OrderBy(n => n.Action == NodeAction.SkipExists ? 0 : 1).ThenBy(n => n.Depth).ThenBy(n => n.SourceFileId).ToList();
                var keep = ordered[0];
                var path = group.Key;
                foreach (var loser in ordered.Skip(1))
                {
                    string resolution;
                    switch (_s.DuplicateTargets)
                    {
                        case DuplicateTargetMode.KeepFirst:
                            loser.Action = NodeAction.SkipConflict;
                            loser.Reason = L.F("VM.Reason.ConflictKeptFirst", path, keep.SourceFullPath);
                            resolution = L.T("VM.Conflict.KeptFirst");
                            break;
                        case DuplicateTargetMode.Rename:
                            // The loser is set to copy first, so a loser that was a reused file
                            // also becomes a renamed copy when RenameFree succeeds.
                            loser.Action = NodeAction.Copy;
                            if (RenameFree(loser, reserved))
                                loser.Reason = L.F("VM.Reason.ConflictRenamed", path, loser.TargetFileName);
                            resolution = L.F("VM.Conflict.Renamed", loser.TargetFileName);
                            break;
                        // Under SkipAll no node is changed inside this loop. Every node in the
                        // group, the kept one included, is marked below.
                        default:
                            resolution = L.T("VM.Conflict.SkippedAll");
                            break;
                    }
                    _plan.Conflicts.Add(new NameConflict
                    {
                        TargetFullPath = path,
                        FileName = loser.FileName,
                        ExistingSourceFileId = keep.SourceFileId, ExistingSourcePath = keep.SourceFullPath,
                        ConflictingSourceFileId = loser.SourceFileId, ConflictingSourcePath = loser.SourceFullPath,
                        UsedByEntries = string.Join(", ", keep.OriginEntryItems.Concat(loser.OriginEntryItems).Distinct()),
                        Resolution = resolution
                    });
                }
                // The conflict rows above still name the first node as the existing source, even
                // though SkipAll skips it too.
                if (_s.DuplicateTargets == DuplicateTargetMode.SkipAll)
                    foreach (var n in ordered) { n.Action = NodeAction.SkipConflict; n.Reason = L.F("VM.Reason.Conflict", path, ordered.Count); }
                _ctx.Warn($"İSİM ÇAKIŞMASI ({_s.DuplicateTargets}) — {path} yoluna {ordered.Count} farklı kaynak: {string.Join(" | ", ordered.Select(n => n.SourceFullPath))}");
            }
        }

        // ======================================================================
        //  Execution order (post-order = children first) and summaries
        // ======================================================================
        public static void BuildExecutionOrder(MigrationPlan plan)
        {
            // A post-order depth-first walk over ChildFileIds puts children before parents. E.g.
            // root A with child B and grandchild C gives C, B, A, and a model always comes before
            // its drawing. The order is cleared first, so the method can be rerun on a changed
            // plan.
            plan.ExecutionOrder.Clear();
            var visited = new HashSet<int>();
            var inProgress = new HashSet<int>();
            void Visit(int id)
            {
                // inProgress catches cycles: an ID reached again while its own children are still
                // being visited is ignored, which cuts the cycle at that edge. Child IDs with no
                // node in the map are passed over.
                if (visited.Contains(id) || !inProgress.Add(id)) return;
                if (plan.NodesByFileId.TryGetValue(id, out var n))
                {
                    foreach (var c in n.ChildFileIds) Visit(c);
                    visited.Add(id);
                    plan.ExecutionOrder.Add(n);
                }
                inProgress.Remove(id);
            }
            // Every node is visited in dictionary key order, so nodes that no root reaches still
            // enter the order. The key list is copied first.
            foreach (var id in plan.NodesByFileId.Keys.ToList()) Visit(id);
        }

        private void SummarizeEntries()
        {
            foreach (var e in _plan.Entries)
            {
                if (!e.Found) continue;
                // An entry's nodes are those tagged with its item number, including shared nodes
                // that also count toward other entries.
                var nodes = _plan.NodesByFileId.Values.Where(n => n.OriginEntryItems.Contains(e.ItemNo)).ToList();
                e.NodeCount = nodes.Count;
                e.CopiedCount = nodes.Count(n => n.WillCopy);
                // Skipped covers every non-copying, non-error action: virtual, toolbox, existing,
                // conflict, path-too-long and unlisted.
                e.SkippedCount = nodes.Count(n => !n.WillCopy && n.Action != NodeAction.Error);
                e.ErrorCount = nodes.Count(n => n.Action == NodeAction.Error);
                e.UnresolvedRefCount = _plan.UnresolvedRefs.Count(u => u.OriginEntryItems.Contains(e.ItemNo));
                // A Failed status from a walk error is replaced here. Its root node is Error, so
                // the entry becomes Partial and keeps the note it already had.
                e.Status = e.ErrorCount > 0 || e.UnresolvedRefCount > 0 ? EntryStatus.Partial : EntryStatus.Ready;
                // Only an empty note is filled, and unresolved references take precedence over
                // errors.
                if (e.Status == EntryStatus.Partial && string.IsNullOrEmpty(e.StatusNote))
                    e.StatusNote = e.UnresolvedRefCount > 0 ? L.F("VM.Entry.NoteUnresolved", e.UnresolvedRefCount) : L.F("VM.Entry.NoteErrors", e.ErrorCount);
            }
        }

        /// <summary>Skip everything beyond the first N valid excel entries (trial limit).</summary>
        public static int ApplyRowLimit(MigrationPlan plan, int maxRows)
        {
            // A null plan or a limit of zero or less means no limit, and 0 nodes are changed.
            if (plan == null || maxRows <= 0) return 0;
            // The allowed items are the first N found, valid entries by row. E.g. maxRows 2 with
            // found rows 3, 5 and 9 allows rows 3 and 5. Item matching ignores case.
            var allowed = new HashSet<string>(plan.Entries.Where(e => e.Found && e.IsValid).OrderBy(e => e.Row).Take(maxRows).Select(e => e.ItemNo), StringComparer.OrdinalIgnoreCase);
            int limited = 0;
            foreach (var n in plan.NodesByFileId.Values.Where(n => n.WillCopy))
            {
                // A node shared by an allowed and a blocked entry keeps copying. Only nodes whose
                // every origin is blocked are limited. The return value counts the nodes changed.
                var inAllowed = n.OriginEntryItems.Any(allowed.Contains);
                if (!inAllowed)
                {
                    n.Action = NodeAction.SkipTrialLimit;
                    n.Reason = L.F("VM.Reason.TrialLimit", maxRows);
                    limited++;
                }
            }
            return limited;
        }

        private PlanNode GetOrCreateNode(int fileId, int folderId, string name, string fullPath)
        {
            // An existing node only has a blank source path and a zero folder ID filled in. Its
            // name, kind, targets and action are left as they are.
            if (_plan.NodesByFileId.TryGetValue(fileId, out var existing))
            {
                if (string.IsNullOrEmpty(existing.SourceFullPath) && !string.IsNullOrEmpty(fullPath)) existing.SourceFullPath = fullPath;
                if (existing.SourceFolderId == 0 && folderId != 0) existing.SourceFolderId = folderId;
                return existing;
            }
            // A new node's kind comes from its extension. Its target file name defaults to the
            // source name, and it has no target folder until a stage sets one.
            var ext = PathSafe.ExtensionLower(name);
            var n = new PlanNode
            {
                SourceFileId = fileId, SourceFolderId = folderId, FileName = name,
                SourceFullPath = fullPath ?? "", TargetFileName = name,
                Kind = ext == ".sldasm" ? NodeKind.Assembly : ext == ".sldprt" ? NodeKind.Part : ext == ".slddrw" ? NodeKind.Drawing : NodeKind.Unknown
            };
            _plan.NodesByFileId[fileId] = n;
            return n;
        }
    }
}
