using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using Sofa.Core.Localization;
using Sofa.Core.Util;
using VaultMigrate.Engine;
using Xunit;

namespace VaultMigrate.Tests
{
    /// <summary>Check list (ListReader.Read) and the Settings job (save, load, export, import, validate).</summary>
    public class ListAndSettingsTests
    {
        /// <summary>A one-sheet xlsx ("Parts"); a cell that parses as a number is written as a number.</summary>
        private static void Xlsx(string path, params string[][] rows)
        {
            // A value that parses as a number becomes a numeric cell, so "123" reaches the reader
            // as a number and ItemZeroPad 5 turns it into "00123".
            string Cell(string v) => double.TryParse(v, out _) ? "<c><v>" + v + "</v></c>"
                : "<c t=\"inlineStr\"><is><t>" + SecurityElement.Escape(v) + "</t></is></c>";
            // This is the least package the reader needs. The one sheet is named "Parts", so
            // SheetName "Missing" falls back to it and is reported.
            var parts = new[]
            {
                ("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>"),
                ("_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>"),
                ("xl/workbook.xml", "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"Parts\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>"),
                ("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>"),
                ("xl/worksheets/sheet1.xml", "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>"
                    + string.Concat(rows.Select(r => "<row>" + string.Concat(r.Select(Cell)) + "</row>")) + "</sheetData></worksheet>"),
            };
            // ZipArchiveMode.Create fails on an existing file, so each path may be written once
            // per sandbox.
            using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
            foreach (var (name, xml) in parts)
                using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(xml);
        }

        [Fact]
        public void CheckList_Xlsx_RowsTargetsAndProblems_AndCsv()
        {
            using var sb = new Sandbox();
            var s = sb.Settings();
            // Columns can be named by header text ("Item") or by letter ("B", "C"). The template
            // below mixes both: {Customer} and {D} both give "ACME".
            s.ItemColumn = "Item"; s.FolderNameColumn = "B"; s.TargetPathColumn = "C";
            s.ItemZeroPad = 5;
            s.SheetName = "Missing";
            s.RowFolderTemplate = "{Customer}-{FolderName}-{D}";
            // The shorter prefix is added first. Row 4 still maps to "Spec", so the longest
            // matching prefix wins, not the first one added.
            s.PrefixMaps.Add(new PrefixMap { From = @"C:\Projects", To = "Proj" });
            s.PrefixMaps.Add(new PrefixMap { From = @"C:\Projects\Special", To = "Spec" });
            s.ExtraColumns.Add(new ExtraColumn { Column = "Weight", Kind = ExtraKind.Property, Name = "W" });
            string xlsx = sb.Root + "\\list.xlsx";
            // Row 3 is empty in every cell and is dropped. Row 6 has data but no item, so it is
            // kept with a problem. Rows count from 1, with the header as row 1.
            Xlsx(xlsx,
                new[] { "Item", "Folder", "Path", "Customer" },
                new[] { "123", "Frame", @"C:\Projects\P1", "ACME" },
                new[] { "", "", "", "" },
                new[] { "A-2", "Lid", @"C:\Projects\Special\X", "ACME" },
                new[] { "A-2", "Lid", @"C:\Projects\Special\X", "ACME" },
                new[] { "", "Empty", "", "ACME" });

            var rows = ListReader.Read(xlsx, s, out var problems);

            Assert.Equal(new[] { "00123", "A-2", "A-2", "" }, rows.Select(e => e.ItemNo));
            // The numbers are sheet rows, not list positions, so the skipped row 3 leaves a gap.
            Assert.Equal(new[] { 2, 4, 5, 6 }, rows.Select(e => e.Row));
            Assert.Equal(sb.T(@"Proj\P1\ACME-Frame-ACME"), rows[0].TargetFolderFullPath);
            Assert.Equal(sb.T(@"Spec\X\ACME-Lid-ACME"), rows[1].TargetFolderFullPath);
            Assert.True(rows[0].IsValid);
            // The duplicate is flagged on the later row and names both rows.
            Assert.Contains(L.F("VM.Prob.Duplicate", "A-2", "4, 5"), rows[2].Problems);
            Assert.Contains(L.T("VM.Prob.ItemEmpty"), rows[3].Problems);
            // An unknown extra column or sheet is a list-level problem, not one tied to a row.
            Assert.Contains(L.F("VM.Prob.ColumnUnknown", "Weight"), problems);
            Assert.Contains(L.F("VM.Prob.SheetMissing", "Missing", "Parts"), problems);

            // Default sandbox settings use columns A, B and C. The relative path "Sub" goes under
            // the target root, and the folder name goes after it.
            var csv = ListReader.Read(sb.List("A100;Alpha;Sub"), sb.Settings(), out var csvProblems);
            Assert.Empty(csvProblems);
            Assert.Equal(sb.T(@"Sub\Alpha"), csv.Single().TargetFolderFullPath);
        }

        [Fact]
        public void Settings_SaveLoad_ExportWithoutKey_ImportKeepsKey()
        {
            using var sb = new Sandbox();
            // Save writes the user's real settings file. It is backed up here and restored in
            // finally, so running the test leaves it as it was.
            string file = Path.Combine(AppPaths.RoamingData, "VaultMigrate", MigrationSettings.StoreName + ".json");
            string saved = File.Exists(file) ? File.ReadAllText(file) : null;
            try
            {
                var s = sb.Settings(withKey: true);
                s.PrefixMaps.Add(new PrefixMap { From = @"C:\Projects\", To = "/Proj/" });
                s.DuplicateTargets = DuplicateTargetMode.Rename;
                s.Save();
                var loaded = MigrationSettings.Load();
                Assert.Equal(sb.Target, loaded.TargetVaultRoot);
                Assert.Equal(DuplicateTargetMode.Rename, loaded.DuplicateTargets);
                // The trailing separators and slashes of the map are gone after the round trip.
                Assert.Equal(@"C:\Projects", loaded.PrefixMaps.Single().From);
                Assert.Equal("Proj", loaded.PrefixMaps.Single().To);
                // The key comes back readable, although what is stored is DmKeyProtected.
                Assert.Equal(Sandbox.DmKey, loaded.DmLicenseKey);

                string profile = sb.Root + "\\profile.json";
                loaded.ExportProfile(profile);
                // The exported profile must not carry the protected key.
                Assert.DoesNotContain(loaded.DmKeyProtected, File.ReadAllText(profile));
                var other = new MigrationSettings { DmLicenseKey = "OTHER-KEY" };
                // Import takes everything from the profile but keeps the key of the settings
                // passed in.
                var imported = MigrationSettings.ImportProfile(profile, other);
                Assert.Equal(sb.Target, imported.TargetVaultRoot);
                Assert.Equal("OTHER-KEY", imported.DmLicenseKey);
            }
            finally
            {
                // When there was no file before, the one the test made is deleted.
                if (saved != null) File.WriteAllText(file, saved); else File.Delete(file);
            }
        }

        [Fact]
        public void Settings_Validate_NamesEachMissingPiece()
        {
            using var sb = new Sandbox();
            var empty = new MigrationSettings().Validate(forApply: false);
            Assert.Contains(L.T("VM.Val.SourceRoot"), empty);
            Assert.Contains(L.T("VM.Val.TargetRoot"), empty);

            var s = sb.Settings();
            // Without a key, a vault source passes preview and fails only for apply.
            Assert.Empty(s.Validate(forApply: false));
            Assert.Equal(new[] { L.T("VM.Val.DmKey") }, s.Validate(forApply: true));
            s.SourceKind = SourceKind.Disk;
            // A disk source needs the key even for preview.
            Assert.Equal(new[] { L.T("VM.Val.DmKeyDisk") }, s.Validate(forApply: false));
            s.DmLicenseKey = Sandbox.DmKey;
            Assert.Empty(s.Validate(forApply: true));

            s.PartLibraryPath = "";
            s.PartsLayout = PartsLayout.ByProject;
            s.TargetVaultRoot = sb.Source;
            // Both problems appear, in this order: the target equals the source, and ByProject
            // needs a part library path.
            Assert.Equal(new[] { L.T("VM.Val.SameRoot"), L.T("VM.Val.PartLibrary") }, s.Validate(forApply: true));
            s.TargetVaultRoot = sb.Root + "\\nowhere";
            Assert.Contains(L.F("VM.Val.TargetRootMissing", s.TargetVaultRoot), s.Validate(forApply: false));
            // checkDisk false skips the test that the target root exists.
            Assert.DoesNotContain(L.F("VM.Val.TargetRootMissing", s.TargetVaultRoot), s.Validate(forApply: false, checkDisk: false));
        }
    }
}
