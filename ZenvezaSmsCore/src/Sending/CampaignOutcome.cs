namespace Zenveza.Sms.Core.Sending;

/// <summary>Кампанийн дүн ба зогссон шалтгаан.</summary>
public enum CampaignOutcome
{
    /// <summary>Бүрэн дууссан.</summary>
    Completed = 0,

    /// <summary>Цуцлагдсан.</summary>
    Cancelled = 1,

    /// <summary>Алдааны улмаас зогссон.</summary>
    StoppedOnErrors = 2,

    /// <summary>Илгээх суваг зогсоосон.</summary>
    StoppedByGateway = 3
}
