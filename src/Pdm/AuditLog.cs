/*
 * Appends one semicolon-separated row per plan node to audit.csv in a report folder, keeping rows
 * from earlier runs and writing a localized header only when the file holds nothing beyond its
 * encoding preamble. Open creates the writer, Write turns a node into a row through
 * ReportWriter.Csv and EnumText.Text, and Dispose closes the writer. If Open fails, the instance
 * holds a null writer and Write does nothing, so logging problems never reach the caller.
 */
using System;
using System.IO;
using System.Text;
using VaultMigrate.Engine;
using L = Sofa.Core.Localization.L;

namespace VaultMigrate.Pdm
{
    /// <summary>Aracın işlem defteri: audit.csv, satır satır.</summary>
    internal sealed class AuditLog : IDisposable
    {
        /// <summary>
        /// Null when Open failed; Write and Dispose both allow for that.
        /// </summary>
        private readonly StreamWriter _w;

        private AuditLog(StreamWriter w) { _w = w; }

        public static AuditLog Open(string reportDir)
        {
            try
            {
                Directory.CreateDirectory(reportDir);
                // append: true keeps earlier rows, and AutoFlush puts each row on disk as soon as
                // it is written.
                var w = new StreamWriter(Path.Combine(reportDir, "audit.csv"),
                    append: true, new UTF8Encoding(true)) { AutoFlush = true };
                // A new file holds only the preamble, which is 3 bytes for UTF-8, so the header
                // goes in; a file that already has rows is longer and gets none.
                if (w.BaseStream.Length <= w.Encoding.GetPreamble().Length) // AutoFlush ön eki (BOM) hemen yazar
                    w.WriteLine(string.Join(";", new[]
                    {
                        L.T("VM.Rep.Col.Time"), L.T("VM.Rep.Col.File"), L.T("VM.Rep.Col.Kind"),
                        L.T("VM.Rep.Col.Source"), L.T("VM.Rep.Col.Target"), L.T("VM.Rep.Col.Step"),
                        L.T("VM.Rep.Col.Rewritten"), L.T("VM.Rep.Col.Ms"), L.T("VM.Rep.Col.Error"),
                    }));
                return new AuditLog(w);
            }
            catch { return new AuditLog(null); }
        }

        public void Write(PlanNode n)
        {
            if (_w == null) return;
            try
            {
                // Only the time of day is written. Text columns go through ReportWriter.Csv, while
                // the two integer columns go in raw because they cannot contain the ';' separator.
                _w.WriteLine(string.Join(";", new[]
                {
                    DateTime.Now.ToString("HH:mm:ss"),
                    ReportWriter.Csv(n.FileName),
                    ReportWriter.Csv(EnumText.Text(n.Kind)),
                    ReportWriter.Csv(n.SourceFullPath),
                    ReportWriter.Csv(n.TargetFullPath),
                    ReportWriter.Csv(EnumText.Text(n.Step)),
                    n.RewrittenRefCount.ToString(),
                    n.ElapsedMs.ToString(),
                    ReportWriter.Csv(n.ErrorText),
                }));
            }
            catch { }
        }

        public void Dispose()
        {
            try { _w?.Dispose(); } catch { }
        }
    }
}
