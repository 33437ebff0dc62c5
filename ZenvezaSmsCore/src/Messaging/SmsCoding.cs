namespace Zenveza.Sms.Core.Messaging;

/// <summary>SMS-ийн кодлол.</summary>
public enum SmsCoding
{
    /// <summary>GSM 03.38 — кирилл үсэггүй, нэг хэсэгт 160 тэмдэгт.</summary>
    Gsm7 = 0,

    /// <summary>UCS-2 (кирилл гэх мэт) — нэг хэсэгт 70 тэмдэгт.</summary>
    Ucs2 = 1
}
