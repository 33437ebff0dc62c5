namespace Zenveza.Sms.Core.Gateways;

/// <summary>Бодит SMS илгээхгүй туршилтын горим.</summary>
public sealed class SimulationGateway : ISmsGateway
{
    /// <summary>How long each simulated send takes.</summary>
    private static readonly TimeSpan SendTime = TimeSpan.FromMilliseconds(150);

    public GatewayKind Kind => GatewayKind.Simulation;
    public string DisplayName => "Туршилтын горим";
    public bool IsReady => true;
    public string NotReadyReason => string.Empty;

    public async Task<SendResult> SendAsync(string phone, string text, CancellationToken cancellationToken)
    {
        // Cancellation during the delay throws instead of returning a result, like a real send
        // would.
        await Task.Delay(SendTime, cancellationToken).ConfigureAwait(false);
        // Always succeeds, so failure handling is never exercised in this mode.
        return SendResult.Ok("Туршилт: SMS илгээгдээгүй.");
    }
}
