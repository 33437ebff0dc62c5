namespace Zenveza.Sms.Core.Contacts;

/// <summary>Хүлээн авагч бүрийн илгээлтийн төлөв.</summary>
public enum DeliveryStatus
{
    /// <summary>
    /// Pending is the zero value, so a default or newly created status starts as not yet sent.
    /// </summary>
    Pending = 0,
    Sending = 1,
    Sent = 2,
    Failed = 3,
    Skipped = 4
}
