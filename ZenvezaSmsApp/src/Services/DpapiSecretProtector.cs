/*
 * Encrypts strings with Windows DPAPI, bound to the current Windows user plus a fixed entropy
 * value, and stores them as base64 text. An empty input maps to an empty output in both
 * directions.
 */
using System.Security.Cryptography;
using System.Text;

using Zenveza.Sms.Core.Settings;

namespace Zenveza.Sms.App.Services;

/// <summary>DPAPI (CurrentUser scope) plus a fixed entropy tag, base64 encoded.</summary>
public sealed class DpapiSecretProtector : ISecretProtector
{
    /// <summary>
    /// Unprotect must use the same bytes as Protect; a different value makes stored secrets fail to
    /// decrypt and come back empty.
    /// </summary>
    private static readonly byte[] Entropy = "ObnoMex/v2"u8.ToArray();

    public string Protect(string plainText)
    {
        if (string.IsNullOrEmpty(plainText)) return string.Empty;
        var buffer = ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText), Entropy, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(buffer);
    }

    public string Unprotect(string protectedText)
    {
        if (string.IsNullOrEmpty(protectedText)) return string.Empty;
        try
        {
            var buffer = ProtectedData.Unprotect(Convert.FromBase64String(protectedText), Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(buffer);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return string.Empty;
        }
    }
}
