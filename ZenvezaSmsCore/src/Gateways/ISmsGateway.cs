namespace Zenveza.Sms.Core.Gateways;

/// <summary>SMS илгээх арга.</summary>
public enum GatewayKind
{
    /// <summary>GSM модемоор.</summary>
    Modem = 0,

    /// <summary>Vonage API-р.</summary>
    Vonage = 1,

    /// <summary>Бодит илгээлт хийхгүй туршилтын горим.</summary>
    Simulation = 2
}

/// <summary>SMS илгээх аргын гэрээ.</summary>
public interface ISmsGateway
{
    /// <summary>Аргын төрөл.</summary>
    GatewayKind Kind { get; }

    /// <summary>Харуулах нэр.</summary>
    string DisplayName { get; }

    /// <summary>Илгээхэд бэлэн эсэх.</summary>
    bool IsReady { get; }

    /// <summary>Бэлэн бус бол шалтгааныг хэрэглэгчид харуулна.</summary>
    string NotReadyReason { get; }

    /// <summary>Нэг хүлээн авагч руу мессеж илгээнэ.</summary>
    Task<SendResult> SendAsync(string phone, string text, CancellationToken cancellationToken);
}
