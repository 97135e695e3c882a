using System;
using System.Linq;

namespace VaultMigrate.Engine
{
    /// <summary>
    /// Plain string helpers for Windows paths. Deliberately no reliance on Uri or string
    /// normalisation that can mangle characters (the safe-path rule).
    /// </summary>
    public static class PathSafe
    {
        /// <summary>
        /// Both separators are accepted throughout, so paths given with '/' are handled the same as
        /// with '\'.
        /// </summary>
        static readonly char[] Separators = { '\\', '/' };

        public static string Extension(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            int sep = path.LastIndexOfAny(Separators);
            int dot = path.LastIndexOf('.');
            // The dot must come after the last separator, so a dot in a folder name is not an
            // extension: "C:\a.b\file" gives "", "x.tar.gz" gives ".gz". A leading dot counts
            // here: ".cfg" gives ".cfg".
            return (dot > sep && dot >= 0) ? path.Substring(dot) : "";
        }

        public static string ExtensionLower(string path) => Extension(path).ToLowerInvariant();

        public static string FileName(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            int sep = path.LastIndexOfAny(Separators);
            // A path ending in a separator gives "", and a path with no separator is returned
            // whole.
            return sep < 0 ? path : path.Substring(sep + 1);
        }

        public static string FileNameWithoutExtension(string path)
        {
            string fn = FileName(path);
            int dot = fn.LastIndexOf('.');
            // dot > 0 keeps a leading-dot name such as ".cfg" whole, unlike Extension, which
            // returns ".cfg" for it.
            return dot > 0 ? fn.Substring(0, dot) : fn;
        }

        public static string DirectoryName(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            int sep = path.LastIndexOfAny(Separators);
            // A separator at index 0 ("\file") gives "" rather than "\".
            return sep > 0 ? path.Substring(0, sep) : "";
        }

        /// <summary>root + relative, separator handled. Never Uri.</summary>
        public static string Combine(string a, string b)
        {
            if (string.IsNullOrEmpty(a)) return b ?? "";
            if (string.IsNullOrEmpty(b)) return a;
            // The joint is always one backslash whatever either side holds: ("C:\v\", "/a") gives
            // "C:\v\a".
            return a.TrimEnd('\\', '/') + "\\" + b.TrimStart('\\', '/');
        }

        /// <summary>True if path is absolute: drive letter or UNC.</summary>
        public static bool IsRooted(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            if (path.Length >= 2 && path[1] == ':' && char.IsLetter(path[0])) return true;   // C:...
            if (path.StartsWith(@"\\") || path.StartsWith("//")) return true;                 // UNC
            return false;                                                                      // '\' or '/' alone is not absolute
        }

        /// <summary>Normalise separators + trailing separators for comparison.</summary>
        public static string Normalize(string p)
        {
            if (string.IsNullOrWhiteSpace(p)) return "";
            // A drive root loses its separator too: "C:\" becomes "C:". Both sides of a comparison
            // must go through here.
            return p.Trim().Replace('/', '\\').TrimEnd('\\');
        }

        /// <summary>
        /// Relative path of fullPath inside root, or null if not under root.
        /// Comparison is case-insensitive (Windows).
        /// </summary>
        public static string ToRelative(string root, string fullPath)
        {
            if (string.IsNullOrWhiteSpace(fullPath) || string.IsNullOrWhiteSpace(root)) return null;
            string r = Normalize(root);
            string f = Normalize(fullPath);
            if (f.Equals(r, StringComparison.OrdinalIgnoreCase)) return "";
            // Requiring the separator after the root keeps "C:\v" from matching "C:\vault2\x".
            if (!f.StartsWith(r + "\\", StringComparison.OrdinalIgnoreCase)) return null;
            // Example: root "C:\v", path "c:/V/a/b.txt" gives "a\b.txt". The casing comes from the
            // path, not the root.
            return f.Substring(r.Length + 1);
        }

        /// <summary>Replace characters Windows forbids in file names with '_'.</summary>
        public static string SanitizeName(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "";
            string s = new string(raw.Trim().Select(c => IsInvalidNameChar(c) ? '_' : c).ToArray());
            // Trailing dots and spaces are removed after replacement, so a name of only dots
            // becomes "".
            return s.TrimEnd('.', ' ');
        }

        const string InvalidNameChars = "<>:\"/\\|?*";

        /// <summary>
        /// Values 0 to 31 are the control characters.
        /// </summary>
        static bool IsInvalidNameChar(char c) => c < 32 || InvalidNameChars.IndexOf(c) >= 0;

        static bool HasInvalidEnd(string name) => name.EndsWith(".") || name.EndsWith(" ");

        /// <summary>Windows file-name rules whatever the OS: not blank, no forbidden or control characters,
        /// no trailing dot or space.</summary>
        public static bool IsValidFileName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            return !name.Any(IsInvalidNameChar) && !HasInvalidEnd(name);
        }

        /// <summary>What makes a name invalid, for messages: the offending characters.</summary>
        public static string DescribeInvalidChars(string name)
        {
            var bad = (name ?? "").Where(IsInvalidNameChar).Distinct()
                .Select(c => c < 32 ? "0x" + ((int)c).ToString("X2") : "'" + c + "'").ToList();
            // A bad last character is listed on its own, marked "(end)", even when it is an
            // ordinary character.
            if (!string.IsNullOrEmpty(name) && HasInvalidEnd(name)) bad.Add("'" + name[name.Length - 1] + "' (end)");
            // With nothing specific to list (for example a blank name), the whole name is shown in
            // quotes.
            return bad.Count > 0 ? string.Join(" ", bad) : "\"" + name + "\"";
        }
    }
}
