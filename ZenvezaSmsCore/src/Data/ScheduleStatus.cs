namespace Zenveza.Sms.Core.Data;

/// <summary>Төлөвлөгөөт кампанийн төлөв.</summary>
public enum ScheduleStatus
{
    /// <summary>Төлөвлөсөн — товлосон цагт ажиллана.</summary>
    Scheduled = 0,

    /// <summary>Ажиллаж байна.</summary>
    Running = 1,

    /// <summary>Амжилттай дууссан.</summary>
    Completed = 2,

    /// <summary>Алдаа гарсан.</summary>
    Failed = 3,

    /// <summary>Товлосон цагт програм ажиллаагүй тул өнгөрсөн.</summary>
    Missed = 4,

    /// <summary>Цуцлагдсан.</summary>
    Cancelled = 5
}
