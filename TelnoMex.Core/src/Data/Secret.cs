using System;
using System.Security.Cryptography;
using System.Text;

namespace TelnoMex.Core.Data;

/// <summary>
/// Protects secrets at rest on this machine only.
/// </summary>
public static class Secret
{
    /// <summary>
    /// Extra entropy stops another program using the same machine scope from reading these values
    /// without it.
    /// </summary>
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("TelnoMex.v1");

    /// <summary>
    /// LocalMachine scope: any account on this PC can decrypt, but no other PC can.
    /// </summary>
    public static string Protect(string plain)
    {
        // Off Windows this throws rather than storing the value unprotected.
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Secrets are only stored on Windows.");
        return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), Entropy, DataProtectionScope.LocalMachine));
    }

    // Fail closed: if we can't decrypt (different machine, reinstall), the user
    // re-enters the password rather than the app guessing.
    public static string? Unprotect(string? protectedValue)
    {
        // Empty input and non-Windows both return null, the same result as a failed decrypt.
        if (string.IsNullOrEmpty(protectedValue) || !OperatingSystem.IsWindows()) return null;
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedValue), Entropy, DataProtectionScope.LocalMachine));
        }
        catch (CryptographicException) { return null; }
        catch (FormatException) { return null; }
    }
}
