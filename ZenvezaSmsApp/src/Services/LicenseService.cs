/*
 * Checks an SKGL serial key against a fixed secret phase and this computer's machine code, and
 * saves it to settings once it passes. Check turns every outcome into a LicenseStatus, including
 * exceptions thrown during validation. Status and IsLicensed rerun Check on the stored key each
 * time they are read, and Activate reruns it before saving.
 */
using SKGL;
using Zenveza.Sms.Core.Settings;

namespace Zenveza.Sms.App.Services;

/// <summary>Лицензийн төлөв.</summary>
public sealed record LicenseStatus(bool IsValid, string Message, DateTime? ExpiresOn);

/// <summary>
/// SKGL serial түлхүүрийг энэ компьютерийн кодтой холбож шалгадаг үйлчилгээ.
/// </summary>
public sealed class LicenseService
{
    private const string VendorSecret = "<SKGL_SECRET_PHASE>";

    private readonly ISettingsStore _settings;

    public LicenseService(ISettingsStore settings) => _settings = settings;

    /// <summary>Лицензгүй үед илгээх боломжтой SMS-ийн тоо.</summary>
    public const int TrialSmsLimit = 1;

    /// <summary>
    /// Лиценз шалгах API-ийн хаяг. Орчны хувьсагчаар солих боломжтой.
    /// </summary>
    public static Uri ApiUrl
    {
        get
        {
            // A non-empty environment variable overrides the built-in address; an empty or missing
            // one falls back to it.
            var fromEnv = Environment.GetEnvironmentVariable("OBNOMEX_LICENSE_API");
            return new Uri(fromEnv is { Length: > 0 } ? fromEnv : "https://beta.smsvendor.example/api/license");
        }
    }

    private string? _machineCode;

    /// <summary>Энэ компьютерийн код.</summary>
    public string MachineCode => _machineCode ??= new Generate().MachineCode.ToString();

    public LicenseStatus Status => Check(_settings.Current.LicenseKey);

    public bool IsLicensed => Status.IsValid;

    public LicenseStatus Check(string? key)
    {
        // A null, empty or whitespace-only key means nothing is activated and gets no expiry date.
        if (string.IsNullOrWhiteSpace(key))
            return new LicenseStatus(false, "Лиценз идэвхжүүлээгүй байна.", null);

        try
        {
            var validator = new Validate
            {
                secretPhase = VendorSecret,
                Key = key.Trim()
            };

            // The checks run in the order format, machine, expiry, and the first one that fails
            // decides the message. An expired key still reports its date.
            if (!validator.IsValid)
                return new LicenseStatus(false, "Serial түлхүүр буруу байна.", null);
            if (!validator.IsOnRightMachine)
                return new LicenseStatus(false, "Энэ serial өөр компьютерт зориулагдсан байна.", null);
            if (validator.IsExpired)
                return new LicenseStatus(false, $"Serial-ийн хугацаа {validator.ExpireDate:yyyy-MM-dd}-нд дууссан.", validator.ExpireDate);

            return new LicenseStatus(true, $"Идэвхтэй — {validator.ExpireDate:yyyy-MM-dd} хүртэл.", validator.ExpireDate);
        }
        catch (Exception ex)
        {
            return new LicenseStatus(false, "Serial шалгах үед алдаа гарлаа: " + ex.Message, null);
        }
    }

    public LicenseStatus Activate(string key)
    {
        var status = Check(key);
        if (status.IsValid)
        {
            // Only a key that passes is stored, trimmed. A failing key leaves the saved key
            // unchanged.
            _settings.Current.LicenseKey = key.Trim();
            _settings.Save();
        }
        return status;
    }
}
