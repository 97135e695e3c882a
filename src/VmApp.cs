using System;
using System.Reflection;

namespace VaultMigrate
{
    /// <summary>
    /// Uygulama geneli Sofa.Core kablolaması ve paylaşılan lisans örneği.
    /// </summary>
    internal static class VmApp
    {
        private static bool _init;
        private static Sofa.Core.Licensing.LicenseManager _license;

        public const string ProductCode = "VAULTMIGRATE";
        public const string Family = "STANDALONE";

        /// <summary>Öngösterimde bir işte <b>dönüştürülebilecek</b> en fazla satır sayısı (kayıtsızda). Kayıtlı lisans bu sınırı kaldırır.</summary>
        public const int TrialApplyRowLimit = 5;

        public static string Version => typeof(VmApp).GetTypeInfo().Assembly.GetName().Version.ToString(3);

        public static void Ensure()
        {
            if (_init) return;
            // Set before registering, so a call that fails in Register is not retried by later
            // calls to Ensure.
            _init = true;
            Sofa.Core.Localization.L.Register(typeof(VmApp).GetTypeInfo().Assembly, "VaultMigrate.i18n");
            Sofa.Core.UI.Msg.AppTitle = "VaultMigrate";
        }

        /// <summary>Makine+ürün için tek lisans örneği; ilk erişimde değerlendirilir ve gerekirse arka planda yenilenir.</summary>
        public static Sofa.Core.Licensing.LicenseManager License
        {
            get
            {
                if (_license != null) return _license;
                // Cached before Evaluate runs, so if evaluation throws, the unevaluated instance
                // is still returned and later accesses never retry it.
                _license = Sofa.Core.Licensing.LicenseManager.ForMachine(Family, Version);
                try { _license.Evaluate(); _license.RefreshInBackgroundIfDue(); }
                catch (Exception ex) { Sofa.Core.Logging.Log.Error("Lisans değerlendirilemedi", ex); }
                return _license;
            }
        }
    }
}
