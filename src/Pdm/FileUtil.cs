/*
 * Best-effort file helpers. Each one swallows every exception, so callers get a neutral result
 * such as no action, false or 0 instead of an error.
 */
using System.IO;

namespace VaultMigrate.Pdm
{
    internal static class FileUtil
    {
        /// <summary>
        /// Only the ReadOnly flag is removed and all other attributes are kept; a missing path is
        /// skipped.
        /// </summary>
        public static void ClearReadOnly(string path)
        {
            try
            {
                if (!File.Exists(path)) return;
                FileAttributes a = File.GetAttributes(path);
                if ((a & FileAttributes.ReadOnly) != 0)
                    File.SetAttributes(path, a & ~FileAttributes.ReadOnly);
            }
            catch { }
        }

        public static bool IsNonEmptyFile(string path)
        {
            try { var fi = new FileInfo(path); return fi.Exists && fi.Length > 0; }
            catch { return false; }
        }

        public static long Size(string path)
        {
            try { var fi = new FileInfo(path); return fi.Exists ? fi.Length : 0L; }
            catch { return 0L; }
        }

        /// <summary>
        /// ReadOnly is cleared first because File.Delete throws on read-only files.
        /// </summary>
        public static void TryDeleteFile(string path)
        {
            try { if (File.Exists(path)) { ClearReadOnly(path); File.Delete(path); } }
            catch { }
        }

        /// <summary>
        /// Deletes the directory and everything in it; a null or empty path is ignored.
        /// </summary>
        public static void TryDeleteDir(string dir)
        {
            try { if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir)) Directory.Delete(dir, true); }
            catch { }
        }
    }
}
