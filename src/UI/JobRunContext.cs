/*
 * Adapts the engine's run callbacks to a job object and to logs. Messages go to the application
 * log and, once a file is attached, to a per-run file. Phase-relative progress is turned into a
 * job total that only grows. Item results and step names are passed on to the job, and every job
 * call is skipped when no job was given.
 */
using System;
using System.IO;
using System.Text;
using VaultMigrate.Engine;
using Sofa.Core.Logging;
using Sofa.Core.UI;

namespace VaultMigrate.UI
{
    /// <summary>Motoru ilerleme penceresine ve günlüğe bağlar.</summary>
    internal sealed class JobRunContext : IRunContext, IDisposable
    {
        private readonly JobContext _job;
        public JobRunContext(JobContext job) { _job = job; }

        private StreamWriter _runLog;

        /// <summary>Tam günlüğü işlemin kendi dosyasına da yaz (VaultMigrate uygulama günlüğüne ek olarak).</summary>
        public void AttachRunLog(string path)
        {
            // If the file cannot be opened, the writer stays null and Write simply skips the file.
            try { _runLog = new StreamWriter(path, append: true, new UTF8Encoding(true)) { AutoFlush = true }; }
            catch { _runLog = null; }
        }

        public void Check() { _job?.Check(); }

        /// <summary>
        /// Motorun [n/T] ilerlemesi işin toplam çalışma miktarına çevrilir: her yeni fazda Total, fazın miktarı
        /// kadar büyür — çubuk hiç geri düşmez.
        /// </summary>
        public void Progress(string message, int done, int total)
        {
            if (_job == null) return;
            if (total > 0)
            {
                // A different total, or done going backwards, starts a new phase; e.g. with 10
                // already done and a new phase of 4, Total becomes 14.
                if (total != _phaseTotal || done < _phaseDone)
                {
                    _phaseBase = _job.Done;
                    _phaseTotal = total;
                    _phaseDone = 0;
                    _job.Total = _phaseBase + total;
                }
                // Steps one unit at a time up to done, capped at the phase total, so repeated or
                // oversized counts never overstep the phase.
                while (_phaseDone < done && _phaseDone < total) { _phaseDone++; _job.Step(null); }
            }
            _job.SetCurrent(total > 0 ? "[" + done + "/" + total + "] " + message : message);
        }

        private int _phaseBase, _phaseTotal, _phaseDone;

        public void Info(string message) { Write("INFO ", message); }
        public void Warn(string message) { Write("WARN ", message); }
        public void Error(string message) { Write("ERROR", message); }
        public void Debug(string message) { Write("DEBUG", message, logToApp: false); }

        public void Item(ResultStatus status, string item, string message)
        {
            // Items go only to the run file, not to the application log.
            Write("ITEM ", "[" + status + "] " + item + " — " + message, logToApp: false);
            _job?.Add(status, item, message);
        }

        private string _lastStep;
        public void Step(string name)
        {
            // Repeated names are ignored, so the job's step name is only set when it changes.
            if (_job == null || name == _lastStep) return;
            _lastStep = name;
            _job.StepName = name;
        }

        /// <summary>
        /// İstenirse uygulama günlüğüne seviyesine göre, ayrıca işlemin günlük dosyasına zaman damgalı yazar.
        /// </summary>
        private void Write(string level, string message, bool logToApp = true)
        {
            if (logToApp)
            {
                if (level.StartsWith("ERROR")) Log.Error(message, null);
                else if (level.StartsWith("WARN")) Log.Warn(message);
                else Log.Info(message);
            }
            // Levels are padded to five characters so the file's columns line up; write failures
            // are swallowed.
            try { _runLog?.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " " + message); }
            catch { }
        }

        /// <summary>İşlemin günlük dosyasını kapatır.</summary>
        public void Dispose() { try { _runLog?.Dispose(); } catch { } _runLog = null; }
    }
}
