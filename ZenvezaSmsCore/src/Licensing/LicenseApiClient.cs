using System.Net.Http.Json;
using System.Text.Json;

namespace Zenveza.Sms.Core.Licensing;

/// <summary>
/// Лиценз худалдах, төлбөр шалгах, сэргээх серверийн клиент. Each call is a JSON POST to
/// {apiUrl}/invoice, /check or /status; every failure becomes a <see cref="LicenseApiException"/>.
/// </summary>
public sealed class LicenseApiClient
{
    private readonly HttpClient _http;
    private readonly Uri _baseUrl;

    public LicenseApiClient(HttpClient http, Uri apiUrl)
    {
        _http = http;
        // A trailing '/' makes relative segments append to the path instead of replacing its last
        // part: https://host/api/license + invoice gives https://host/api/license/invoice.
        _baseUrl = apiUrl.AbsoluteUri.EndsWith('/') ? apiUrl : new Uri(apiUrl.AbsoluteUri + "/");
    }

    /// <summary>Энэ компьютерт нэхэмжлэх үүсгэнэ (өмнө төлсөн бол serial ирнэ).</summary>
    public Task<LicenseApiResponse> CreateInvoiceAsync(int pcId, string version) =>
        PostAsync("invoice", new { pc_id = pcId, version });

    /// <summary>Нэхэмжлэхийн төлбөр орсон эсэхийг шалгана.</summary>
    public Task<LicenseApiResponse> CheckAsync(int pcId, string orderId) =>
        PostAsync("check", new { pc_id = pcId, order_id = orderId });

    /// <summary>Энэ компьютерт олгосон лиценз байгаа эсэхийг асууна.</summary>
    public Task<LicenseApiResponse> GetStatusAsync(int pcId) =>
        PostAsync("status", new { pc_id = pcId });

    private async Task<LicenseApiResponse> PostAsync(string action, object body)
    {
        bool success;
        int code;
        string text;
        try
        {
            using var response = await _http.PostAsJsonAsync(new Uri(_baseUrl, action), body).ConfigureAwait(false);
            success = response.IsSuccessStatusCode;
            code = (int)response.StatusCode;
            text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            throw new LicenseApiException($"Лицензийн серверт холбогдож чадсангүй: {ex.Message}", ex);
        }
        catch (TaskCanceledException ex)
        {
            // No caller token is passed, so a cancellation can only be the HttpClient timeout.
            throw new LicenseApiException("Лицензийн сервер хугацаандаа хариу өгсөнгүй. Дахин оролдоно уу.", ex);
        }

        var parsed = Parse(text);
        if (!success)
            throw new LicenseApiException(string.IsNullOrWhiteSpace(parsed?.Message)
                ? $"Лицензийн сервер алдаа буцаалаа (HTTP {code})."
                : parsed.Message);
        return parsed ?? throw new LicenseApiException("Лицензийн серверийн хариуг уншиж чадсангүй.");
    }

    /// <summary>Returns null for an empty or malformed body.</summary>
    private static LicenseApiResponse? Parse(string text)
    {
        try
        {
            return JsonSerializer.Deserialize<LicenseApiResponse>(text);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
