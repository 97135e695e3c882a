/*
 * Carries out a prepared migration plan against the target vault. Nodes marked for copying are
 * handled one by one in the plan's execution order: ensure the target folder, copy the source into
 * a per-file staging folder, fix references and write property columns through the Document
 * Manager session, reject an empty result, then add the file to the vault with card variables and
 * a rendered check-in comment. The reference maps are built once per run and shared by every node.
 * Latest versions are fetched in bulk before the loop. Each node's outcome is stored on the node,
 * written to the audit log and reported to the UI, and per-entry outcomes are recomputed at the
 * end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EPDM.Interop.epdm;
using VaultMigrate.Dm;
using VaultMigrate.Engine;
using Sofa.Core.Localization;
using Sofa.Core.Text;
using Sofa.Core.UI;

namespace VaultMigrate.Pdm
{
    /// <summary>
    /// Hazırlanmış planı UYGULAR: kasadan kopyala → içindeki referansları DM ile düzelt →
    /// hedefe ekle → operatörün yazdığı açıklamayla kasaya yaz.
    /// </summary>
    internal sealed class MigrationExecutor
    {
        private readonly MigrationSettings _s;
        private readonly IEdmVault5 _target;
        private readonly ISourceFetcher _fetcher;
        private readonly DmSession _dm;
        private readonly int _hwnd;
        private readonly IRunContext _ctx;

        // Çalışma kopyaları geçici bir alanda tutulur.
        private readonly string _stagingRoot = Path.Combine(Path.GetTempPath(), "VeltaVio", "VaultMigrate",
            "staging-" + Guid.NewGuid().ToString("N").Substring(0, 8));

        /// <summary>
        /// aliases is optional; when it is null no alias entries are added to the path map.
        /// </summary>
        public MigrationExecutor(MigrationSettings s, IEdmVault5 target, ISourceFetcher fetcher, DmSession dm, int hwnd, IRunContext ctx,
            IDictionary<string, string> aliases = null)
        {
            _s = s; _target = target; _fetcher = fetcher; _dm = dm; _hwnd = hwnd; _ctx = ctx; _resolver = new TargetPathResolver(s); _aliases = aliases;
        }

        public void Execute(MigrationPlan plan, RunReport report)
        {
            var folders = new VaultFolderService(_target, _s.TargetVaultRoot, _ctx);
            var adder = new VaultAdder(_target, _ctx);
            var rewriter = new ReferenceRewriter(_dm);

            // Path map keys are source paths. In the alias pass below, an alias old\a.sldprt
            // pointing to src\a.sldprt, where src\a.sldprt maps to target T, also gets mapped to
            // T; an alias whose known path is not in the map is dropped.
            var mapByPath = plan.BuildReferenceMap();
            // Kaynağın verdiği eski adlar, hedefi bilinen yolun eşlemesine bağlanır. Zaten eklenmişleri ezmez.
            if (_aliases != null)
                foreach (var kv in _aliases)
                    if (!mapByPath.ContainsKey(kv.Key) && mapByPath.TryGetValue(kv.Value, out var to))
                        mapByPath[kv.Key] = to;
            var mapByName = plan.BuildReferenceMapByFileName();

            // Nodes without WillCopy are left out entirely, and the rest keep their ExecutionOrder
            // sequence.
            var nodes = plan.ExecutionOrder.Where(n => n.WillCopy).ToList();
            _ctx.Info(string.Format("Uygulama başlıyor: {0} dosya kopyalanacak.", nodes.Count));

            // The license is verified before anything is fetched or written.
            rewriter.VerifyLicense();
            _ctx.Info("Document Manager hazır. Desteklenen en yüksek dosya sürümü: " + _dm.LatestVersionText);

            // Gerekli sürümleri kopyadan ÖNCE toplu olarak al.
            _ctx.Progress(L.T("VM.Run.GetLatest"), 0, nodes.Count);
            // Yalnız BU koşuda yazılacak dosyalar alınır.
            var warning = _fetcher.PrepareLatest(nodes);
            // A fetch warning goes into the report and the UI but does not stop the run; a file
            // that really failed to fetch shows up later as a copy error on its own node.
            if (!string.IsNullOrEmpty(warning))
            {
                report.Warnings.Add(L.T("VM.Exec.GetLatestWarn") + " " + warning);
                _ctx.Item(ResultStatus.Warn, L.T("VM.Run.GetLatest"), warning);
            }
            // The per-node catch below rethrows OperationCanceledException, so cancellation ends
            // the whole loop instead of being logged as one file's error.
            _ctx.Check();

            using (var alog = AuditLog.Open(report.ReportDir))
            {
                int done = 0;
                foreach (var node in nodes)
                {
                    _ctx.Check();
                    // done is pre-incremented, so the third of ten files reports progress 3/10.
                    _ctx.Progress(node.FileName + " → " + node.TargetFolderFullPath, ++done, nodes.Count);
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    try
                    {
                        ProcessNode(node, folders, adder, rewriter, mapByPath, mapByName);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        // Any other exception marks only this node as Error, and the loop carries
                        // on with the next node.
                        node.Step = ExecStep.Error;
                        node.ErrorText = ex.GetType().Name + ": " + ex.Message;
                        _ctx.Error("HATA — \"" + node.FileName + "\" işlenemedi\r\n" +
                            "    kaynak: " + node.SourceFullPath + "\r\n" +
                            "    hedef : " + node.TargetFullPath + "\r\n" +
                            $"    üst   : {string.Join(", ", node.ParentNames)}\r\n" +
                            $"    satır : {string.Join(", ", node.OriginEntryItems)}\r\n" + ex);
                    }
                    finally
                    {
                        // This runs for every node whatever its outcome, including the error
                        // returns inside ProcessNode.
                        sw.Stop();
                        node.ElapsedMs = sw.ElapsedMilliseconds;
                        // Her dosya denetim kaydına anında yazılır ve arayüze bildirilir.
                        alog.Write(node);
                        ReportItem(node);
                    }
                }
            }

            FileUtil.TryDeleteDir(_stagingRoot);
            UpdateEntryOutcomes(plan);
            _ctx.Info(string.Format("Uygulama bitti: {0} başarılı, {1} hatalı.",
                nodes.Count(n => n.IsDone), nodes.Count(n => n.Step == ExecStep.Error)));
        }

        /// <summary>
        /// Maps the node's final step to a UI status. AddedToVault means the file was added but not
        /// checked in, so it is shown as a warning. Any other step is Ok unless the note contains
        /// the localized variable-errors text.
        /// </summary>
        private void ReportItem(PlanNode n)
        {
            if (n.Step == ExecStep.Error) _ctx.Item(ResultStatus.Error, n.FileName, n.ErrorText);
            else if (n.Step == ExecStep.Skipped) _ctx.Item(ResultStatus.Skipped, n.FileName, n.Reason);
            else if (n.Step == ExecStep.AddedToVault) _ctx.Item(ResultStatus.Warn, n.FileName, n.Note.Trim());
            else _ctx.Item(n.Note.Contains(L.T("VM.Pdm.VarErrors")) ? ResultStatus.Warn : ResultStatus.Ok, n.FileName, "→ " + n.TargetFolderFullPath +
                (n.RewrittenRefCount > 0 ? "  (" + L.F("VM.Exec.RefsRewritten", n.RewrittenRefCount) + ")" : ""));
        }

        /// <summary>
        /// Failures at each stage set Step to Error and ErrorText and then return instead of
        /// throwing, so Execute's catch only sees unexpected exceptions. On the success path the
        /// step moves from CopiedToStaging through ReferencesRewritten (only when a rewrite ran) to
        /// CheckedIn, AddedToVault or Skipped.
        /// </summary>
        private void ProcessNode(PlanNode node, VaultFolderService folders, VaultAdder adder,
            ReferenceRewriter rewriter, Dictionary<string, string> mapByPath, Dictionary<string, string> mapByName)
        {
            // 1) Hedef klasör
            IEdmFolder5 targetFolder = folders.EnsureFolderPath(node.TargetFolderFullPath, _hwnd);

            // 2) Kaynaktan çalışma kopyası — dosya adı KORUNUR (referans çözümü buna dayanır)
            string stageDir = Path.Combine(_stagingRoot, node.SourceFileId.ToString());
            // The staging folder is keyed by SourceFileId, so two nodes that share a target file
            // name never overwrite each other's copy.
            string stagedPath = PathSafe.Combine(stageDir, node.TargetFileName);
            string copyMethod;
            int sourceVersion;
            // A failed copy returns before the try block, so this node's staging folder is only
            // removed when the whole staging root is deleted.
            if (!_fetcher.CopyToStaging(node, stageDir, node.TargetFileName, out string copyError, out copyMethod, out sourceVersion))
            {
                node.Step = ExecStep.Error;
                node.ErrorText = copyError;
                _ctx.Error("KOPYALANAMADI — \"" + node.FileName + "\"\r\n" +
                    "    kaynak: " + node.SourceFullPath + "\r\n" +
                    "    hedef : " + node.TargetFullPath + "\r\n" + copyError);
                return;
            }
            node.Step = ExecStep.CopiedToStaging;
            node.CopyMethod = copyMethod;
            if (sourceVersion > 0) node.SourceVersion = sourceVersion.ToString();

            try
            {
                // 3) Referans düzeltme; satırdaki özellik sütunları da kopyaya yazılır.
                var properties = node.OwningEntry?.ExtraValues.Where(x => x.Kind == ExtraKind.Property).ToList();
                // A file with no references to fix but at least one property column still goes
                // through the rewriter.
                if (node.NeedsReferenceRewrite || (properties != null && properties.Count > 0))
                {
                    var res = rewriter.Rewrite(stagedPath, mapByPath, mapByName, LeaveUntouched, properties);
                    node.RewrittenRefCount = res.Rewritten;
                    // Untouched and unresolved paths are recorded even when the rewrite then
                    // reports failure.
                    node.UntouchedRefs.AddRange(res.Untouched.Select(x => "TOOLBOX: " + x));
                    node.UntouchedRefs.AddRange(res.Unresolved.Select(x => L.T("VM.Exec.UnresolvedPrefix") + ": " + x));

                    if (!res.Success)
                    {
                        node.Step = ExecStep.Error;
                        node.ErrorText = res.Error;
                        _ctx.Error("REFERANS DÜZELTİLEMEDİ — " + node.FileName + ": " + res.Error);
                        return;
                    }
                    node.Step = ExecStep.ReferencesRewritten;
                    // Her dosyanın düzelttiği/bıraktığı referanslar ve çözemediği yollar günlüğe yazılır.
                    if (res.Rewritten > 0 || res.Unresolved.Count > 0)
                        _ctx.Info($"  referans: {node.FileName} — {res.Rewritten} düzeltildi, {res.Untouched.Count} dokunulmadı (Toolbox), {res.Unresolved.Count} çözümsüz" +
                            (res.Unresolved.Count > 0 ? " → " + string.Join(" | ", res.Unresolved.Take(5)) : ""));
                }

                // This check also runs when no rewrite happened, so an empty staged copy is never
                // added to the vault.
                if (FileUtil.Size(stagedPath) == 0)
                {
                    node.Step = ExecStep.Error;
                    node.ErrorText = L.T("VM.Exec.ZeroAfterRewrite");
                    _ctx.Error("BOZUK DOSYA — " + node.FileName + ": " + node.ErrorText);
                    return;
                }

                // 4) Kasaya ekle: kart değişkenleri, açıklama ve açık kalma seçeneğiyle.
                var cardValues = node.OwningEntry?.ExtraValues
                    ?.Where(x => x.Kind == ExtraKind.CardVariable)
                    .GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.Last().Value ?? "", StringComparer.OrdinalIgnoreCase);
                var result = adder.Add(targetFolder, stagedPath, BuildComment(node), _s.KeepCheckedOut, _hwnd, cardValues);
                if (!result.Success)
                {
                    node.Step = ExecStep.Error;
                    node.ErrorText = result.Error;
                    _ctx.Error("KASAYA EKLENEMEDİ — " + node.TargetFullPath + ": " + result.Error);
                    return;
                }
                // A skip from the adder changes the node's action to SkipExists and keeps the
                // adder's note as the reason that ReportItem displays.
                if (result.Skipped)
                {
                    node.Action = NodeAction.SkipExists;
                    node.Step = ExecStep.Skipped;
                    node.Reason = result.Note;
                    return;
                }
                node.Step = result.CheckedIn ? ExecStep.CheckedIn : ExecStep.AddedToVault;
                node.Note = result.Note;
                _ctx.Info("OK  " + node.FileName + " → " + node.TargetFolderFullPath +
                    (node.RewrittenRefCount > 0 ? $" ({node.RewrittenRefCount} referans)" : ""));
            }
            finally
            {
                // This removes the per-file staging folder on every path after a successful copy,
                // including the error returns.
                FileUtil.TryDeleteDir(stageDir);
            }
        }

        private readonly TargetPathResolver _resolver;
        private readonly IDictionary<string, string> _aliases;

        /// <summary>
        /// True only in LeaveUntouched toolbox mode and only for paths the resolver places under
        /// the toolbox; the rewriter then leaves such references as they are.
        /// </summary>
        private bool LeaveUntouched(string path) => _s.ToolboxMode == ToolboxMode.LeaveUntouched && _resolver.IsUnderToolbox(path);

        /// <summary>
        /// Token names are matched case-insensitively, and unknown tokens get null from the lookup.
        /// sourcevault gives the root path for a disk source and the vault name otherwise. If the
        /// rendered text is empty after trimming, a default comment with the current date in the
        /// short "g" format is used.
        /// </summary>
        private string BuildComment(PlanNode node)
        {
            var comment = TokenTemplate.Render(_s.CheckInCommentTemplate, (name, arg) =>
            {
                switch ((name ?? "").ToLowerInvariant())
                {
                    case "sourcevault": return _s.SourceKind == SourceKind.Disk ? _s.SourceVaultRoot : _s.SourceVaultName;
                    case "targetvault": return _s.TargetVaultName;
                    case "file": return node.FileName;
                    case "source": return node.SourceFullPath;
                    case "item": return node.OwningEntry?.ItemNo ?? string.Join(", ", node.OriginEntryItems);
                    default: return null;
                }
            }).Trim();
            return comment.Length > 0 ? comment : L.T("VM.Exec.DefaultComment") + " — " + DateTime.Now.ToString("g", L.Culture);
        }

        /// <summary>Satır bazlı özet: bir satırdan birden fazla dosya geldiğinde hepsi bitmeden "Tamam" denmez.</summary>
        public static void UpdateEntryOutcomes(MigrationPlan plan)
        {
            foreach (var e in plan.Entries)
            {
                if (!e.Found) continue;
                var nodes = plan.NodesByFileId.Values.Where(n => n.OriginEntryItems.Contains(e.ItemNo)).ToList();
                int copied = nodes.Count(n => n.IsDone), errors = nodes.Count(n => n.Step == ExecStep.Error);
                int copy = nodes.Count(n => n.WillCopy);
                e.ErrorCount = errors;
                e.CopiedCount = copied;
                if (errors == 0 && copied == copy) e.Status = e.UnresolvedRefCount > 0 ? EntryStatus.OkWithWarnings : EntryStatus.Ok;
                else if (copied > 0) e.Status = EntryStatus.Partial;
                else e.Status = EntryStatus.Failed;
                if (errors > 0) e.StatusNote = L.F("VM.Entry.NoteErrors", errors) + (e.UnresolvedRefCount > 0 ? " " + L.F("VM.Entry.NoteUnresolved", e.UnresolvedRefCount) : "");
            }
        }
    }
}
