// Replaces the maker's Sofa.Core library: list files (xlsx/xlsm/xls, csv/txt) read through ExcelDataReader.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using ExcelDataReader;

namespace Sofa.Core.Excel
{
    public static class XlsxReader
    {
        /// <summary>The workbook's sheet names, in order (one unnamed sheet for a delimited text file).</summary>
        public static List<string> SheetNames(string path)
        {
            var names = new List<string>();
            Open(path, r => { do names.Add(r.Name ?? ""); while (r.NextResult()); });
            return names;
        }

        /// <summary>Cell texts of the named sheet (the first sheet when the name is null); empty cells are "".</summary>
        public static List<string[]> Read(string path, string sheetName)
        {
            var rows = new List<string[]>();
            Open(path, r =>
            {
                while (sheetName != null && !string.Equals(r.Name, sheetName, StringComparison.OrdinalIgnoreCase))
                    if (!r.NextResult()) throw new ArgumentException("Sheet not found: " + sheetName);
                while (r.Read())
                {
                    var row = new string[r.FieldCount];
                    for (int c = 0; c < row.Length; c++) row[c] = Text(r.GetValue(c));
                    rows.Add(row);
                }
            });
            return rows;
        }

        private static void Open(string path, Action<IExcelDataReader> use)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                string ext = Path.GetExtension(path).ToLowerInvariant();
                using (var reader = ext == ".csv" || ext == ".txt"
                    ? ExcelReaderFactory.CreateCsvReader(stream, new ExcelReaderConfiguration
                        { AutodetectSeparators = new[] { ',', ';', '\t', '|' }, FallbackEncoding = TextEncoding(path) })
                    : ExcelReaderFactory.CreateReader(stream))
                    use(reader);
            }
        }

        /// <summary>A text file without a BOM: UTF-8 when its bytes are valid UTF-8, else the system's ANSI code page (Excel's "CSV").</summary>
        private static Encoding TextEncoding(string path)
        {
            try { new UTF8Encoding(false, true).GetString(File.ReadAllBytes(path)); return Encoding.UTF8; }
            catch (DecoderFallbackException) { return Encoding.Default; }
        }

        /// <summary>Whole numbers without ".0", other numbers with the invariant culture.</summary>
        private static string Text(object v)
        {
            if (v is double d)
                return d == Math.Floor(d) && Math.Abs(d) < 1e15 ? d.ToString("0", CultureInfo.InvariantCulture)
                                                                 : d.ToString(CultureInfo.InvariantCulture);
            return Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";
        }
    }

    public static class XlsxSheet
    {
        /// <summary>Column letters of a 0-based index: 0 → A, 25 → Z, 26 → AA.</summary>
        public static string ColName(int zeroBased)
        {
            string s = "";
            for (int n = zeroBased + 1; n > 0; n = (n - 1) / 26) s = (char)('A' + (n - 1) % 26) + s;
            return s;
        }
    }
}
