// Replaces the maker's Sofa.Core library: {Name} / {Name:arg} token templates.
using System;
using System.Text.RegularExpressions;
using Sofa.Core.Localization;

namespace Sofa.Core.Text
{
    public static class TokenTemplate
    {
        private static readonly Regex Token = new Regex(@"\{([^{}:]+)(?::([^{}]*))?\}");

        /// <summary>
        /// Replaces each {Name} / {Name:arg} with resolve(name, arg). When resolve answers null, {Date} and
        /// {Date:format} give the current time (format "g" by default); any other token stays as written.
        /// </summary>
        public static string Render(string template, Func<string, string, string> resolve)
        {
            if (template == null) return "";
            return Token.Replace(template, m =>
            {
                string name = m.Groups[1].Value;
                string arg = m.Groups[2].Success ? m.Groups[2].Value : null;
                string value = resolve?.Invoke(name, arg);
                if (value != null) return value;
                if (!name.Trim().Equals("Date", StringComparison.OrdinalIgnoreCase)) return m.Value;
                try { return DateTime.Now.ToString(string.IsNullOrEmpty(arg) ? "g" : arg, L.Culture); }
                catch (FormatException) { return m.Value; }
            });
        }
    }
}
