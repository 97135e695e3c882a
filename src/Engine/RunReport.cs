/*
 * Holds the inputs, warnings and outcome of one migration run and derives its counts from the
 * attached plan. Row counts read the plan's entries, node counts read its file-id map, and the two
 * breakdowns read the plan's per-action and per-kind counters. Each derived value is computed when
 * read, so it reflects the plan's current state. With no plan attached, counts are 0 and
 * breakdowns yield nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VaultMigrate.Engine
{
    /// <summary>Everything a human needs to know about a run.</summary>
    public sealed class RunReport
    {
        public DateTime StartedAt { get; set; } = DateTime.Now;
        public DateTime? FinishedAt { get; set; }
        /// <summary>
        /// While FinishedAt is unset this keeps growing against the current local clock.
        /// </summary>
        public TimeSpan Duration => (FinishedAt ?? DateTime.Now) - StartedAt;

        public string InputPath { get; set; } = "";
        public bool PreviewOnly { get; set; }
        public InputMode InputMode { get; set; }

        public string SourceVaultName { get; set; } = "";
        public string SourceVaultRoot { get; set; } = "";
        public string TargetVaultName { get; set; } = "";
        public string TargetVaultRoot { get; set; } = "";
        public string PartLibraryPath { get; set; } = "";
        public string ReportDir { get; set; } = "";

        public string RulesSummary { get; set; } = "";
        public string LicenseNote { get; set; } = "";

        public List<string> Warnings { get; } = new List<string>();
        public string FatalError { get; set; } = "";

        public MigrationPlan Plan { get; set; }

        public int RowCount => Plan?.Entries.Count ?? 0;
        public int ValidRowCount => Plan?.Entries.Count(e => e.IsValid) ?? 0;
        /// <summary>
        /// Derived by subtraction, so any entry not marked valid counts here.
        /// </summary>
        public int InvalidRowCount => RowCount - ValidRowCount;
        public int FoundEntryCount => Plan?.Entries.Count(e => e.Found) ?? 0;

        public int TotalNodes => Plan?.NodesByFileId.Count ?? 0;
        public int PlannedCopyCount => Plan?.NodesByFileId.Values.Count(n => n.WillCopy) ?? 0;
        public int DoneCount => Plan?.NodesByFileId.Values.Count(n => n.IsDone) ?? 0;
        /// <summary>
        /// A node whose step and action both show an error is still counted once.
        /// </summary>
        public int NodeErrorCount => Plan?.NodesByFileId.Values.Count(n => n.Step == ExecStep.Error || n.Action == NodeAction.Error) ?? 0;

        /// <summary>How many nodes will NOT be copied, broken down by reason.</summary>
        public IEnumerable<KeyValuePair<string, int>> SkipBreakdown()
        {
            if (Plan == null) yield break;
            foreach (NodeAction a in Enum.GetValues(typeof(NodeAction)))
            {
                // Copy is skipped and zero counts are dropped, so only reasons that actually occur
                // appear, in enum declaration order.
                if (a == NodeAction.Copy) continue;
                int n = Plan.CountOf(a);
                if (n > 0) yield return new KeyValuePair<string, int>(EnumText.Text(a), n);
            }
        }

        public IEnumerable<KeyValuePair<string, int>> KindBreakdown()
        {
            if (Plan == null) yield break;
            foreach (NodeKind k in Enum.GetValues(typeof(NodeKind)))
            {
                // Uses the plan's CopyCount for each kind, omitting kinds with 0.
                int n = Plan.CopyCount(k);
                if (n > 0) yield return new KeyValuePair<string, int>(EnumText.Text(k), n);
            }
        }
    }
}
