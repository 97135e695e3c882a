// Replaces the maker's Sofa.Core library: texts from registered resources, by key.
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Resources;

namespace Sofa.Core.Localization
{
    /// <summary>Looks a key up in the registered resources, in the order they were registered.</summary>
    public static class L
    {
        private static readonly List<ResourceManager> _sets = new List<ResourceManager>();

        static L() { Register(typeof(L).Assembly, "Sofa.Core.Texts"); }

        public static CultureInfo Culture => CultureInfo.CurrentUICulture;

        public static void Register(Assembly assembly, string baseName)
        {
            lock (_sets) _sets.Add(new ResourceManager(baseName, assembly));
        }

        /// <summary>The text of the key; the key itself when no registered resource has it.</summary>
        public static string T(string key)
        {
            ResourceManager[] sets;
            lock (_sets) sets = _sets.ToArray();
            foreach (var rm in sets)
            {
                string s = null;
                try { s = rm.GetString(key, Culture); } catch (MissingManifestResourceException) { }
                if (s != null) return s;
            }
            return key;
        }

        public static string F(string key, params object[] args) => string.Format(Culture, T(key), args);

        /// <summary>The Turkish text under a Turkish UI culture, else the English one.</summary>
        public static string Pick(string tr, string en) => Culture.TwoLetterISOLanguageName == "tr" ? tr : en;
    }
}
