using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.Extensions.Logging;
using Zenveza.Sms.Core.Sending;

namespace Zenveza.Sms.App.Services;

/// <summary>Илгээлт дуусахад Windows-ийн мэдэгдэл (toast) харуулна.</summary>
public sealed class NotificationService
{
    private readonly ILogger<NotificationService> _logger;

    public NotificationService(CampaignService campaigns, ILogger<NotificationService> logger)
    {
        _logger = logger;
        campaigns.Completed += (_, e) => Show(e);
    }

    /// <summary>Removes the app's toast registration; called when the app is uninstalled.</summary>
    public static void Uninstall() => ToastNotificationManagerCompat.Uninstall();

    private void Show(CampaignCompletedEventArgs e)
    {
        var title = e.Result.Outcome switch
        {
            CampaignOutcome.Completed => e.Result.Failed == 0 ? "Илгээлт амжилттай дууслаа" : "Илгээлт алдаатай дууслаа",
            CampaignOutcome.Cancelled => "Илгээлт зогсоосон",
            CampaignOutcome.StoppedOnErrors => "Илгээлт алдаанаас зогслоо",
            _ => "Илгээлтийг gateway зогсоолоо",
        };
        var source = (e.IsScheduled ? "⏰ " : "") + (string.IsNullOrEmpty(e.Source) ? e.GatewayName : e.Source);
        try
        {
            new ToastContentBuilder()
                .AddText(title)
                .AddText(source)
                .AddText($"Амжилттай: {e.Result.Sent} · Алдаа: {e.Result.Failed} · Илгээгдээгүй: {e.Result.NotAttempted}")
                .Show();
        }
        catch (Exception ex)
        {
            // A toast is a courtesy; a system that refuses it must not break the campaign flow.
            _logger.LogWarning(ex, "Toast notification failed");
        }
    }
}
