/*
 * Reads a part list from a spreadsheet file and turns each non-blank data row into a
 * MigrationEntry with its item number padded, its raw cells and header values kept, its extra
 * values collected and its target path resolved. Read only chooses the sheet and hands the raw
 * rows to FromRows, which finds the configured columns by header text or by column letter or
 * number through ColumnIndex. Problems with the list as a whole are added to listProblems and do
 * not stop parsing; only a missing file throws. Problems with one item, such as a repeated item
 * key, go into that entry's own Problems.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sofa.Core.Excel;
using Sofa.Core.Localization;

namespace VaultMigrate.Engine
{
    // Parses an existing .xlsx part list file (see Sofa.Core.Excel.XlsxReader).
    public static class ListReader
    {
        public static List<MigrationEntry> Read(string path, MigrationSettings s, out List<string> listProblems)
        {
            listProblems = new List<string>();
            if (!File.Exists(path))
                throw new FileNotFoundException(L.F("VM.Prob.ListMissing", path), path);

            // The sheet name stays null for other extensions, for a blank SheetName setting, or
            // when the named sheet is not found, and is passed on as null.
            string sheetName = null;
            string ext = PathSafe.ExtensionLower(path);
            if (ext == ".xlsx" || ext == ".xlsm")
            {
                List<string> sheets = XlsxReader.SheetNames(path);
                if (sheets.Count == 0) listProblems.Add(L.T("VM.Prob.NoSheets"));
                if (!string.IsNullOrWhiteSpace(s.SheetName))
                {
                    // The sheet is matched case-insensitively, but the name is taken in the
                    // workbook's own spelling.
                    sheetName = sheets.FirstOrDefault(n => n.Equals(s.SheetName, StringComparison.OrdinalIgnoreCase));
                    if (sheetName == null)
                        listProblems.Add(L.F("VM.Prob.SheetMissing", s.SheetName, string.Join(", ", sheets)));
                }
            }
            return FromRows(XlsxReader.Read(path, sheetName), s, listProblems);
        }

        /// <summary>Converts raw rows into the list using the settings.</summary>
        public static List<MigrationEntry> FromRows(List<string[]> rows, MigrationSettings s, List<string> listProblems)
        {
            var entries = new List<MigrationEntry>();
            var resolver = new TargetPathResolver(s);
            // HeaderRow is 1-based and zero or negative values clamp to the first row. For
            // example, HeaderRow 3 gives index 2, so the loop starts at index 3 and that row gets
            // Row 4.
            int headerIdx = Math.Max(0, s.HeaderRow - 1);
            // If the header row is absent or null, the header is empty and columns can only be
            // found by letter or number.
            string[] header = rows.Count > headerIdx ? (rows[headerIdx] ?? new string[0]) : new string[0];

            int colItem = ColumnIndex(s.ItemColumn, header);
            int colFolder = ColumnIndex(s.FolderNameColumn, header);
            int colPath = ColumnIndex(s.TargetPathColumn, header);
            // A missing item column is always reported. Folder and path columns are reported only
            // when they are set. An unresolved column stays -1, and Cell returns "" for it.
            if (colItem < 0) listProblems.Add(L.F("VM.Prob.ColumnUnknown", s.ItemColumn));
            if (!string.IsNullOrWhiteSpace(s.FolderNameColumn) && colFolder < 0) listProblems.Add(L.F("VM.Prob.ColumnUnknown", s.FolderNameColumn));
            if (!string.IsNullOrWhiteSpace(s.TargetPathColumn) && colPath < 0) listProblems.Add(L.F("VM.Prob.ColumnUnknown", s.TargetPathColumn));

            // Extra columns are resolved once. The ones that cannot be found are reported here and
            // then left out for every row.
            var extras = s.ExtraColumns.Select(x => new { Col = x, Idx = ColumnIndex(x.Column, header) }).ToList();
            foreach (var bad in extras.Where(x => x.Idx < 0))
                listProblems.Add(L.F("VM.Prob.ColumnUnknown", bad.Col.Column));

            for (int r = headerIdx + 1; r < rows.Count; r++)
            {
                string[] row = rows[r] ?? new string[0];
                string item = Cell(row, colItem);
                string folder = Cell(row, colFolder);
                string path = Cell(row, colPath);
                // A row is dropped only when item, folder and path are all blank, so a row that
                // has only extra values produces no entry.
                if (string.IsNullOrWhiteSpace(item) && string.IsNullOrWhiteSpace(folder) && string.IsNullOrWhiteSpace(path))
                    continue; // blank row — no entry

                var entry = new MigrationEntry
                {
                    Row = r + 1,
                    ItemNo = TargetPathResolver.PadItem(item.Trim(), s.ItemZeroPad),
                    FolderName = folder.Trim(),
                    RawTargetPath = path.Trim(),
                };
                // Every raw cell by its column letter, and every header by its own name.
                for (int c = 0; c < row.Length; c++)
                {
                    entry.Cells[XlsxSheet.ColName(c)] = row[c] ?? "";
                    string h = c < header.Length ? (header[c] ?? "").Trim() : "";
                    // Blank header cells are not recorded. When the same header text appears
                    // twice, the first column's value is kept.
                    if (h.Length > 0 && !entry.Headers.ContainsKey(h)) entry.Headers[h] = row[c] ?? "";
                }
                foreach (var x in extras.Where(x => x.Idx >= 0))
                    entry.ExtraValues.Add(new ExtraValue { Kind = x.Col.Kind, Name = x.Col.Name, Value = Cell(row, x.Idx).Trim() });
                // The key comes from the padded item number, so item numbers that differ only in
                // zero padding can collide in MarkDuplicates.
                entry.ItemKey = MigrationEntry.NormalizeItemKey(entry.ItemNo);
                resolver.Resolve(entry);
                entries.Add(entry);
            }
            // Duplicates are marked after every row has been read, so each repeated entry can list
            // all the rows that share its key.
            MarkDuplicates(entries);
            if (entries.Count == 0) listProblems.Add(L.T("VM.Prob.NoRows"));
            return entries;
        }

        public static void MarkDuplicates(List<MigrationEntry> entries)
        {
            // Entries with an empty key are never counted as duplicates. If rows 4 and 9 share a
            // key, both entries get a problem that lists "4, 9".
            foreach (var group in entries.Where(e => !string.IsNullOrEmpty(e.ItemKey)).GroupBy(e => e.ItemKey).Where(g => g.Count() > 1))
            {
                string rows = string.Join(", ", group.Select(e => e.Row));
                foreach (var e in group)
                    e.Problems.Add(L.F("VM.Prob.Duplicate", e.ItemNo, rows));
            }
        }

        private static string Cell(string[] row, int idx) => idx >= 0 && idx < row.Length ? (row[idx] ?? "") : "";

        /// <summary>
        /// Resolves a column setting to a 0-based index, trying the visible header text first (exact,
        /// case-insensitive) and only falling back to <see cref="ColumnNumber"/>'s number/letter parsing
        /// when no header cell matches. Returns -1 for a blank or unresolvable setting.
        /// </summary>
        public static int ColumnIndex(string spec, string[] header)
        {
            if (string.IsNullOrWhiteSpace(spec)) return -1;
            string wanted = spec.Trim();
            if (header != null)
            {
                for (int c = 0; c < header.Length; c++)
                    if (string.Equals((header[c] ?? "").Trim(), wanted, StringComparison.OrdinalIgnoreCase))
                        return c;
            }
            // A header text match wins over letter parsing. For example, a spec of "B" that
            // matches header text in the fifth column gives 4, not 1.
            int number = ColumnNumber(wanted, 0);
            return number > 0 ? number - 1 : -1;
        }

        /// <summary>
        /// Resolves a column reference - letters (F, AB) or a 1-based number (6) - to a 1-based column
        /// number. <paramref name="fallback"/> is returned for blank or unparseable input.
        /// </summary>
        public static int ColumnNumber(string letterOrNumber, int fallback)
        {
            if (string.IsNullOrWhiteSpace(letterOrNumber)) return fallback;
            string t = letterOrNumber.Trim().ToUpperInvariant();
            // A plain number is taken as 1-based. "6" gives 6, while "0" or "-2" give the
            // fallback.
            if (int.TryParse(t, out int n)) return n > 0 ? n : fallback;
            if (t.Length > 3) return fallback;

            int v = 0;
            foreach (char ch in t)
            {
                if (ch < 'A' || ch > 'Z') return fallback;
                // Letters are read as base 26 with A=1. "AB" gives 1*26+2=28, and the three-letter
                // limit caps the result at "ZZZ" = 18278.
                v = v * 26 + (ch - 'A' + 1);
            }
            return v > 0 ? v : fallback;
        }
    }
}
