// Stand-in for the licence and payment server, which is not part of this repo. It answers the
// app's /api/license calls as a payment server that is never paid: invoices stay unpaid until they
// lapse, and no serial is ever issued. An invoice carries a QR code of its payment URL. Orders live
// in memory only.
// Run: dotnet run --project stubs/LicenseServer -- --urls http://127.0.0.1:5080
// and point the app at it with OBNOMEX_LICENSE_API=http://127.0.0.1:5080/api/license
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using QRCoder;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(o =>
{
    o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower;
    o.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
});
var app = builder.Build();

const decimal Price = 50000m;
const int LicenseDays = 365;
var invoiceLifetime = TimeSpan.FromMinutes(15);
var orders = new ConcurrentDictionary<string, Order>();

var api = app.MapGroup("/api/license");

api.MapPost("/invoice", (LicenseRequest req, HttpRequest http) =>
{
    if (req.PcId <= 0) return BadPcId();
    var orderId = Convert.ToHexString(RandomNumberGenerator.GetBytes(6));
    var order = new Order(req.PcId, DateTimeOffset.UtcNow + invoiceLifetime);
    orders[orderId] = order;
    var payUrl = $"{http.Scheme}://{http.Host}/pay/{orderId}";
    using var qr = QRCodeGenerator.GenerateQrCode(payUrl, QRCodeGenerator.ECCLevel.M);
    return Results.Ok(new LicenseReply("invoice")
    {
        OrderId = orderId,
        Amount = Price,
        Currency = "MNT",
        Description = $"Zenveza SMS {req.Version} — {LicenseDays} хоногийн лиценз",
        LicenseDays = LicenseDays,
        ExpiresAt = order.ExpiresAt,
        ShortUrl = payUrl,
        QrImage = Convert.ToBase64String(new PngByteQRCode(qr).GetGraphic(8)),
    });
});

api.MapPost("/check", (LicenseRequest req) =>
{
    if (req.PcId <= 0) return BadPcId();
    // An order is open only for the computer that made it and until it lapses; a lapsed one is
    // dropped. No payment ever arrives, so an open order stays pending.
    if (req.OrderId is not null && orders.TryGetValue(req.OrderId, out var order) && order.PcId == req.PcId)
    {
        if (order.ExpiresAt > DateTimeOffset.UtcNow)
            return Results.Ok(new LicenseReply("pending") { OrderId = req.OrderId, ExpiresAt = order.ExpiresAt });
        orders.TryRemove(req.OrderId, out _);
    }
    return Results.Ok(new LicenseReply("expired") { OrderId = req.OrderId });
});

// Nothing is ever paid, so no computer has a licence to restore.
api.MapPost("/status", (LicenseRequest req) =>
    req.PcId <= 0 ? BadPcId() : Results.Ok(new LicenseReply("none")));

// The short payment link: this stand-in takes no payment.
app.MapGet("/pay/{orderId}", (string orderId) => orders.ContainsKey(orderId)
    ? Results.Text($"Нэхэмжлэх {orderId}: энэ туршилтын сервер төлбөр хүлээн авдаггүй.")
    : Results.NotFound());

app.Run();

static IResult BadPcId() => Results.BadRequest(new { Message = "Компьютерийн код (pc_id) буруу байна." });

/// <summary>Body of every call: pc_id plus version (invoice) or order_id (check).</summary>
record LicenseRequest(int PcId, string? Version, string? OrderId);

/// <summary>An unpaid invoice.</summary>
record Order(int PcId, DateTimeOffset ExpiresAt);

/// <summary>The reply object; null fields are left out.</summary>
record LicenseReply(string Status)
{
    public string? OrderId { get; init; }
    public decimal? Amount { get; init; }
    public string? Currency { get; init; }
    public string? Description { get; init; }
    public int? LicenseDays { get; init; }
    public DateTimeOffset? ExpiresAt { get; init; }
    public string? ShortUrl { get; init; }
    public string? QrImage { get; init; }
    public string? Message { get; init; }
}
