/*
 * Produces the output of one run. NewRunDir creates a unique time-stamped folder under the roaming
 * reports root, and Csv quotes a field for the semicolon-separated audit file. Write renders a
 * RunReport as a single HTML page in its ReportDir. Html builds that page from the Table and Lines
 * helpers, passes every value through E for culture-aware formatting and HTML encoding, and takes
 * its headings from localized keys. A failure to write comes back as a list of problem strings
 * instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Sofa.Core.Localization;
using Sofa.Core.Util;

namespace VaultMigrate.Engine
{
    /// <summary>Run folders under the reports root, report.html and the audit.csv field quoting.</summary>
    public static class ReportWriter
    {
        /// <summary>
        /// Serializes NewRunDir within this process, so two runs starting together cannot both pick
        /// the same free folder name.
        /// </summary>
        private static readonly object Gate = new object();

        public static string ReportsRoot { get { return Path.Combine(AppPaths.RoamingData, "VaultMigrate", "Reports"); } }

        /// <summary>A new time-stamped run folder (a new one even for two runs in the same second).</summary>
        public static string NewRunDir(DateTime at)
        {
            lock (Gate)
            {
                string stamp = Path.Combine(ReportsRoot, at.ToString("yyyyMMdd-HHmmss"));
                string dir = stamp;
                // When the stamp folder already exists, the loop tries stamp-2, stamp-3 and so on,
                // and creates the first name that is free.
                for (int i = 2; Directory.Exists(dir); i++) dir = stamp + "-" + i;
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>One field of the ';'-separated audit.csv.</summary>
        public static string Csv(string field)
        {
            string f = field ?? "";
            // A field is quoted only when it contains ';', a double quote, CR or LF, and inner
            // quotes are doubled. Example: a"b;c becomes "a""b;c". Null becomes an empty field.
            return f.IndexOfAny(new[] { ';', '"', '\r', '\n' }) < 0 ? f : "\"" + f.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>Writes report.html into report.ReportDir; returns the problems met (empty when all went well).</summary>
        public static List<string> Write(RunReport r)
        {
            var problems = new List<string>();
            // When ReportDir is null, the path becomes a relative "report.html", which resolves
            // against the current directory.
            string path = Path.Combine(r.ReportDir ?? "", "report.html");
            // UTF8Encoding(true) writes a byte-order mark ahead of the page.
            try { File.WriteAllText(path, Html(r), new UTF8Encoding(true)); }
            catch (Exception ex) { problems.Add(L.F("VM.Rep.WriteFailed", path, ex.Message)); }
            return problems;
        }

        /// <summary>
        /// Formats the value with L.Culture, so numbers and times follow the UI culture, then
        /// HTML-encodes it. Null becomes an empty string.
        /// </summary>
        private static string E(object o) { return WebUtility.HtmlEncode(Convert.ToString(o, L.Culture) ?? ""); }

        private static void Table(StringBuilder sb, string titleKey, string[] colKeys, IEnumerable<object[]> rows)
        {
            var list = rows.ToList();
            // The heading always shows the row count, including (0). Only the table itself is left
            // out when there are no rows.
            sb.Append("<h2>").Append(E(L.T(titleKey))).Append(" (").Append(list.Count).Append(")</h2>\n");
            if (list.Count == 0) return;
            sb.Append("<table><tr>");
            foreach (var k in colKeys) sb.Append("<th>").Append(E(L.T(k))).Append("</th>");
            sb.Append("</tr>\n");
            foreach (var row in list)
            {
                sb.Append("<tr>");
                foreach (var c in row) sb.Append("<td>").Append(E(c)).Append("</td>");
                sb.Append("</tr>\n");
            }
            sb.Append("</table>\n");
        }

        private static void Lines(StringBuilder sb, string titleKey, IEnumerable<string> lines)
        {
            // Unlike Table, Lines drops null and empty entries and omits the whole section,
            // heading included, when none remain.
            var list = lines.Where(x => !string.IsNullOrEmpty(x)).ToList();
            if (list.Count == 0) return;
            sb.Append("<h2>").Append(E(L.T(titleKey))).Append("</h2>\n<ul>");
            foreach (var x in list) sb.Append("<li>").Append(E(x)).Append("</li>");
            sb.Append("</ul>\n");
        }

        private static string Html(RunReport r)
        {
            var sb = new StringBuilder();
            string title = L.T(r.PreviewOnly ? "VM.Rep.Preview" : "VM.Rep.Apply");
            sb.Append("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>VaultMigrate — ").Append(E(title))
              .Append("</title><style>body{font-family:Segoe UI,sans-serif;font-size:13px}table{border-collapse:collapse}")
              .Append("td,th{border:1px solid #ccc;padding:2px 6px;text-align:left}.fatal{color:#b00}</style></head><body>\n");
            sb.Append("<h1>VaultMigrate — ").Append(E(title)).Append("</h1>\n");
            if (!string.IsNullOrEmpty(r.FatalError)) sb.Append("<p class=\"fatal\">").Append(E(L.T("VM.Rep.Fatal"))).Append(": ").Append(E(r.FatalError)).Append("</p>\n");

            // The Rows and Files cells pack four counts each, joined by " / ". Rows gives total,
            // valid, invalid and found entries; Files gives total nodes, planned copies, done and
            // errors.
            Table(sb, "VM.Rep.Summary", new[] { "VM.Rep.Col.Name", "VM.Rep.Col.Value" }, new[]
            {
                new object[] { L.T("VM.Rep.Started"), r.StartedAt },
                new object[] { L.T("VM.Rep.Finished"), r.FinishedAt },
                new object[] { L.T("VM.Rep.Duration"), r.Duration },
                new object[] { L.T("VM.Rep.Input"), L.T("VM.Opt.InputMode." + r.InputMode) + ": " + r.InputPath },
                new object[] { L.T("VM.Rep.Source"), r.SourceVaultName + " — " + r.SourceVaultRoot },
                new object[] { L.T("VM.Rep.Target"), r.TargetVaultName + " — " + r.TargetVaultRoot },
                new object[] { L.T("VM.Rep.PartLibrary"), r.PartLibraryPath },
                new object[] { L.T("VM.Rep.License"), r.LicenseNote },
                new object[] { L.T("VM.Rep.Rows"), r.RowCount + " / " + r.ValidRowCount + " / " + r.InvalidRowCount + " / " + r.FoundEntryCount },
                new object[] { L.T("VM.Rep.Files"), r.TotalNodes + " / " + r.PlannedCopyCount + " / " + r.DoneCount + " / " + r.NodeErrorCount },
            });
            // The rules summary goes inside pre so that its line breaks survive in the page.
            sb.Append("<h2>").Append(E(L.T("VM.Rep.Rules"))).Append("</h2>\n<pre>").Append(E(r.RulesSummary)).Append("</pre>\n");
            Lines(sb, "VM.Rep.Warnings", r.Warnings);
            Lines(sb, "VM.Rep.ListProblems", r.Plan?.ListProblems ?? Enumerable.Empty<string>());
            Table(sb, "VM.Rep.Skips", new[] { "VM.Rep.Col.Action", "VM.Rep.Col.Count" }, r.SkipBreakdown().Select(kv => new object[] { kv.Key, kv.Value }));
            Table(sb, "VM.Rep.Kinds", new[] { "VM.Rep.Col.Kind", "VM.Rep.Col.Count" }, r.KindBreakdown().Select(kv => new object[] { kv.Key, kv.Value }));

            // With no plan, the tables below read from an empty MigrationPlan instead of
            // dereferencing null.
            var plan = r.Plan ?? new MigrationPlan();
            Table(sb, "VM.Rep.Entries", new[] { "VM.Rep.Col.Row", "VM.Rep.Col.Item", "VM.Rep.Col.FolderName", "VM.Rep.Col.TargetFolder",
                    "VM.Rep.Col.Status", "VM.Rep.Col.Note", "VM.Rep.Col.Counts", "VM.Rep.Col.Problem" },
                plan.Entries.Select(e => new object[] { e.Row, e.ItemNo, e.FolderName, e.TargetFolderFullPath, EnumText.Text(e.Status), e.StatusNote,
                    e.NodeCount + " / " + e.CopiedCount + " / " + e.SkippedCount + " / " + e.ErrorCount + " / " + e.UnresolvedRefCount, e.ProblemsText }));
            // The node table lists ExecutionOrder when it holds any nodes, and the unordered Nodes
            // otherwise.
            Table(sb, "VM.Rep.Nodes", new[] { "VM.Rep.Col.File", "VM.Rep.Col.Kind", "VM.Rep.Col.Action", "VM.Rep.Col.Reason", "VM.Rep.Col.Source",
                    "VM.Rep.Col.Target", "VM.Rep.Col.Step", "VM.Rep.Col.Error", "VM.Rep.Col.Rewritten", "VM.Rep.Col.Untouched" },
                (plan.ExecutionOrder.Count > 0 ? plan.ExecutionOrder : plan.Nodes).Select(n => new object[] { n.FileName, EnumText.Text(n.Kind), EnumText.Text(n.Action),
                    n.Reason, n.SourceFullPath, n.TargetFullPath, EnumText.Text(n.Step), n.ErrorText, n.RewrittenRefCount, string.Join(" | ", n.UntouchedRefs) }));
            Table(sb, "VM.Rep.Unresolved", new[] { "VM.Rep.Col.Parent", "VM.Rep.Col.Missing", "VM.Rep.Col.Reason", "VM.Rep.Col.Count", "VM.Rep.Col.Item" },
                plan.UnresolvedRefs.Select(u => new object[] { u.ParentSourcePath, u.MissingSourcePath, u.Reason, u.Occurrences, string.Join(", ", u.OriginEntryItems) }));
            Table(sb, "VM.Rep.Conflicts", new[] { "VM.Rep.Col.Target", "VM.Rep.Col.Kept", "VM.Rep.Col.Source", "VM.Rep.Col.Item", "VM.Rep.Col.Resolution" },
                plan.Conflicts.Select(c => new object[] { c.TargetFullPath, c.ExistingSourcePath, c.ConflictingSourcePath, c.UsedByEntries, c.Resolution }));
            sb.Append("</body></html>\n");
            return sb.ToString();
        }
    }
}
