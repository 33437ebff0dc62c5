using System.Globalization;
using System.Net;
using System.Text;
using Zenveza.Sms.Core.Contacts;
using Zenveza.Sms.Core.Gateways;
using Zenveza.Sms.Core.Messaging;
using Zenveza.Sms.Core.Sending;

namespace Zenveza.Sms.Core.Tests;

/// <summary>Answers each request with the next body (the last one repeats) and keeps the posted forms.</summary>
internal sealed class VonageHandler(HttpStatusCode status, params string[] bodies) : HttpMessageHandler
{
    public List<Dictionary<string, string>> Forms { get; } = [];
    public Uri? RequestUri { get; private set; }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        RequestUri = request.RequestUri;
        var form = await request.Content!.ReadAsStringAsync(cancellationToken);
        Forms.Add(form.Split('&').Select(p => p.Split('='))
            .ToDictionary(p => WebUtility.UrlDecode(p[0]), p => WebUtility.UrlDecode(p[1])));
        var body = bodies[Math.Min(Forms.Count, bodies.Length) - 1];
        return new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
    }
}

public sealed class GatewayTests
{
    private static readonly VonageOptions Account = new() { ApiKey = "key", ApiSecret = "secret", From = "Zenveza" };

    private static string Reply(string balance) =>
        $$"""{"message-count":"1","messages":[{"status":"0","message-id":"m1","remaining-balance":"{{balance}}"}]}""";

    [Fact]
    public async Task Campaign_through_vonage_reports_the_balance_and_stops_when_it_runs_low()
    {
        var handler = new VonageHandler(HttpStatusCode.OK, Reply("3.50000000"), Reply("0.15000000"));
        var gateway = new VonageGateway(new HttpClient(handler), () => Account);
        var contacts = new[] { new Contact("99112233"), new Contact("88112233"), new Contact("95112233") };
        var options = new CampaignOptions { DelayBetweenMessages = TimeSpan.Zero, Render = new RenderOptions { Transliterate = false } };
        var progress = new ListProgress<CampaignProgress>();

        var plan = CampaignPlanner.Build(contacts, new MessageTemplate("Сайн байна уу"), options);
        var result = await new CampaignRunner().RunAsync(plan, gateway, options, progress);

        Assert.Equal((CampaignOutcome.StoppedByGateway, 2, 1), (result.Outcome, result.Sent, result.NotAttempted));
        Assert.Equal([DeliveryStatus.Sent, DeliveryStatus.Sent, DeliveryStatus.Pending], contacts.Select(c => c.Status));
        Assert.Equal($"Үлдэгдэл: €{0.15m:0.00}", progress.Items[^1].GatewayInfo);
        Assert.Equal(VonageGateway.Endpoint, handler.RequestUri);
        var form = handler.Forms[0];
        Assert.Equal(("key", "secret", "Zenveza", "97699112233"), (form["api_key"], form["api_secret"], form["from"], form["to"]));
        Assert.Equal(("Сайн байна уу", "unicode"), (form["text"], form["type"]));
    }

    [Theory]
    [InlineData("""{"status":"0","remaining-balance":"0.15"}""", false, true, true, false, "үлдэгдэл дууссан", "0.15")]
    [InlineData("""{"status":"0","remaining-balance":"0.15"}""", true, true, false, false, null, "0.15")]
    [InlineData("""{"status":"0"}""", false, true, false, false, null, null)]
    [InlineData("""{"status":"1","error-text":"Throttled"}""", false, false, false, false, "Vonage (1): Throttled", null)]
    [InlineData("""{"status":"4","error-text":"Bad Credentials"}""", false, false, false, true, "Vonage (4): Bad Credentials", null)]
    [InlineData("""{"status":"0","remaining-balance":"9"},{"status":"9","error-text":"Partner quota exceeded"}""", false, false, false, true, "Vonage (9)", null)]
    [InlineData("", false, false, false, false, "хоосон", null)]
    public async Task The_reply_body_decides_success_stop_and_credential_errors(
        string parts, bool postPaid, bool success, bool stop, bool tokenInvalid, string? error, string? balance)
    {
        var handler = new VonageHandler(HttpStatusCode.OK, $$"""{"messages":[{{parts}}]}""");
        var gateway = new VonageGateway(new HttpClient(handler), () => Account with { IsPostPaid = postPaid });

        var r = await gateway.SendAsync("99112233", "Sain baina uu", CancellationToken.None);

        Assert.Equal((success, stop, tokenInvalid, stop || tokenInvalid), (r.Success, r.ShouldStop, r.TokenInvalid, r.Fatal));
        if (error is null) Assert.Null(r.Error);
        else Assert.Contains(error, r.Error, StringComparison.OrdinalIgnoreCase);
        var info = balance is null ? null : $"Үлдэгдэл: €{decimal.Parse(balance, CultureInfo.InvariantCulture):0.00}";
        Assert.Equal(info, r.Info);
        Assert.False(handler.Forms[0].ContainsKey("type"));
    }

    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, true)]
    [InlineData(HttpStatusCode.Forbidden, true)]
    [InlineData(HttpStatusCode.InternalServerError, false)]
    public async Task An_http_error_fails_and_only_refused_credentials_are_fatal(HttpStatusCode status, bool fatal)
    {
        var gateway = new VonageGateway(new HttpClient(new VonageHandler(status, "{}")), () => Account);

        var r = await gateway.SendAsync("99112233", "hi", CancellationToken.None);

        Assert.False(r.Success);
        Assert.Equal(fatal, r.Fatal);
        Assert.StartsWith($"HTTP {(int)status}", r.Error);
    }

    [Fact]
    public async Task Missing_settings_fail_before_any_request_and_a_network_error_is_not_fatal()
    {
        var handler = new VonageHandler(HttpStatusCode.OK, Reply("1.00"));
        var unconfigured = new VonageGateway(new HttpClient(handler), () => Account with { From = " " });
        var offline = new VonageGateway(new HttpClient(new ThrowingHandler()), () => Account);

        var refused = await unconfigured.SendAsync("99112233", "hi", CancellationToken.None);
        var down = await offline.SendAsync("99112233", "hi", CancellationToken.None);

        Assert.False(unconfigured.IsReady);
        Assert.Equal((false, true, unconfigured.NotReadyReason), (refused.Success, refused.Fatal, refused.Error));
        Assert.Empty(handler.Forms);
        Assert.Equal((false, false), (down.Success, down.Fatal));
        Assert.StartsWith("Сүлжээний алдаа", down.Error);
    }

    private sealed class ThrowingHandler : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            throw new HttpRequestException("offline");
    }
}
