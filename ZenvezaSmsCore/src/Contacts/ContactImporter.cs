/*
 * Reads a worksheet or CSV file into a grid of cell strings, then turns mapped columns into
 * contacts. ReadGrid is the shared reader: CSV text goes through ReadCsv after its encoding and
 * delimiter are detected, while workbooks are loaded from an in-memory copy and rendered cell by
 * cell through CellText. Preview caps the grid and adds column letters. Import validates options,
 * resolves placeholder names from an optional header row, and maps sheet row numbers to grid
 * indexes through the grid's first row. Each data row yields one contact per distinct normalized
 * phone.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Zenveza.Sms.Core.Messaging;
using ClosedXML.Excel;

namespace Zenveza.Sms.Core.Contacts;

/// <summary>Excel (.xlsx/.xlsm) эсвэл CSV-ээс хүлээн авагчдын жагсаалт уншина.</summary>
public sealed class ContactImporter
{
    /// <summary>
    /// Pairs of display text and semicolon-separated patterns, divided by pipes.
    /// </summary>
    private const string Filter = "Excel эсвэл CSV|*.xlsx;*.xlsm;*.csv;*.txt|Excel|*.xlsx;*.xlsm|CSV|*.csv;*.txt";
    private static readonly string[] CsvExtensions = [".csv", ".txt"];

    public static string FileFilter => Filter;

    public IReadOnlyList<string> GetSheetNames(string path)
    {
        // A CSV has a single pseudo-sheet named after the file, and ReadGrid ignores the sheet
        // name for it.
        if (IsCsv(path)) return [Path.GetFileNameWithoutExtension(path)];
        using var workbook = OpenWorkbook(path);
        return workbook.Worksheets.Select(w => w.Name).ToList();
    }

    /// <summary>Эхний <paramref name="maxRows"/> мөрийг харуулна. Багануудын үсгэн нэрийг (A, B, …) хамт буцаана.</summary>
    public SheetPreview Preview(string path, string sheetName, int maxRows = 50)
    {
        // first and last describe the whole used range, or the full CSV row count, even when the
        // grid itself is capped at maxRows.
        var grid = ReadGrid(path, sheetName, out int first, out int last, maxRows);
        // CSV rows can differ in length, so the widest row sets the letters; rows of 3 and 5 cells
        // give A to E.
        int width = grid.Count == 0 ? 0 : grid.Max(r => r.Count);
        var letters = Enumerable.Range(1, width).Select(ColumnLetter).ToList();
        return new SheetPreview(sheetName, letters, grid, first, last);
    }

    /// <summary>
    /// Нийт <see cref="Contact"/>-ыг үүсгэнэ. Нэг мөр — нэг ч утас олдохгүй бол алгасна; олон утастай мөр бүр тусдаа хүлээн авагч
    /// болж тооцогдоно.
    /// </summary>
    public ImportResult Import(string path, ImportOptions options)
    {
        // All validation messages are joined into one exception instead of stopping at the first.
        var errors = options.Validate().ToList();
        if (errors.Count > 0)
        {
            throw new ArgumentException(string.Join(Environment.NewLine, errors), nameof(options));
        }

        // Rows are addressed by sheet row number, and gridStart is the sheet row held in grid[0].
        var grid = ReadGrid(path, options.SheetName, out int gridStart, out _);
        var contacts = new List<Contact>();
        var problems = new List<string>();
        int rows = 0;
        int skipped = 0;

        // A start above the used range is clamped: StartRow 1 with data from row 3 makes row 3 the
        // header and row 4 the first data row.
        int requestedStart = Math.Max(options.StartRow, gridStart);
        int firstDataRow = options.FirstRowIsHeader ? requestedStart + 1 : requestedStart;
        // An EndRow past the data is harmless, because the index check in the loop skips rows
        // outside the grid.
        int lastRow = options.EndRow ?? gridStart + grid.Count - 1;

        // Replaceable fields are named by placeholder name and/or spreadsheet column.
        var names = options.Mappings.ToDictionary(m => m.Column, m => m.Header, StringComparer.OrdinalIgnoreCase);

        // Хувилбараас хамаарч эхний мөр нь гарчиг эсвэл эхний өгөгдөл байна.
        if (options.FirstRowIsHeader && requestedStart - gridStart < grid.Count)
        {
            // An explicit Header on a mapping wins; only blank ones take the trimmed header cell
            // text.
            var headers = grid[requestedStart - gridStart];
            foreach (var mapping in options.Mappings)
            {
                // ColumnIndex is 1-based and throws on non-letter names; a column beyond this
                // row's width is left unnamed.
                int rawIndex = ColumnIndex(mapping.Column) - 1;
                if (string.IsNullOrWhiteSpace(names[mapping.Column]) && rawIndex < headers.Count && !string.IsNullOrWhiteSpace(headers[rawIndex]))
                    names[mapping.Column] = headers[rawIndex].Trim();
            }
        }

        for (int row = firstDataRow; row <= lastRow; row++)
        {
            int index = row - gridStart;
            // Rows outside the grid are ignored and not counted.
            if (index < 0 || index >= grid.Count) continue;
            var cells = grid[index];
            // Fully blank rows count neither as read nor as skipped.
            if (cells.All(string.IsNullOrWhiteSpace)) continue;

            rows++;
            var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var phones = new List<string>();

            foreach (var mapping in options.Mappings)
            {
                int i = ColumnIndex(mapping.Column) - 1;
                // Trailing cells missing from a short CSV row read as empty.
                string raw = i < cells.Count ? cells[i] : string.Empty;

                switch (mapping.Role)
                {
                    case ColumnRole.Phone:
                        // An invalid non-blank phone is reported, but the row still goes on; blank
                        // phone cells are silent.
                        if (PhoneNumber.Normalize(raw) is { } phone)
                            phones.Add(phone);
                        else if (!string.IsNullOrWhiteSpace(raw))
                            problems.Add($"Мөр {row}: '{raw}' утасны дугаар буруу байна.");
                        break;

                    case ColumnRole.Number:
                        // A non-numeric value is reported and still stored, trimmed, through
                        // FormatNumber's fallback.
                        if (!string.IsNullOrWhiteSpace(raw) && !TryParseNumber(raw, out _))
                            problems.Add($"Мөр {row}, багана {mapping.Column}: '{raw}' тоо биш байна.");
                        AddField(fields, mapping.Column, names[mapping.Column], FormatNumber(raw));
                        break;

                    case ColumnRole.Text:
                        AddField(fields, mapping.Column, names[mapping.Column],
                            Transliterator.FixLegacyEncoding(raw).Trim());
                        break;
                }
            }

            // A row with no valid phone in any phone column counts as skipped but stays in the
            // rows total.
            if (phones.Count == 0)
            {
                skipped++;
                continue;
            }

            // Every contact from one row shares the same fields dictionary and source row number.
            foreach (string phone in phones.Distinct())
            {
                contacts.Add(new Contact(phone, fields, row));
            }
        }

        return new ImportResult(contacts, rows, skipped, problems);
    }

    /// <summary>
    /// Each value is stored under its column letter and, when set, its placeholder name; the
    /// dictionary is case-insensitive.
    /// </summary>
    private static void AddField(IDictionary<string, string> fields, string column, string header, string value)
    {
        fields[column] = value;
        if (!string.IsNullOrWhiteSpace(header)) fields[header] = value;
    }

    /// <summary>Мөнгө, тоо: "1,234,500", "1.234.500", "1234500.0" гээд янз бүр бичигддэг.</summary>
    public static bool TryParseNumber(string raw, out decimal value)
    {
        // Spaces and the tugrik sign are removed first, so "1 234 ₮" becomes "1234".
        string text = raw.Trim().Replace(" ", string.Empty).Replace("₮", string.Empty);

        // With the invariant culture, a comma is read as a thousands separator, so "1,234,500"
        // parses here as 1234500. A last comma followed by other than three digits is a decimal
        // comma, as in "1234,5", and is left to the fallback below.
        if (!Regex.IsMatch(text, @",(\d{1,2}|\d{4,})$")
            && decimal.TryParse(text, NumberStyles.Number | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out value)) return true;

        // Монгол/Европ загвар: "1.234.500,5"
        text = text.Replace(".", string.Empty).Replace(',', '.');
        // Dots become grouping and the comma a decimal point: "1.234.500,5" becomes "1234500.5".
        return decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Rounds half away from zero and groups by thousands: "1234500.5" gives "1,234,501";
    /// unparsable text comes back trimmed.
    /// </summary>
    internal static string FormatNumber(string raw) =>
        TryParseNumber(raw, out var number) ? Math.Round(number, 0, MidpointRounding.AwayFromZero).ToString("#,0", CultureInfo.InvariantCulture) : raw.Trim();

    /// <summary>1 → A, 27 → AA, 28 → AB.</summary>
    public static string ColumnLetter(int index)
    {
        // Bijective base 26 has no zero digit, hence the decrement: 28 becomes 27, giving 'B' and
        // then 1, which gives 'A', so "AB". Zero or less gives an empty string.
        var sb = new StringBuilder();
        while (index > 0)
        {
            index--;
            sb.Insert(0, (char)('A' + index % 26));
            index /= 26;
        }
        return sb.ToString();
    }

    /// <summary>'A' → 1, 'Z' → 26, 'AA' → 27.</summary>
    public static int ColumnIndex(string letters)
    {
        // "ZZ" gives 26 * 26 + 26 = 702; empty input gives 0.
        int result = 0;
        foreach (char c in letters.Trim().ToUpperInvariant())
        {
            if (c is < 'A' or > 'Z') throw new ArgumentException($"'{letters}' нь Excel-ийн баганын нэр биш.", nameof(letters));
            result = result * 26 + (c - 'A' + 1);
        }
        return result;
    }

    /// <summary>
    /// Extensions are compared case-insensitively; anything else is opened as a workbook.
    /// </summary>
    private static bool IsCsv(string path) => CsvExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    private static XLWorkbook OpenWorkbook(string path)
    {
        try
        {
            // The file is copied into memory with FileShare.ReadWrite, so a file another program
            // holds open can still be read.
            var buffer = new MemoryStream();
            using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                file.CopyTo(buffer);
            }
            buffer.Position = 0;
            return new XLWorkbook(buffer);
        }
        catch (IOException ex)
        {
            // Only IOException is rewrapped with a user-facing message; other failures propagate
            // unchanged.
            throw new InvalidOperationException("Файлыг уншиж чадсангүй. Excel дээр нээлттэй бол хаагаад дахин оролдоно уу.", ex);
        }
    }

    private static List<IReadOnlyList<string>> ReadGrid(string path, string sheetName, out int firstRow, out int lastRow, int? maxRows = null)
    {
        if (IsCsv(path))
        {
            // The whole CSV is parsed, and maxRows only trims the result.
            var all = ReadCsv(path);
            firstRow = 1;
            lastRow = all.Count;
            return maxRows is { } limit ? all.Take(limit).ToList() : all;
        }

        using var workbook = OpenWorkbook(path);
        var sheet = workbook.Worksheet(sheetName);
        var used = sheet.RangeUsed();
        if (used is null)
        {
            // A sheet with no used cells yields an empty grid and row 1 bounds.
            firstRow = lastRow = 1;
            return [];
        }

        firstRow = used.FirstRow().RowNumber();
        lastRow = used.LastRow().RowNumber();
        // Columns always start at A while rows start at firstRow, so cell index stays column
        // number minus one.
        int width = used.LastColumn().ColumnNumber();
        // A cap of 50 over used rows 3 to 200 reads rows 3 to 52.
        int count = maxRows is { } cap ? Math.Min(cap, lastRow - firstRow + 1) : lastRow - firstRow + 1;

        var grid = new List<IReadOnlyList<string>>(count);
        for (int row = firstRow; row < firstRow + count; row++)
        {
            var cells = new string[width];
            for (int col = 1; col <= width; col++)
                cells[col - 1] = CellText(sheet.Cell(row, col));
            grid.Add(cells);
        }
        return grid;
    }

    /// <summary>Тоо нь ClosedXML-д double эсвэл DateTime-аар ирдэг.</summary>
    private static string CellText(IXLCell cell)
    {
        if (cell.IsEmpty()) return string.Empty;
        var value = cell.Value;
        // Numbers are written invariantly without grouping and with up to 12 decimals, so 1234500
        // stays "1234500"; dates keep only the day.
        if (value.IsNumber) return value.GetNumber().ToString("0.############", CultureInfo.InvariantCulture);
        if (value.IsDateTime) return value.GetDateTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Other values use the cell's display formatting.
        return cell.GetFormattedString();
    }

    /// <summary>CSV-ийг уншина: <c>"..."</c> доторх тусгаарлагч, мөр шилжилт, давхар хашилтыг зөв тооцно.</summary>
    internal static List<IReadOnlyList<string>> ReadCsv(string path)
    {
        string text = File.ReadAllText(path, DetectEncoding(path));
        char delimiter = DetectDelimiter(text);

        var rows = new List<IReadOnlyList<string>>();
        var field = new StringBuilder();
        var row = new List<string>();
        // While quoted, delimiters and line breaks are kept as field text.
        bool quoted = false;

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];

            if (quoted)
            {
                if (c == '"')
                {
                    // хоёр нэг зэрэг хашилт — literal '"'
                    if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                    else quoted = false;
                }
                else
                {
                    field.Append(c);
                }
                continue;
            }

            // A quote outside quotes opens quoted mode wherever it appears in a field, and the
            // quote itself is dropped.
            if (c == '"') { quoted = true; continue; }

            if (c == delimiter) { row.Add(field.ToString()); field.Clear(); continue; }

            if (c is '\n' or '\r')
            {
                // CRLF counts as one break, and a lone CR or LF each ends a row; a blank line
                // gives a one-empty-field row that Import treats as blank.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                row.Add(field.ToString());
                field.Clear();
                rows.Add(row);
                row = [];
                continue;
            }

            field.Append(c);
        }

        // Flushes a last row without a final newline; a trailing newline leaves nothing pending,
        // so no extra row appears.
        if (field.Length > 0 || row.Count > 0)
        {
            row.Add(field.ToString());
            rows.Add(row);
        }

        return rows;
    }

    private static char DetectDelimiter(string text)
    {
        string firstLine = text.Split('\n', 2)[0];
        // The most frequent of comma, semicolon and tab in the first line wins; ties and a line
        // with none fall to the earlier one in that order, since the ordering is stable.
        return new[] { ',', ';', '\t' }.OrderByDescending(c => firstLine.Count(ch => ch == c)).First();
    }

    /// <summary>UTF-8 биш бол Windows-1251 гэж үзнэ.</summary>
    private static Encoding DetectEncoding(string path)
    {
        byte[] bytes = File.ReadAllBytes(path);
        try
        {
            // Strict decoding throws on invalid UTF-8; the decoded text is discarded, and only the
            // check matters.
            new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(bytes);
            return Encoding.UTF8;
        }
        catch (DecoderFallbackException)
        {
            // Registering the code-pages provider makes code page 1251 available before it is
            // requested.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(1251);
        }
    }
}
