/*
 * Sends SMS through the connected GSM modem as an ISmsGateway. It analyses the text's encoding,
 * may pad it, builds one PDU per segment and sends them all in a single ModemService call under
 * its lock. Failures come back as SendResult values, but cancellation propagates as an exception.
 */
using GsmComm.PduConverter.SmartMessaging;
using Zenveza.Sms.Core.Gateways;
using Zenveza.Sms.Core.Messaging;

namespace Zenveza.Sms.App.Services;

/// <summary>
/// GSM модемоор SMS илгээдэг <see cref="ISmsGateway"/>. Илгээлтийг ModemService-ээр дамжуулна.
/// </summary>
public sealed class ModemGateway : ISmsGateway
{
    private readonly ModemService _modem;

    public ModemGateway(ModemService modem) => _modem = modem;

    public GatewayKind Kind => GatewayKind.Modem;

    public string DisplayName => "GSM модем" + (_modem.PortName is { } p ? $" ({p})" : string.Empty);

    public bool IsReady => _modem.IsConnected;

    public string? NotReadyReason => IsReady ? null : "Модем холбогдоогүй байна. \"Төхөөрөмж\" хэсгээс холбоно уу.";

    public async Task<SendResult> SendAsync(string phone, string text, CancellationToken cancellationToken)
    {
        // A missing connection is reported as retryable, unlike send errors.
        if (!_modem.IsConnected)
            return SendResult.Fail(NotReadyReason, retryable: true);

        var info = SmsEncoding.Analyze(text);

        var isUcs2 = info.Coding == SmsCoding.Ucs2;
        // Under GSM 7-bit packing, a septet count of 7 mod 8 leaves seven spare bits in the last
        // octet. One space fills them, so 15 units become 16. The strict upper bound keeps the
        // space from forcing a second segment.
        var pad = !isUcs2 && info.Segments == 1 && info.Units % 8 == 7 && info.Units < SmsEncoding.Gsm7Single;
        if (pad)
            text += " ";

        try
        {
            var pdus = SmartMessageFactory.CreateConcatTextMessage(text, isUcs2, phone);
            // All segments go out in one locked call, so no other modem operation can run between
            // parts.
            await _modem.WithModemAsync(comm =>
            {
                foreach (var pdu in pdus)
                    comm.SendMessage(pdu);
                return true;
            }, cancellationToken);

            return SendResult.Ok(pdus.Length > 1 ? $"{pdus.Length} хэсэгтэй SMS" : null);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than turned into a failed result.
            throw;
        }
        catch (Exception ex)
        {
            return SendResult.Fail(Describe(ex), retryable: false);
        }
    }

    private static string Describe(Exception ex) => ex switch
    {
        GsmComm.GsmCommunication.MessageServiceErrorException mse => $"SMS үйлчилгээний алдаа ({mse.ErrorCode}): {mse.Message}",
        GsmComm.GsmCommunication.MobileEquipmentErrorException mee => $"Модемын алдаа ({mee.ErrorCode}): {mee.Message}",
        TimeoutException => "Модем хариу өгсөнгүй (timeout).",
        _ => ex.Message
    };
}
