using System;
using System.Linq;
using Sofa.Core.Localization;
using Sofa.Core.Text;

namespace VaultMigrate.Engine
{
    /// <summary>
    /// Decides each row's target folder: base folder from the row's target path (prefix maps, longest From wins)
    /// + the row folder rendered from RowFolderTemplate. Also the Toolbox and path-length rules.
    /// </summary>
    public sealed class TargetPathResolver
    {
        private readonly MigrationSettings _s;

        public TargetPathResolver(MigrationSettings s) { _s = s; }

        /// <summary>An all-digit item shorter than pad gets its leading zeros back (Excel drops them).</summary>
        public static string PadItem(string item, int pad)
        {
            // Only all-digit items are padded: "123" with pad 6 gives "000123", while "A12" is
            // unchanged. null gives "".
            if (string.IsNullOrEmpty(item) || pad <= 0 || item.Length >= pad || !item.All(char.IsDigit)) return item ?? "";
            return item.PadLeft(pad, '0');
        }

        /// <summary>List row: fills RowFolder, TargetFolderFullPath and the row's problems.</summary>
        public void Resolve(MigrationEntry e)
        {
            // Problems are recorded, but resolution still goes on so that the report shows a
            // target for every row.
            if (string.IsNullOrWhiteSpace(e.ItemNo)) e.Problems.Add(L.T("VM.Prob.ItemEmpty"));
            else if (!PathSafe.IsValidFileName(e.ItemNo)) e.Problems.Add(L.F("VM.Prob.InvalidName", PathSafe.DescribeInvalidChars(e.ItemNo)));

            string root = PathSafe.Normalize(_s.TargetVaultRoot);
            string raw = PathSafe.Normalize(e.RawTargetPath);
            string baseFolder = root;
            // A relative target path is taken as relative to the target root; an empty one leaves
            // the root.
            if (raw.Length > 0 && !PathSafe.IsRooted(raw)) baseFolder = PathSafe.Combine(root, raw);
            else if (raw.Length > 0)
            {
                // Sorting again here gives longest-From-wins even if the maps were never
                // normalised.
                var map = _s.PrefixMaps.Where(m => PathSafe.ToRelative(m.From, raw) != null)
                    .OrderByDescending(m => PathSafe.Normalize(m.From).Length).FirstOrDefault();
                // Example: root "C:\V", map "P:\Old" to "New", raw "P:\Old\A\B" gives
                // "C:\V\New\A\B".
                if (map != null) baseFolder = PathSafe.Combine(PathSafe.Combine(root, map.To), PathSafe.ToRelative(map.From, raw));
                else if (PathSafe.ToRelative(root, raw) != null) baseFolder = raw;
                else e.Problems.Add(L.F("VM.Prob.NoPrefix", raw));
            }
            e.RowFolder = RowFolder(e);
            e.TargetFolderFullPath = PathSafe.Combine(baseFolder, e.RowFolder);
        }

        /// <summary>Folder mode: target root + FolderModeTargetBase + (Mirror: relative folder) + row folder.</summary>
        public void ResolveFolderEntry(MigrationEntry e, string rel)
        {
            string folder = PathSafe.Combine(PathSafe.Normalize(_s.TargetVaultRoot), _s.FolderModeTargetBase);
            if (_s.FolderModeLayout == FolderLayout.Mirror) folder = PathSafe.Combine(folder, rel);
            e.RowFolder = RowFolder(e);
            e.TargetFolderFullPath = PathSafe.Combine(folder, e.RowFolder);
        }

        // {FolderName}, {Item}, a column letter or a header name; {Date:...} from TokenTemplate.
        private string RowFolder(MigrationEntry e)
        {
            string text = TokenTemplate.Render(_s.RowFolderTemplate, (name, arg) =>
            {
                if (string.Equals(name, "FolderName", StringComparison.OrdinalIgnoreCase)) return e.FolderName;
                if (string.Equals(name, "Item", StringComparison.OrdinalIgnoreCase)) return e.ItemNo;
                string v;
                // Cells are checked before Headers, so a column letter wins over a header with the
                // same text.
                if (e.Cells.TryGetValue(name, out v) || e.Headers.TryGetValue(name, out v)) return v.Trim();
                return null;
            });
            // Sanitising the rendered text turns any '\' or '/' into '_', so the template always
            // yields a single folder level.
            return PathSafe.SanitizeName(text);
        }

        public bool IsUnderToolbox(string path)
        {
            string p = PathSafe.Normalize(path);
            if (p.Length == 0) return false;
            return _s.ToolboxPrefixes.Any(x => PathSafe.ToRelative(x, p) != null)
                || _s.ToolboxContains.Any(x => p.IndexOf(x.Replace('/', '\\'), StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// The limit counts characters of the full path; null counts as length 0.
        /// </summary>
        public bool IsTooLong(string fullPath) { return (fullPath ?? "").Length > _s.MaxPathLength; }
    }
}
