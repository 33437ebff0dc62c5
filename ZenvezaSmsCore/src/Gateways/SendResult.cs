namespace Zenveza.Sms.Core.Gateways;

/// <summary>Нэг илгээлтийн хариу.</summary>
/// <param name="Success">Мессеж хүлээн авагдсан эсэх.</param>
/// <param name="Error">Алдааны текст (эсвэл зогсох шалтгаан).</param>
/// <param name="Info">Нэмэлт мэдээлэл, жишээ нь үлдэгдэл.</param>
/// <param name="ShouldStop">The gateway asks the campaign to stop, e.g. the balance ran out.</param>
/// <param name="Retryable">Whether trying the same message again may succeed.</param>
/// <param name="TokenInvalid">The credentials were refused, so no further send can succeed.</param>
public sealed record SendResult(
    bool Success,
    string? Error = null,
    string? Info = null,
    bool ShouldStop = false,
    bool Retryable = true,
    bool TokenInvalid = false)
{
    /// <summary>True when the campaign must stop after this result.</summary>
    public bool Fatal => ShouldStop || TokenInvalid;

    public static SendResult Ok(string? info = null) => new(true, Info: info);

    public static SendResult Fail(string error, bool retryable = true, bool tokenInvalid = false) =>
        new(false, error, Retryable: retryable, TokenInvalid: tokenInvalid);
}
