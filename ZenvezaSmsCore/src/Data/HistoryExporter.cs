/*
 * Writes one campaign to an Excel workbook using ClosedXML. The first sheet has one row per
 * message under a bold, colored, frozen header row. The second sheet lists the campaign's summary
 * fields as label and value pairs. The whole workbook is built in memory and reaches disk only in
 * the final SaveAs call.
 */
using ClosedXML.Excel;

namespace Zenveza.Sms.Core.Data;

/// <summary>Илгээлтийг Excel болгоно.</summary>
public static class HistoryExporter
{
    /// <summary>
    /// Илгээлтийн мессежүүдийг (Утас, Мессеж, Хэсэг, Төлөв, Илгээсэн, Алдаа/тайлбар, Хяналтын)
    /// болон хураангуйг Excel файлд бичнэ.
    /// </summary>
    public static void Export(string path, CampaignRecord campaign, IReadOnlyList<MessageRecord> messages)
    {
        using var workbook = new XLWorkbook();

        var sheet = workbook.Worksheets.Add("Мессежүүд");
        string[] headers = ["Утас", "Мессеж", "Хэсэг", "Төлөв", "Илгээсэн", "Алдаа / тайлбар", "Хяналтын"];
        // Excel columns are 1-based, so header c goes into column c + 1.
        for (var c = 0; c < headers.Length; c++) sheet.Cell(1, c + 1).Value = headers[c];

        var row = 2;
        foreach (var message in messages)
        {
            sheet.Cell(row, 1).Value = message.Phone;
            sheet.Cell(row, 2).Value = message.Text;
            // The part column stays blank for single-part messages. For example, Part 2 of
            // PartCount 3 shows "2/3".
            sheet.Cell(row, 3).Value = message.PartCount > 1 ? $"{message.Part}/{message.PartCount}" : string.Empty;
            sheet.Cell(row, 4).Value = message.Success ? "Илгээсэн" : "Алдаа";
            // The cell gets a real local DateTime rather than text, so Excel can sort and filter
            // it; the next line only sets how it is shown.
            sheet.Cell(row, 5).Value = message.SentAt.LocalDateTime;
            sheet.Cell(row, 5).Style.DateFormat.Format = "yyyy-MM-dd HH:mm:ss";
            // Error takes precedence over Info when both are present.
            sheet.Cell(row, 6).Value = message.Error ?? message.Info ?? string.Empty;
            sheet.Cell(row, 7).Value = message.IsMonitor ? "Тийм" : string.Empty;
            row++;
        }

        var header = sheet.Range(1, 1, 1, headers.Length);
        header.Style.Font.Bold = true;
        header.Style.Fill.BackgroundColor = XLColor.FromHtml("#1F4E99");
        header.Style.Font.FontColor = XLColor.White;
        sheet.SheetView.FreezeRows(1);
        // At this point row is one past the last data row. The filter covers the header through
        // row - 1 and is added only when at least one message was written.
        if (row > 2) sheet.Range(1, 1, row - 1, headers.Length).SetAutoFilter();
        // Only rows 1 through min(row, 200) are measured, and widths are clamped to 8..80. For
        // example, 500 messages leave row at 502, so only the first 200 rows are measured.
        sheet.Columns().AdjustToContents(1, Math.Min(row, 200), 8, 80);

        var summary = workbook.Worksheets.Add("Илгээлт");
        (string Key, object? Value)[] pairs =
        [
            ("Эхэлсэн", campaign.StartedAt.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss")),
            ("Дууссан", campaign.FinishedAt?.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss") ?? "—"),
            ("Gateway", campaign.Gateway),
            ("Эх сурвалж", campaign.Source ?? "—"),
            ("Хүлээн авагч", campaign.Recipients),
            ("SMS", campaign.SmsCount),
            ("Амжилттай", campaign.Sent),
            ("Алдаа", campaign.Failed),
            ("Үр дүн", campaign.Outcome ?? "—"),
            ("Тайлбар", campaign.Note ?? string.Empty),
            ("Загвар", campaign.Template),
        ];
        for (var r = 0; r < pairs.Length; r++)
        {
            summary.Cell(r + 1, 1).Value = pairs[r].Key;
            summary.Cell(r + 1, 1).Style.Font.Bold = true;
            // FromObject keeps numeric counts as numbers and strings as text.
            summary.Cell(r + 1, 2).Value = XLCellValue.FromObject(pairs[r].Value, null);
        }
        summary.Column(1).AdjustToContents();
        summary.Column(2).Width = 80;
        summary.Column(2).Style.Alignment.WrapText = true;

        workbook.SaveAs(path);
    }
}
