using Zenveza.Sms.Core.Messaging;

namespace Zenveza.Sms.Core.Sending;

/// <summary>Нэг илгээлтийн тохиргоо.</summary>
public sealed class CampaignOptions
{
    /// <summary>Хүлээн авагчдын дарааллыг холих эсэх.</summary>
    public bool Shuffle { get; set; }

    /// <summary>Өмнө нь илгээгдсэн хүлээн авагчийг алгасах.</summary>
    public bool SkipAlreadySent { get; set; } = true;

    public RenderOptions Render { get; set; } = new();

    public LongMessageMode LongMessages { get; set; } = LongMessageMode.Concatenated;

    /// <summary>Явцын мэдэгдэл очих дугаар; хоосон бол илгээхгүй.</summary>
    public string? MonitorNumber { get; set; }

    public MonitorCheckpoints Checkpoints { get; set; } = MonitorCheckpoints.None;

    /// <summary>Алдаа гарсан мессежийг дахин оролдох тоо.</summary>
    public int RetriesPerMessage { get; set; } = 2;

    /// <summary>Дараалсан ийм тооны алдаа гарвал зогсооно.</summary>
    public int MaxConsecutiveErrors { get; set; } = 5;

    /// <summary>Мессеж хоорондын завсар.</summary>
    public TimeSpan DelayBetweenMessages { get; set; } = TimeSpan.FromSeconds(3);
}
