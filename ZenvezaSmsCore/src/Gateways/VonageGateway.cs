/*
 * Sends one SMS per call through Vonage's legacy form-post API and turns the reply into a
 * SendResult. VonageOptions holds the credentials, the sender, and the balance rules. The gateway
 * reads the options through a delegate on every check and send, so changed settings apply without
 * rebuilding it. SendAsync posts the form, handles transport and HTTP failures itself, and passes
 * a successful reply to Interpret. Interpret decides success from per-message status codes and can
 * ask the caller to stop when a prepaid balance drops below the configured minimum.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace Zenveza.Sms.Core.Gateways;

/// <summary>Vonage (ex Nexmo) тохируулга.</summary>
public sealed record VonageOptions
{
    public string ApiKey { get; init; } = string.Empty;
    public string ApiSecret { get; init; } = string.Empty;

    /// <summary>Илгээгчийн нэр эсвэл утасны дугаар.</summary>
    public string From { get; init; } = string.Empty;

    /// <summary>Дотоодын дугаарыг E.164 болгоход урд нь залгах код.</summary>
    public string CountryCode { get; init; } = Contacts.PhoneNumber.MongoliaCountryCode;

    /// <summary>Үлдэгдлээс доош орвол анхааруулж зогсооно.</summary>
    public decimal MinimumBalance { get; init; } = 0.20m;

    /// <summary>Post-paid данстай бол үлдэгдэл огт шалгахгүй.</summary>
    public bool IsPostPaid { get; init; }

    /// <summary>
    /// All three fields are required, and whitespace counts as missing. CountryCode is not checked.
    /// </summary>
    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(ApiKey) && !string.IsNullOrWhiteSpace(ApiSecret) && !string.IsNullOrWhiteSpace(From);
}

/// <summary>Legacy SMS API: https://rest.nexmo.com/sms/json</summary>
/// <remarks>
/// Үлдэгдэл хүрэлцээгүй тохиолдолд ч HTTP 200 буцаадаг — зөвхөн хариуны payload-аас ялгана.
/// </remarks>
public sealed class VonageGateway : ISmsGateway
{
    public static readonly Uri Endpoint = new("https://rest.nexmo.com/sms/json");

    public GatewayKind Kind => GatewayKind.Vonage;
    public string DisplayName => "Vonage (Nexmo)";

    private readonly HttpClient http;
    private readonly Func<VonageOptions> options;

    public VonageGateway(HttpClient http, Func<VonageOptions> options)
    {
        this.http = http;
        this.options = options;
    }

    /// <summary>
    /// The delegate is called again on each access, so this reflects the current settings.
    /// </summary>
    public bool IsReady => options().IsConfigured;
    public string? NotReadyReason => IsReady ? null : "Тохиргоо → Vonage хэсэгт API key, secret, илгээгчийн нэрийг оруулна уу.";

    public async Task<SendResult> SendAsync(string phone, string text, CancellationToken cancellationToken)
    {
        // The options are read once so that the whole send uses one consistent snapshot.
        var o = options();
        // With incomplete settings, the call fails with tokenInvalid set and makes no network
        // request.
        if (!o.IsConfigured) return SendResult.Fail(NotReadyReason!, tokenInvalid: true);

        var form = new Dictionary<string, string>
        {
            ["api_key"] = o.ApiKey,
            ["api_secret"] = o.ApiSecret,
            ["from"] = o.From,
            ["to"] = Contacts.PhoneNumber.ToInternational(phone, o.CountryCode),
            ["text"] = text,
        };

        // Кирилл мессеж GSM-7-д ногдохгүй тул unicode чиглэл шаардлагатай.
        if (!Messaging.SmsEncoding.IsGsm7(text)) form["type"] = "unicode";

        HttpResponseMessage response;
        try
        {
            // Only HttpRequestException is turned into a failed result. Cancellation and JSON read
            // errors propagate to the caller.
            response = await http.PostAsync(Endpoint, new FormUrlEncodedContent(form), cancellationToken)
                .ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            return SendResult.Fail($"Сүлжээний алдаа: {ex.Message}");
        }

        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                // Only 401 and 403 are flagged as credential problems; any other non-success
                // status is a plain failure.
                var token = response.StatusCode is System.Net.HttpStatusCode.Unauthorized
                            or System.Net.HttpStatusCode.Forbidden;
                return SendResult.Fail($"HTTP {(int)response.StatusCode} {response.ReasonPhrase}", tokenInvalid: token);
            }

            // A null body is passed through, and Interpret reports it as an empty reply.
            var body = await response.Content.ReadFromJsonAsync<VonageResponse>(cancellationToken).ConfigureAwait(false);
            return Interpret(body, o);
        }
    }

    /// <summary>Vonage-ийн хариуг төлөвт хөрвүүлнэ.</summary>
    internal static SendResult Interpret(VonageResponse? body, VonageOptions o)
    {
        var messages = body?.Messages;
        if (messages is null || messages.Count == 0)
            return SendResult.Fail("Vonage хариу хоосон байна.");

        // A long text can come back as several message entries. Any status other than "0" fails
        // the whole send, and the first failing entry is reported.
        var failed = messages.FirstOrDefault(m => m.Status != "0");
        if (failed is not null)
        {
            // These four status values set tokenInvalid; any other failing status is a plain
            // failure.
            var token = failed.Status is "2" or "4" or "9" or "29";
            return SendResult.Fail($"Vonage ({failed.Status}): {failed.ErrorText}", tokenInvalid: token);
        }

        // The balance is read from the last entry and parsed with the invariant culture, so
        // "0.1500" becomes 0.15. A missing or unparseable balance falls through to Ok without
        // info.
        if (decimal.TryParse(messages[^1].RemainingBalance, System.Globalization.NumberStyles.Number,
                              System.Globalization.CultureInfo.InvariantCulture, out var balance))
        {
            var info = $"Үлдэгдэл: €{balance:0.00}";
            // For example, a balance of 0.15 against the default 0.20 on a prepaid account still
            // reports success, because the message was accepted, but sets ShouldStop. Post-paid
            // accounts never stop on balance.
            if (!o.IsPostPaid && balance < o.MinimumBalance)
                return new SendResult(true, "Vonage үлдэгдэл дууссан байна.", Info: info, ShouldStop: true);
            return SendResult.Ok(info);
        }

        return SendResult.Ok();
    }

    /// <summary>
    /// All fields are typed as strings, so the reply's values must arrive as JSON strings. Numeric
    /// parsing happens in Interpret.
    /// </summary>
    internal sealed class VonageResponse
    {
        [JsonPropertyName("message-count")] public string? MessageCount { get; set; }
        [JsonPropertyName("messages")] public List<VonageMessage>? Messages { get; set; }
    }

    internal sealed class VonageMessage
    {
        [JsonPropertyName("status")] public string? Status { get; set; }
        [JsonPropertyName("error-text")] public string? ErrorText { get; set; }
        [JsonPropertyName("remaining-balance")] public string? RemainingBalance { get; set; }
        [JsonPropertyName("message-id")] public string? MessageId { get; set; }
    }
}
