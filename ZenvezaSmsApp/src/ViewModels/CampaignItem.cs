/*
 * Wraps a stored campaign record for the history list, turning its outcome code into a Mongolian
 * status label and choosing a display title from the schedule and source fields.
 */
using Microsoft.Win32;
using Zenveza.Sms.App.Services;
using Zenveza.Sms.Core.Data;

namespace Zenveza.Sms.App.ViewModels;

/// <summary>Нэг ажилласан жагсаалтын мөр (түүхэнд).</summary>
public sealed record CampaignItem(CampaignRecord Record)
{
    /// <summary>
    /// A null outcome means no end has been recorded yet. A Completed run with any failures gets
    /// the with-errors label, and unknown codes pass through unchanged.
    /// </summary>
    public string OutcomeText => Record.Outcome switch
    {
        "Completed" => Record.Failed == 0 ? "Амжилттай" : "Дууссан (алдаатай)",
        "Cancelled" => "Зогсоосон",
        "StoppedOnErrors" => "Алдаанаас зогссон",
        "StoppedByGateway" => "Gateway зогсоосон",
        "Interrupted" => "Тасалдсан",
        null => "Явагдаж байна",
        var other => other,
    };

    /// <summary>Нэр — эх сурвалжаас (цагийн графикийн нэр / файлын нэр).</summary>
    public string Title =>
        Record.ScheduleId.HasValue ? "⏰ " + Record.Source
        : Record.Source ?? "Гараар оруулсан жагсаалт";
}
