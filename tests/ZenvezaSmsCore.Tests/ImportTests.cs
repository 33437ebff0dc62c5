/*
 * Exercises ContactImporter and PresetMatcher against throwaway CSV and XLSX files written into a
 * per-instance temporary directory, which Dispose removes. Most tests follow the same path: write
 * a file, list its sheets, preview it, then import it with column mappings. They then check the
 * phones, field keys, row counters and warnings that come back. Theories pin the static helpers
 * for number parsing and column letter conversion. The last two tests pin how saved presets are
 * ranked against a sheet's headers and then applied to it.
 */
using System.Text;
using ClosedXML.Excel;
using Zenveza.Sms.Core.Contacts;

namespace Zenveza.Sms.Core.Tests;

public sealed class ImportTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own directory and the fixed
    /// file name in WriteCsv never clashes between tests.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("zenveza-import-").FullName;
    private readonly ContactImporter _importer = new();

    /// <summary>
    /// The recursive delete removes every file the test wrote; xUnit calls Dispose after each test.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Always writes list.csv, so a second call in one test overwrites the first file. The default
    /// UTF8Encoding(true) writes a byte order mark; the 1251 test passes its own encoding instead.
    /// </summary>
    private string WriteCsv(string text, Encoding? encoding = null)
    {
        var path = Path.Combine(_dir, "list.csv");
        File.WriteAllText(path, text, encoding ?? new UTF8Encoding(true));
        return path;
    }

    /// <summary>
    /// The sheet name "list" matches what GetSheetNames reports for list.csv in the first test, so
    /// a CSV's only sheet is named after its file without the extension.
    /// </summary>
    private ImportResult ImportCsv(string text, params ColumnMapping[] mappings) =>
        _importer.Import(WriteCsv(text), new ImportOptions { SheetName = "list", Mappings = mappings });

    [Fact]
    public void Csv_file_becomes_contacts_with_header_keys_and_a_bad_phone_warning()
    {
        // Three data rows under a header: a plain number, one with +976 and a space, and a
        // five-digit value that cannot be a phone. The quoted amount keeps its commas inside one
        // field.
        var path = WriteCsv("Утас,Нэр,Дүн\r\n99112233,Болд,\"1,234,500\"\r\n+976 88112233,Сараа,2000\r\n12345,Дорж,10\r\n");

        var sheet = Assert.Single(_importer.GetSheetNames(path));
        // maxRows: 2 caps the returned rows, yet LastRow still reports 4, the file's last row
        // counting the header, while FirstRow is 1.
        var preview = _importer.Preview(path, sheet, maxRows: 2);
        var result = _importer.Import(path, new ImportOptions
        {
            SheetName = sheet,
            Mappings = [new("A", ColumnRole.Phone), new("B", ColumnRole.Text), new("C", ColumnRole.Number)],
        });

        Assert.Equal("list", sheet);
        Assert.Equal(["A", "B", "C"], preview.Columns);
        Assert.Equal((2, 1, 4), (preview.Rows.Count, preview.FirstRow, preview.LastRow));
        // Row 4's '12345' yields no contact. RowsRead counts the three data rows and
        // RowsWithoutPhone counts that one row. The single warning names the row number and the
        // raw value.
        Assert.Equal(["99112233", "88112233"], result.Contacts.Select(c => c.Phone));
        Assert.Equal((3, 1), (result.RowsRead, result.RowsWithoutPhone));
        Assert.Contains("Мөр 4: '12345'", Assert.Single(result.Warnings));
        var bold = result.Contacts[0];
        // Each Text or Number field can be reached by its header text and by its column letter,
        // and the lookup ignores case ("дүн" finds "Дүн"). Row is the file row, so the first row
        // under the header is 2. A plain "2000" comes back grouped as "2,000", while an already
        // grouped "1,234,500" is unchanged.
        Assert.Equal(("Болд", "Болд", "1,234,500", 2), (bold["Нэр"], bold["B"], bold["дүн"], bold.Row));
        Assert.Equal("2,000", result.Contacts[1]["Дүн"]);
    }

    [Fact]
    public void Xlsx_sheet_is_read_from_its_used_range_with_column_letters_from_A()
    {
        // The workbook has a note sheet before the target sheet, and the target's data starts at
        // B2 with a blank row 5. This shows that sheet order is kept and that reading follows the
        // used range.
        var path = Path.Combine(_dir, "list.xlsx");
        using (var wb = new XLWorkbook())
        {
            wb.AddWorksheet("Тайлбар").Cell(1, 1).Value = "тэмдэглэл";
            var ws = wb.AddWorksheet("Жагсаалт");
            ws.Cell(2, 2).Value = "Утас";
            ws.Cell(2, 3).Value = "Нэр";
            ws.Cell(2, 4).Value = "Огноо";
            // A numeric cell, padded text holding a legacy letter, a date and a dashed phone check
            // how non-text cells and formatting become strings.
            ws.Cell(3, 2).Value = 99112233d;
            ws.Cell(3, 3).Value = "  Бїрэн ";
            ws.Cell(3, 4).Value = new DateTime(2024, 5, 1);
            ws.Cell(4, 2).Value = "8811-2233";
            // Row 6 has a name but the phone 'abc', which gives the single warning. Row 5 is blank
            // and is not counted in RowsRead.
            ws.Cell(6, 2).Value = "abc";
            ws.Cell(6, 3).Value = "Дорж";
            wb.SaveAs(path);
        }

        var sheets = _importer.GetSheetNames(path);
        var preview = _importer.Preview(path, "Жагсаалт");
        var result = _importer.Import(path, new ImportOptions
        {
            SheetName = "Жагсаалт",
            Mappings = [new("B", ColumnRole.Phone), new("C", ColumnRole.Text), new("D", ColumnRole.Text)],
        });

        Assert.Equal(["Тайлбар", "Жагсаалт"], sheets);
        // Columns still start at A although the used range begins at B, so preview rows carry an
        // empty first cell. FirstRow is 2 because the used range starts there.
        Assert.Equal(["A", "B", "C", "D"], preview.Columns);
        Assert.Equal((2, 6), (preview.FirstRow, preview.LastRow));
        Assert.Equal(["", "Утас", "Нэр", "Огноо"], preview.Rows[0]);
        Assert.Equal(["99112233", "88112233"], result.Contacts.Select(c => c.Phone));
        // The text cell is trimmed and its legacy letter repaired, and the date is rendered as
        // yyyy-MM-dd. The first contact comes from sheet row 3.
        Assert.Equal(("Бүрэн", "2024-05-01", 3), (result.Contacts[0]["Нэр"], result.Contacts[0]["Огноо"], result.Contacts[0].Row));
        Assert.Equal((3, 1), (result.RowsRead, result.RowsWithoutPhone));
        Assert.StartsWith("Мөр 6:", Assert.Single(result.Warnings));
    }

    [Theory]
    [InlineData(",")]
    [InlineData(";")]
    [InlineData("\t")]
    public void Csv_delimiter_is_detected_and_quoted_fields_keep_delimiters_quotes_and_line_breaks(string d)
    {
        // Every theory case uses the same quoted second field, which holds the other delimiters,
        // an escaped quote pair and a CRLF. Detection has to honour quotes for each of comma,
        // semicolon and tab.
        var result = ImportCsv($"Утас{d}Тайлбар\r\n\"9911 2233\"{d}\"Нэг; хоёр, \"\"гурав\"\"\r\nдөрөв\"\r\n",
            new("A", ColumnRole.Phone), new("B", ColumnRole.Text, "Note"));

        var contact = Assert.Single(result.Contacts);
        Assert.Equal("Нэг; хоёр, \"гурав\"\r\nдөрөв", contact["Note"]);
        // A mapping with a third argument stores the field under that name instead of the header,
        // so a lookup by the header returns null.
        Assert.Null(contact["Тайлбар"]);
    }

    [Fact]
    public void Csv_that_is_not_utf8_is_read_as_windows_1251_and_legacy_letters_fixed()
    {
        // On .NET Core, GetEncoding(1251) only works after the code pages provider is registered.
        // The file is then written in that encoding, with no byte order mark.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var path = WriteCsv("Утас;Нэр\r\n99112233;Бїрэн Єнгє\r\n", Encoding.GetEncoding(1251));

        var result = _importer.Import(path, new ImportOptions { SheetName = "list", Mappings = [new("A", ColumnRole.Phone), new("B", ColumnRole.Text)] });

        // The bytes are not valid UTF-8, so they are read as Windows-1251, and the legacy letters
        // come out mapped the way Transliterator.FixLegacyEncoding maps them.
        Assert.Equal("Бүрэн Өнгө", Assert.Single(result.Contacts)["Нэр"]);
    }

    [Theory]
    [InlineData(true, 1, null, "99000001 99000002 99000003 99000004", 0)]
    [InlineData(false, 3, 5, "99000002 99000003", 0)]
    [InlineData(false, 1, 100, "99000001 99000002 99000003 99000004", 1)]
    public void Row_range_and_header_choice_decide_which_rows_are_read(bool header, int start, int? end, string phones, int withoutPhone)
    {
        var path = WriteCsv("Утас,Нэр\n99000001,А\n99000002,Б\n\n99000003,В\n99000004,Г\n");

        var result = _importer.Import(path, new ImportOptions
        {
            SheetName = "list", FirstRowIsHeader = header, StartRow = start, EndRow = end,
            Mappings = [new("A", ColumnRole.Phone), new("B", ColumnRole.Text)],
        });

        Assert.Equal(phones, string.Join(' ', result.Contacts.Select(c => c.Phone)));
        Assert.Equal(withoutPhone, result.RowsWithoutPhone);
    }

    [Fact]
    public void Each_distinct_phone_of_a_row_is_a_contact_and_blank_phone_cells_raise_no_warning()
    {
        // Row 2 holds one number in two forms, so it yields a single contact. Row 3 has two
        // different numbers, giving two contacts that share one Fields dictionary. Row 4 has only
        // blank phone cells: it counts as a row without a phone but raises no warning.
        var result = ImportCsv("Утас1,Утас2,Нэр\n99112233,+97699112233,А\n99112233,88112233,Б\n,,В\n",
            new("A", ColumnRole.Phone), new("B", ColumnRole.Phone), new("C", ColumnRole.Text));

        Assert.Equal(["99112233", "99112233", "88112233"], result.Contacts.Select(c => c.Phone));
        Assert.Same(result.Contacts[1].Fields, result.Contacts[2].Fields);
        Assert.Equal((3, 1), (result.RowsRead, result.RowsWithoutPhone));
        Assert.Empty(result.Warnings);
    }

    [Fact]
    public void Number_cells_are_rounded_and_grouped_and_unparsable_ones_kept_with_a_warning()
    {
        // Semicolons keep the European amount in one field. Its .5 is rounded up to 1,234,501. The
        // padded ' арван ' is not a number, so it is kept as trimmed text with one warning.
        var result = ImportCsv("Утас;Дүн\n99112233;1.234.500,5\n88112233; арван \n",
            new("A", ColumnRole.Phone), new("B", ColumnRole.Number));

        Assert.Equal(["1,234,501", "арван"], result.Contacts.Select(c => c["Дүн"]));
        Assert.Contains("тоо биш", Assert.Single(result.Warnings));
    }

    [Theory]
    [InlineData("1,234,500", 1234500.0)]
    [InlineData("1.234.500", 1234500.0)]
    [InlineData("1 234 500₮", 1234500.0)]
    [InlineData("1234500.0", 1234500.0)]
    [InlineData("1.234.500,5", 1234500.5)]
    [InlineData("1234,5", 1234.5)]
    [InlineData("abc", null)]
    public void TryParseNumber_reads_grouped_and_european_amounts(string raw, double? expected)
    {
        Assert.Equal(expected is not null, ContactImporter.TryParseNumber(raw, out var value));
        // Attribute arguments cannot be decimal, so the expected value arrives as a double and is
        // cast.
        if (expected is { } e) Assert.Equal((decimal)e, value);
    }

    [Theory]
    [InlineData(1, "A")]
    [InlineData(26, "Z")]
    [InlineData(27, "AA")]
    [InlineData(702, "ZZ")]
    [InlineData(703, "AAA")]
    public void Column_letters_and_indexes_convert_both_ways(int index, string letters)
    {
        Assert.Equal(letters, ContactImporter.ColumnLetter(index));
        Assert.Equal(index, ContactImporter.ColumnIndex(letters.ToLowerInvariant()));
    }

    [Fact]
    public void Bad_options_and_bad_column_names_are_rejected()
    {
        var path = WriteCsv("99112233\n");

        // Both faults are reported in one exception, because no mapping has the Phone role and
        // EndRow 2 comes before StartRow 5. The message holds a phrase for each fault.
        var ex = Assert.Throws<ArgumentException>(() => _importer.Import(path, new ImportOptions
        {
            SheetName = "list", StartRow = 5, EndRow = 2, Mappings = [new("A", ColumnRole.Text)],
        }));
        Assert.Contains("Утасны дугаартай", ex.Message);
        Assert.Contains("Дуусах мөр", ex.Message);
        // A cell reference mixing letters and digits is not a column name and is rejected.
        Assert.Throws<ArgumentException>(() => ContactImporter.ColumnIndex("A1"));
    }

    [Fact]
    public void Rank_orders_presets_by_header_match_then_column_fit_and_drops_misfits()
    {
        // Only full-old gets an older UpdatedAt, so it ties with full-new on score and loses on
        // recency.
        var old = DateTimeOffset.Now.AddDays(-1);
        ImportPreset Preset(string name, bool header, params PresetColumn[] columns) =>
            new() { Name = name, FirstRowIsHeader = header, Columns = [.. columns], UpdatedAt = name == "full-old" ? old : DateTimeOffset.Now };
        var presets = new[]
        {
            Preset("full-old", true, new("A", ColumnRole.Phone, "Утас"), new("B", ColumnRole.Text, "Нэр"), new("C", ColumnRole.Number, "Дүн")),
            Preset("partial", true, new("A", ColumnRole.Phone, "Утас"), new("B", ColumnRole.Text, "Хаяг"), new("D", ColumnRole.Ignore, "Тайлбар")),
            Preset("by-count", false, new("A", ColumnRole.Phone), new("C", ColumnRole.Text)),
            Preset("too-wide", false, new PresetColumn("F", ColumnRole.Phone)),
            Preset("ignored", true, new PresetColumn("A", ColumnRole.Ignore, "Утас")),
            Preset("full-new", true, new("A", ColumnRole.Phone, " утас "), new("B", ColumnRole.Text, "НЭР"), new("C", ColumnRole.Number, "Дүн")),
        };

        // The sheet has three columns headed Утас, Нэр and Дүн. full-new matches all three headers
        // once trimmed and compared without case, scoring 1.0, and it ranks ahead of full-old by
        // its newer UpdatedAt. by-count has no headers and fits within three columns, scoring 0.5.
        // partial matches only some headers and scores 0.44. too-wide needs column F and ignored
        // maps only to Ignore, so both are dropped.
        var ranked = PresetMatcher.Rank(presets, ["Утас", "Нэр", "Дүн"], 3);

        Assert.Equal(["full-new", "full-old", "by-count", "partial"], ranked.Select(m => m.Preset.Name));
        Assert.Equal([1.0, 1.0, 0.5, 0.44], ranked.Select(m => m.Score));
    }

    [Fact]
    public void Apply_finds_named_columns_by_header_and_unnamed_ones_by_saved_letter()
    {
        var preset = new ImportPreset
        {
            Columns =
            [
                new("A", ColumnRole.Phone, "Утас"), new("B", ColumnRole.Text, "Нэр"), new("C", ColumnRole.Number, "Дүн"),
                new("D", ColumnRole.Text), new("E", ColumnRole.Text), new("F", ColumnRole.Ignore, "Нэр"), new("Z", ColumnRole.Number, "нэр"),
            ],
        };

        // The headers put Нэр in A and Утас in both B and D. Named preset columns follow their
        // header to where it stands now, so Утас lands on B as Phone and Нэр on A as Text. The
        // later Ignore and Number entries also named Нэр do not replace A. Unnamed D keeps its
        // saved letter. Unnamed E is dropped because the sheet has four columns, and Дүн has no
        // matching header.
        var map = PresetMatcher.Apply(preset, ["Нэр", "Утас", "", "Утас"], ["A", "B", "C", "D"]);
        // With FirstRowIsHeader false the header names play no part, and each preset column is
        // placed by its saved letter within A to D. Columns beyond D do not appear.
        var headerless = PresetMatcher.Apply(new ImportPreset { FirstRowIsHeader = false, Columns = preset.Columns }, [], ["A", "B", "C", "D"]);

        Assert.Equal(["A:Text", "B:Phone", "D:Text"], map.OrderBy(p => p.Key).Select(p => $"{p.Key}:{p.Value.Role}"));
        // The returned mapping carries the sheet's current letter, not the letter saved in the
        // preset.
        Assert.Equal("B", map["B"].Column);
        Assert.Equal(["A:Phone", "B:Text", "C:Number", "D:Text"], headerless.OrderBy(p => p.Key).Select(p => $"{p.Key}:{p.Value.Role}"));
    }
}
