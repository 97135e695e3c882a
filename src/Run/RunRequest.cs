/*
 * Runs one migration end to end, with no dependency on the UI. It normalizes a clone of the
 * settings, fills in vault names, validates, and opens the vault session. It then picks a disk or
 * PDM source, reads entries from a folder or a list, and builds a plan. Outside preview it applies
 * the trial limit and executes the plan. Failures and cancellation are recorded in the report's
 * FatalError instead of being thrown, and the report is written in the finally block and returned
 * either way. RulesSummary renders the effective settings as text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Sofa.Core.Localization;
using Sofa.Core.UI;
using VaultMigrate.Engine;

namespace VaultMigrate.Run
{
    internal sealed class RunRequest
    {
        public MigrationSettings Settings { get; set; }
        public string ListPath { get; set; } = "";
        /// <summary>
        /// Preview is the default, so a request has to opt in before anything is written.
        /// </summary>
        public bool PreviewOnly { get; set; } = true;
        public int TrialRowLimit { get; set; }          // 0 = sınır yok; >0 = lisans deneme sınırı
        public int OwnerHwnd { get; set; }
        /// <summary>
        /// Called with the report folder once it exists; any exception it throws is swallowed.
        /// </summary>
        public Action<string> ReportDirCreated { get; set; }
        public string LicenseNote { get; set; } = "";
    }

    /// <summary>
    /// En üst koşu: oku → çözümle → plan (veya uygula) → rapor. Arayüzden BAĞIMSIZ.
    /// </summary>
    internal static class MigrationRun
    {
        public static RunReport Execute(RunRequest req, IRunContext ctx)
        {
            // Every step from here on uses s; Normalize is applied to the clone, not to
            // req.Settings.
            var s = req.Settings.Clone();
            s.Normalize();
            // The report folder is created before anything that can fail, so the finally block
            // always has a report to write.
            var report = new RunReport
            {
                PreviewOnly = req.PreviewOnly,
                InputMode = s.InputMode,
                InputPath = s.InputMode == InputMode.Folder ? s.SourceFolder : req.ListPath,
                SourceVaultRoot = s.SourceVaultRoot,
                TargetVaultRoot = s.TargetVaultRoot,
                PartLibraryPath = s.PartLibraryFullPath,
                ReportDir = ReportWriter.NewRunDir(DateTime.Now),
                RulesSummary = RulesSummary(s),
                LicenseNote = req.LicenseNote
            };
            try { req.ReportDirCreated?.Invoke(report.ReportDir); } catch { /* ignore */ }

            // Declared outside the try block so the finally block can dispose it.
            Dm.DmSession dm = null;
            try
            {
                ctx.Info(req.PreviewOnly ? "═══ ÖNİZLEME başlıyor (hiçbir yazma yapılmayacak) ═══" : "═══ UYGULAMA başlıyor ═══");

                Pdm.VaultSession.FillMissingVaultNames(s, ctx);
                // Disk kaynağında kasa adı yoktur; raporda bunu açıkça belirt.
                report.SourceVaultName = s.SourceKind == SourceKind.Disk
                    ? L.T("VM.Rep.DiskSource") : s.SourceVaultName;
                report.TargetVaultName = s.TargetVaultName;
                // The first argument turns on the checks needed for writing, which apply only
                // outside preview. The errors are joined into a bulleted message, and the catch
                // below turns it into FatalError.
                var errs = s.Validate(!req.PreviewOnly, true);
                if (errs.Count > 0) throw new InvalidOperationException(L.T("VM.Val.Header") + "\r\n• " + string.Join("\r\n• ", errs));
                // Warnings are reported but never stop the run.
                foreach (var w in s.Warnings()) { report.Warnings.Add(w); ctx.Warn(w); }

                // Without a license key, dm stays null and is passed on as null.
                if (s.HasDmKey) dm = new Dm.DmSession(s.DmLicenseKey);

                using (var sess = Pdm.VaultSession.Open(s, req.OwnerHwnd, ctx))
                {
                    // Kaynak soyutlaması: PDM (varsayılan) ya da disk dosyaları doğrudan.
                    ISourceVault sourceVault;
                    ISourceFetcher fetcher;
                    IDictionary<string, string> sourceAliases = null;
                    // The disk source acts as both vault and fetcher and also supplies stored
                    // aliases. The PDM branch uses a separate fetcher and supplies no aliases.
                    if (s.SourceKind == SourceKind.Disk)
                    {
                        var ds = new Disk.DiskSource(s.SourceVaultRoot, dm, ctx);
                        sourceVault = ds;
                        fetcher = ds;
                        sourceAliases = ds.StoredAliases;
                    }
                    else
                    {
                        var pdm = new Pdm.PdmSourceVault(sess.Source, s.SourceSearchFolder);
                        sourceVault = pdm;
                        fetcher = new Pdm.PdmSourceFetcher(pdm, req.OwnerHwnd, ctx);
                    }
                    var target = new Pdm.PdmTargetVault(sess.Target);

                    var planner = new MigrationPlanner(s, sourceVault, target, ctx);
                    var unreadable = new List<string>();
                    List<MigrationEntry> entries;
                    // Folder mode collects unreadable items through the planner; list mode fills
                    // the list through ListReader's out parameter.
                    if (s.InputMode == InputMode.Folder)
                    {
                        entries = planner.EntriesFromFolder(unreadable);
                    }
                    else
                    {
                        entries = ListReader.Read(req.ListPath, s, out unreadable);
                        ctx.Info(string.Format("Liste okundu: {0} satır, {1} sorunlu ({2}).",
                            entries.Count, entries.Count(e => !e.IsValid), req.ListPath));
                    }
                    var plan = planner.Build(entries, unreadable);
                    report.Plan = plan;
                    ctx.Check();

                    // In preview the run ends once the plan is built and stored in the report.
                    if (!req.PreviewOnly)
                    {
                        // Deneme üst sınırı: hazırlanan plan UYGULANMADAN daraltılır.
                        if (req.TrialRowLimit > 0)
                        {
                            // ApplyRowLimit returns how many rows it removed, and the warning is
                            // only added when that number is above zero.
                            var cut = MigrationPlanner.ApplyRowLimit(plan, req.TrialRowLimit);
                            if (cut > 0)
                            {
                                var msg = Sofa.Core.Localization.L.F("VM.Lic.TrialLimited", req.TrialRowLimit, cut);
                                report.Warnings.Add(msg);
                                ctx.Item(Sofa.Core.UI.ResultStatus.Warn, Sofa.Core.Localization.L.T("VM.Lic.Trial"), msg);
                            }
                        }
                        var exec = new Pdm.MigrationExecutor(s, sess.Target, fetcher, dm, req.OwnerHwnd, ctx, sourceAliases);
                        exec.Execute(plan, report);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                report.FatalError = L.T("VM.Run.Cancelled");
                ctx.Warn("Koşu iptal edildi.");
                if (report.Plan != null && !req.PreviewOnly) Pdm.MigrationExecutor.UpdateEntryOutcomes(report.Plan);
            }
            catch (Exception ex)
            {
                // Any other failure keeps only the message in the report, while the full
                // exception, stack trace included, goes to the log.
                report.FatalError = ex.Message;
                ctx.Error("Koşu durdu: " + ex);
                ctx.Item(ResultStatus.Error, L.T("VM.Run.Stopped"), ex.Message);
            }
            finally
            {
                // Each string returned by ReportWriter.Write is shown as an error item.
                dm?.Dispose();
                report.FinishedAt = DateTime.Now;
                foreach (var p in ReportWriter.Write(report))
                    ctx.Item(ResultStatus.Error, L.T("VM.Run.Report"), p);
            }
            return report;
        }

        /// <summary>Ayar kartında gösterilecek kural özeti (raporun da başına yazılır).</summary>
        public static string RulesSummary(MigrationSettings s)
        {
            var sb = new StringBuilder();
            void Line(string key, object value) => sb.Append(L.T(key)).Append(": ").Append(value).Append('\n');
            Line("VM.Set.SourceKind", L.T("VM.Opt.SourceKind." + s.SourceKind));
            Line("VM.Set.SourceRoot", s.SourceVaultRoot + (s.SourceKind == SourceKind.Vault && s.SourceVaultName.Length > 0 ? "  [" + s.SourceVaultName + "]" : ""));
            Line("VM.Set.TargetRoot", s.TargetVaultRoot + (s.TargetVaultName.Length > 0 ? "  [" + s.TargetVaultName + "]" : ""));
            Line("VM.Set.InputMode", L.T("VM.Opt.InputMode." + s.InputMode));
            if (s.InputMode == InputMode.Folder)
            {
                Line("VM.Set.SourceFolder", s.SourceFolder + (s.SourceFolderRecursive ? " (+)" : "") + " → " + s.FolderModeTargetBase + " [" + L.T("VM.Opt.FolderLayout." + s.FolderModeLayout) + "]");
            }
            else
            {
                Line("VM.Set.Columns", s.ItemColumn + " / " + s.FolderNameColumn + " / " + s.TargetPathColumn + (s.ExtraColumns.Count > 0 ? "  +" + s.ExtraColumns.Count : ""));
                Line("VM.Set.PrefixMaps", s.PrefixMaps.Count == 0 ? "—" : string.Join("; ", s.PrefixMaps.Select(m => m.From + " → " + (m.To.Length == 0 ? @"\" : m.To))));
            }
            Line("VM.Set.RowFolderTemplate", s.RowFolderTemplate.Length == 0 ? "—" : s.RowFolderTemplate);
            Line("VM.Set.PartsLayout", L.T("VM.Opt.PartsLayout." + s.PartsLayout) + (s.PartLibraryPath.Length > 0 ? "  (" + s.PartLibraryPath + ")" : ""));
            Line("VM.Set.Unlisted", L.T("VM.Opt.Unlisted." + s.UnlistedAssemblies));
            Line("VM.Set.ToolboxMode", L.T("VM.Opt.Toolbox." + s.ToolboxMode) + "  (" + string.Join("; ", s.ToolboxPrefixes.Concat(s.ToolboxContains)) + ")");
            Line("VM.Set.Drawings", (s.CopyDrawings ? L.T("Common.Yes") : L.T("Common.No")) + "  |  " + string.Join(" ", s.DerivativeExtensions));
            Line("VM.Set.Duplicates", L.T("VM.Opt.Duplicate." + s.DuplicateTargets));
            Line("VM.Set.Existing", L.T("VM.Opt.Existing." + s.ExistingTargets));
            // When files stay checked out, this line shows that choice instead of the comment
            // template.
            Line("VM.Set.CheckIn", s.KeepCheckedOut ? L.T("VM.Set.KeepCheckedOut") : s.CheckInCommentTemplate);
            Line("VM.Set.MaxPath", s.MaxPathLength);
            Line("VM.Set.DmKey", s.HasDmKey ? L.T("VM.Set.DmKeySet") : L.T("VM.Set.DmKeyMissing"));
            return sb.ToString().TrimEnd('\n');
        }
    }
}
