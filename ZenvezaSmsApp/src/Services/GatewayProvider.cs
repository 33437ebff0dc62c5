using System.Net.Http;

using Zenveza.Sms.Core.Gateways;
using Zenveza.Sms.Core.Settings;

namespace Zenveza.Sms.App.Services;

/// <summary>
/// Resolves the send gateway from the chosen <see cref="GatewayKind"/>. The modem instance is
/// shared with the inbox; the Vonage client is built once and reads its options from the stored
/// settings whenever it needs them.
/// </summary>
public sealed class GatewayProvider
{
    private readonly ISettingsStore settings;
    private readonly ISecretProtector protector;
    private readonly ModemGateway modem;
    private readonly IHttpClientFactory httpClientFactory;
    private readonly SimulationGateway _simulation = new();
    private VonageGateway? _vonage;

    public GatewayProvider(ISettingsStore settings, ISecretProtector protector, ModemGateway modem, IHttpClientFactory httpClientFactory)
    {
        this.settings = settings;
        this.protector = protector;
        this.modem = modem;
        this.httpClientFactory = httpClientFactory;
    }

    /// <summary>
    /// Read on every access, so changing the gateway setting takes effect on the next send without
    /// rebuilding the provider.
    /// </summary>
    public ISmsGateway Current => settings.Current.Gateway switch
    {
        GatewayKind.Vonage => _vonage ??= new VonageGateway(httpClientFactory.CreateClient("vonage"), VonageOptions),
        GatewayKind.Simulation => _simulation,
        _ => modem,
    };

    private VonageOptions VonageOptions()
    {
        var v = settings.Current.Vonage;
        return new VonageOptions
        {
            ApiKey = v.ApiKey,
            ApiSecret = protector.Unprotect(v.ApiSecretProtected),
            From = v.From,
            IsPostPaid = v.IsPostPaid,
            MinimumBalance = v.MinimumBalance,
        };
    }
}
