namespace Zenveza.Sms.App.Services;

/// <summary>Модемын мэдээлэл.</summary>
/// <param name="Manufacturer">Үйлдвэрлэгч (жш. Sierra Wireless, Inc.)</param>
/// <param name="Model">Загвар (жш. EM7165)</param>
/// <param name="Revision">Фирмверийн хувилбар</param>
/// <param name="Imei">Модемын IMEI</param>
/// <param name="Operator">Одоогийн SIM оператор</param>
/// <param name="SignalPercent">Сигналын хүч, 0–100</param>
public sealed record ModemInfo(
    string Manufacturer,
    string Model,
    string Revision,
    string Imei,
    string Operator,
    int? SignalPercent);
