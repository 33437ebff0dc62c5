using System.Text.Json.Serialization;

namespace Zenveza.Sms.Core.Licensing;

/// <summary>Лицензийн серверийн хариу (snake_case JSON объект).</summary>
public sealed class LicenseApiResponse
{
    /// <summary>One of invoice, pending, paid, expired or none.</summary>
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("serial_key")] public string? SerialKey { get; set; }
    [JsonPropertyName("order_id")] public string? OrderId { get; set; }

    /// <summary>Base64 PNG, either bare or as a data URI.</summary>
    [JsonPropertyName("qr_image")] public string? QrImage { get; set; }
    [JsonPropertyName("short_url")] public string? ShortUrl { get; set; }
    [JsonPropertyName("amount")] public decimal? Amount { get; set; }
    [JsonPropertyName("currency")] public string? Currency { get; set; }
    [JsonPropertyName("description")] public string? Description { get; set; }
    [JsonPropertyName("license_days")] public int? LicenseDays { get; set; }
    [JsonPropertyName("expires_at")] public DateTimeOffset? ExpiresAt { get; set; }

    /// <summary>Text for the user that the server sends with an error.</summary>
    [JsonPropertyName("message")] public string? Message { get; set; }

    /// <summary>A serial takes precedence over any status.</summary>
    public bool HasSerial => !string.IsNullOrWhiteSpace(SerialKey);
    public bool IsInvoice => Status == "invoice";
    public bool IsExpired => Status == "expired";
}
