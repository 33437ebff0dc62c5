/*
 * Checks LicenseApiClient against an in-memory HttpMessageHandler that records the last request
 * URI and JSON body, then replies with a fixed status and body or throws. The tests cover how
 * endpoint paths are built from the base URI and how pc_id, version and order_id go into the body.
 * They also check how the status field maps to IsInvoice, HasSerial and IsExpired. Finally, they
 * check that HTTP errors, network failures and non-JSON bodies all surface as LicenseApiException.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Zenveza.Sms.Core.Licensing;

namespace Zenveza.Sms.Core.Tests;

public sealed class LicenseApiClientTests
{
    [Fact]
    public async Task CreateInvoice_posts_to_the_invoice_segment_and_reads_the_invoice()
    {
        var handler = new FakeHandler(HttpStatusCode.OK, """
            {"status":"invoice","order_id":"A1","amount":50000,"currency":"MNT","description":"1 жил",
             "license_days":365,"expires_at":"2030-01-02T03:04:05+08:00","short_url":"https://pay/x"}
            """);
        // This base URI has no trailing slash while the next test's has one, yet both calls land
        // on a segment under /api/license. The client therefore appends the segment in both forms.
        var client = new LicenseApiClient(new HttpClient(handler), new Uri("https://host/api/license"));

        var r = await client.CreateInvoiceAsync(12345, "2.1.0");

        Assert.Equal("https://host/api/license/invoice", handler.Uri!.AbsoluteUri);
        Assert.Equal(12345, handler.Body!.RootElement.GetProperty("pc_id").GetInt32());
        Assert.Equal("2.1.0", handler.Body.RootElement.GetProperty("version").GetString());
        Assert.True(r.IsInvoice);
        Assert.False(r.HasSerial || r.IsExpired);
        // The amount is read as a decimal, and expires_at keeps its +08:00 offset.
        Assert.Equal(("A1", 50000m, 365), (r.OrderId, r.Amount, r.LicenseDays));
        Assert.Equal(new DateTimeOffset(2030, 1, 2, 3, 4, 5, TimeSpan.FromHours(8)), r.ExpiresAt);
    }

    [Fact]
    public async Task Reads_a_serial_and_an_expired_invoice()
    {
        var paid = new FakeHandler(HttpStatusCode.OK, """{"status":"paid","serial_key":"AAAA-BBBB"}""");
        var status = await new LicenseApiClient(new HttpClient(paid), new Uri("https://host/api/license/"))
            .GetStatusAsync(7);
        Assert.Equal("https://host/api/license/status", paid.Uri!.AbsoluteUri);
        Assert.True(status.HasSerial);
        Assert.Equal("AAAA-BBBB", status.SerialKey);

        var lapsed = new FakeHandler(HttpStatusCode.OK, """{"status":"expired","order_id":"A1"}""");
        var check = await new LicenseApiClient(new HttpClient(lapsed), new Uri("https://host/api/license"))
            .CheckAsync(7, "A1");
        Assert.Equal("A1", lapsed.Body!.RootElement.GetProperty("order_id").GetString());
        Assert.True(check.IsExpired);
        Assert.False(check.HasSerial);
    }

    [Fact]
    public async Task Error_status_throws_with_the_server_message()
    {
        var handler = new FakeHandler(HttpStatusCode.BadRequest, """{"message":"pc_id буруу байна."}""");
        var client = new LicenseApiClient(new HttpClient(handler), new Uri("https://host/api/license"));

        // On a non-success status, the server's message field becomes the exception message
        // unchanged.
        var ex = await Assert.ThrowsAsync<LicenseApiException>(() => client.GetStatusAsync(1));
        Assert.Equal("pc_id буруу байна.", ex.Message);
    }

    [Fact]
    public async Task Network_failure_and_unreadable_body_throw_LicenseApiException()
    {
        // One handler throws HttpRequestException before any response, and the other returns 200
        // with a body that is not JSON. Both must come out as LicenseApiException with the same
        // message prefix.
        var down = new FakeHandler(new HttpRequestException("refused"));
        var garbled = new FakeHandler(HttpStatusCode.OK, "<html>");

        foreach (var handler in new[] { down, garbled })
        {
            var client = new LicenseApiClient(new HttpClient(handler), new Uri("https://host/api/license"));
            var ex = await Assert.ThrowsAsync<LicenseApiException>(() => client.CheckAsync(1, "A1"));
            Assert.StartsWith("Лицензийн", ex.Message);
        }
    }

    /// <summary>Answers every request with one fixed response or failure and keeps what was sent.</summary>
    private sealed class FakeHandler : HttpMessageHandler
    {
        private readonly HttpStatusCode _status;
        /// <summary>
        /// Defaults to empty so the handler built by the failure constructor still holds a non-null
        /// body.
        /// </summary>
        private readonly string _json = string.Empty;
        private readonly Exception? _failure;

        public FakeHandler(HttpStatusCode status, string json) => (_status, _json) = (status, json);
        public FakeHandler(Exception failure) => _failure = failure;

        public Uri? Uri { get; private set; }
        public JsonDocument? Body { get; private set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Uri = request.RequestUri;
            // The request is recorded before the failure is thrown, so the failing case still
            // exposes Uri and Body. Assumes every request carries JSON content.
            Body = JsonDocument.Parse(await request.Content!.ReadAsStringAsync(cancellationToken));
            if (_failure is not null) throw _failure;
            return new HttpResponseMessage(_status) { Content = new StringContent(_json, Encoding.UTF8, "application/json") };
        }
    }
}
