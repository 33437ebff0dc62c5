namespace Zenveza.Sms.Core.Licensing;

/// <summary>Лицензийн серверийн дуудлага бүтэлгүйтсэн; Message нь хэрэглэгчид харуулах текст.</summary>
public sealed class LicenseApiException(string message, Exception? innerException = null)
    : Exception(message, innerException);
