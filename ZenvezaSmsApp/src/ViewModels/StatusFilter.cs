namespace Zenveza.Sms.App.ViewModels;

/// <summary>Харилцагчдын жагсаалтын төлөвийн шүүлтүүр.</summary>
public enum StatusFilter
{
    All = 0,
    Pending = 1,
    Sent = 2,
    Failed = 3,
    Skipped = 4
}
