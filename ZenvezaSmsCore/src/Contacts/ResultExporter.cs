/*
 * Writes one worksheet with a bold header row, then one row per contact in a fixed column order:
 * phone, each Text or Number mapped column, message, segment count, status label, send time and
 * error. The header list is built once from the filtered mappings, and each data row walks the
 * same order with a running column counter, so the cells line up with the headers.
 */
using Zenveza.Sms.Core.Messaging;
using ClosedXML.Excel;

namespace Zenveza.Sms.Core.Contacts;

/// <summary>Илгээлтийн үр дүнг Excel файл болгон гаргах.</summary>
public static class ResultExporter
{
    /// <summary>Утас, файлын баганууд, мессеж, SMS-ийн тоо, төлөв, илгээсэн цаг, алдаа бүхий нэг хуудастай .xlsx бичнэ.</summary>
    public static void Export(string path, IReadOnlyList<Contact> contacts, IReadOnlyList<ColumnMapping> mappings)
    {
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("Үр дүн");

        // Only Text and Number mappings become extra columns; the phone always has its own first
        // column.
        var mapped = mappings.Where(m => m.Role is ColumnRole.Text or ColumnRole.Number).ToList();
        var headers = new List<string> { "Утас" };
        headers.AddRange(mapped.Select(m => m.PlaceholderName));
        headers.AddRange(["Мессеж", "SMS", "Төлөв", "Илгээсэн", "Алдаа"]);

        for (var c = 0; c < headers.Count; c++)
        {
            ws.Cell(1, c + 1).Value = headers[c];
        }

        var row = 2;
        foreach (var contact in contacts)
        {
            var col = 1;
            ws.Cell(row, col++).Value = contact.Phone;
            foreach (var mapping in mapped)
            {
                var raw = contact[mapping.Column] ?? string.Empty;
                var cell = ws.Cell(row, col++);
                // A Number value that parses is stored as a numeric cell with the #,##0 format.
                // Anything that fails to parse, or any Text value, is written as the raw string.
                if (mapping.Role == ColumnRole.Number && ContactImporter.TryParseNumber(raw, out var number))
                {
                    cell.Value = number;
                    cell.Style.NumberFormat.Format = "#,##0";
                }
                else
                {
                    cell.Value = raw;
                }
            }

            ws.Cell(row, col++).Value = contact.Message ?? string.Empty;
            // An empty or null message is counted as 0 segments, so SmsEncoding.Analyze only runs
            // on real text.
            ws.Cell(row, col++).Value = string.IsNullOrEmpty(contact.Message)
                ? 0
                : SmsEncoding.Analyze(contact.Message!).Segments;
            ws.Cell(row, col++).Value = StatusText(contact.Status);
            if (contact.SentAt is { } sentAt)
            {
                var timeCell = ws.Cell(row, col);
                timeCell.Value = sentAt.LocalDateTime;
                timeCell.Style.DateFormat.Format = "yyyy-MM-dd HH:mm:ss";
            }

            // The time cell stays blank when SentAt is null, but the column still advances, so the
            // error always lands under the "Алдаа" header.
            col++;
            ws.Cell(row, col).Value = contact.Error ?? string.Empty;
            row++;
        }

        var headerRange = ws.Range(1, 1, 1, headers.Count);
        headerRange.Style.Font.Bold = true;
        headerRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#1F4E99");
        headerRange.Style.Font.FontColor = XLColor.White;

        ws.SheetView.FreezeRows(1);
        // The autofilter is set only when data rows exist. With no contacts, row stays 2.
        if (row > 2)
        {
            ws.Range(1, 1, row - 1, headers.Count).SetAutoFilter();
        }

        // Only rows 1 to min(row, 200) are measured for width. For example, 500 contacts give row
        // 502, so only the first 200 rows are sampled.
        ws.Columns().AdjustToContents(1, Math.Min(row, 200), minWidth: 8, maxWidth: 80);
        wb.SaveAs(path);
    }

    /// <summary>Төлөвийг хэрэглэгчид ойлгомжтой текстээр буцаана.</summary>
    public static string StatusText(DeliveryStatus status) => status switch
    {
        DeliveryStatus.Pending => "Хүлээгдэж буй",
        DeliveryStatus.Sending => "Илгээж байна",
        DeliveryStatus.Sent => "Илгээсэн",
        DeliveryStatus.Failed => "Алдаа",
        DeliveryStatus.Skipped => "Алгассан",
        _ => status.ToString()
    };
}
