using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace VaultMigrate.Engine
{
    /// <summary>The DM key is stored only protected (DPAPI, current user).</summary>
    public static class SecretProtector
    {
        public static string Protect(string plain)
        {
            if (string.IsNullOrEmpty(plain)) return "";
            // CurrentUser scope means only the same Windows user can unprotect it. Base64 lets the
            // bytes be stored as a settings string.
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser));
        }

        /// <summary>"" when empty or unreadable.</summary>
        public static string Unprotect(string protectedText)
        {
            if (string.IsNullOrEmpty(protectedText)) return "";
            // Any failure, such as bad Base64 or a blob from another user, gives "", the same as
            // no key.
            try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedText), null, DataProtectionScope.CurrentUser)); }
            catch { return ""; }
        }

        /// <summary>The key without whitespace, line breaks or surrounding quotes.</summary>
        public static string CleanKey(string raw)
        {
            // Whitespace is removed everywhere, not only at the ends, before the outer quotes:
            // "\"AB CD\"" becomes "ABCD".
            return new string((raw ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()).Trim('"', '\'');
        }
    }
}
