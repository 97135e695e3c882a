// Replaces the maker's Sofa.Core library: licence state (30-day trial, stand-in licence server) and the gate.
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using Sofa.Core.Localization;
using Sofa.Core.Logging;
using Sofa.Core.UI;
using Sofa.Core.Util;

namespace Sofa.Core.Licensing
{
    public enum LicenseState { Unlicensed, Trial, Licensed, Expired }

    /// <summary>
    /// Licence of one product family on this machine. The licence SERVER here is a stand-in that refuses every
    /// activation and refresh, so no key can be made and nothing (setting, file, date or start) can make the state
    /// Licensed: without a licence the machine is in Trial for 30 days from the first evaluation (the date is kept
    /// in AppPaths.RoamingData\License\&lt;family&gt;.trial), then Expired.
    /// </summary>
    public sealed class LicenseManager
    {
        private const int TrialDays = 30;

        private readonly string _family, _version;
        private int _refreshStarted;

        private LicenseManager(string family, string version) { _family = family; _version = version; }

        public static LicenseManager ForMachine(string family, string version) => new LicenseManager(family, version);

        public LicenseState State { get; private set; } = LicenseState.Unlicensed;
        public int DaysLeft { get; private set; }

        private string TrialFile => Path.Combine(AppPaths.RoamingData, "License", _family + ".trial");

        /// <summary>Works the state out again: Trial within 30 days of the first evaluation, else Expired.</summary>
        public void Evaluate()
        {
            DateTime first;
            if (File.Exists(TrialFile))
            {
                if (!DateTime.TryParse(File.ReadAllText(TrialFile).Trim(), CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind, out first))
                    first = DateTime.MinValue;   // unreadable: the trial is over
            }
            else
            {
                first = DateTime.UtcNow;
                Directory.CreateDirectory(Path.GetDirectoryName(TrialFile));
                File.WriteAllText(TrialFile, first.ToString("o", CultureInfo.InvariantCulture));
            }
            int left = TrialDays - (int)Math.Floor((DateTime.UtcNow - first.ToUniversalTime()).TotalDays);
            State = left > 0 && left <= TrialDays ? LicenseState.Trial : LicenseState.Expired;   // a clock set back ends it too
            DaysLeft = Math.Max(0, Math.Min(TrialDays, left));
        }

        /// <summary>Asks the licence server once per process, on a worker thread; the stand-in refuses.</summary>
        public void RefreshInBackgroundIfDue()
        {
            if (Interlocked.Exchange(ref _refreshStarted, 1) == 1) return;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                if (!Server.Ask("refresh", _family, _version, null, out string message))
                    Log.Info("Licence refresh (" + _family + " " + _version + "): " + message);
            });
        }

        /// <summary>Sends the key to the licence server; the stand-in refuses it, and the state stays as it is.</summary>
        public bool Activate(string key, out string message)
        {
            if (string.IsNullOrWhiteSpace(key)) { message = L.T("License.KeyEmpty"); return false; }
            bool ok = Server.Ask("activate", _family, _version, key.Trim(), out message);
            Log.Info("Licence activation (" + _family + " " + _version + "): " + message);
            return ok;
        }

        /// <summary>Stand-in for the maker's licence server: it refuses every request.</summary>
        private static class Server
        {
            public static bool Ask(string request, string family, string version, string key, out string message)
            {
                message = L.T("License.Refused");
                return false;
            }
        }
    }

    public static class LicenseGate
    {
        /// <summary>True for Licensed or Trial; otherwise says why and answers false.</summary>
        public static bool Require(LicenseManager manager, string productCode)
        {
            manager.Evaluate();
            if (manager.State == LicenseState.Licensed || manager.State == LicenseState.Trial) return true;
            Msg.Warn(L.F("License.Required", productCode, L.T("License.State." + manager.State)));
            return false;
        }
    }
}
