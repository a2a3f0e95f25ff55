using System.Buffers;
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;
using TelnoMex.Core.Data;

namespace TelnoMex.Core.Licensing;

/// <summary>The licence file carried inside a customer's key — a canonical JSON string.</summary>
public sealed class LicensePayload
{
    /// <summary>
    /// The payload is serialized with default options, so the JSON property names and the declared
    /// order decide the exact bytes that are signed; renaming or reordering a property changes
    /// every future signature.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("v")]   public int    Version   { get; set; } = 1;
    [System.Text.Json.Serialization.JsonPropertyName("mid")] public string MachineId { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("name")] public string LicensedTo { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("plan")] public string Plan      { get; set; } = "lifetime";
    [System.Text.Json.Serialization.JsonPropertyName("exp")]  public string? Expires  { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("iss")]  public string Issued    { get; set; } = "";
}

/// <summary>The key format and its signing core. A key is three dot-separated parts: the prefix,
/// the base-64url payload and the base-64url ECDSA signature over that payload.</summary>
public static class LicenseFormat
{
    public const string Prefix = "QB1";

    /// <summary>The ECDSA P-256 <b>public</b> key, base-64, X.509 SubjectPublicKeyInfo DER form.
    /// Only the private half can make a signature that verifies against this.</summary>
    public const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEqzWMaggkouWYGnGxJqBR8S1ZwsKuv1CuxTQ6uuwCCFbeo48yOnvRB4d87N8i+zEuQ1c8jaP8xBVtlkNCxFwwBA==";

    public static string Sign(LicensePayload payload, ECDsa privateKey)
    {
        // The signature covers these exact UTF-8 bytes, and Verify checks the same bytes before
        // deserializing, so key bytes are never re-serialized.
        var json = JsonSerializer.SerializeToUtf8Bytes(payload);
        var sig  = privateKey.SignData(json, HashAlgorithmName.SHA256);
        return $"{Prefix}.{B64Url(json)}.{B64Url(sig)}";
    }

    /// <summary>Verify a key against the given base-64 public key; null when it is malformed or forged.</summary>
    public static LicensePayload? Verify(string key, string publicKeyBase64)
    {
        try
        {
            // Keys pasted from email often carry line breaks or spaces; they are stripped before
            // splitting, so such breaks inside a part do not invalidate the key.
            key = key.Trim().Replace("\r", "").Replace("\n", "").Replace(" ", "");
            var parts = key.Split('.');
            // Exactly three parts with the expected prefix are required; anything else is rejected
            // before any decoding.
            if (parts.Length != 3 || parts[0] != Prefix) return null;

            var json = FromB64Url(parts[1]);
            var sig  = FromB64Url(parts[2]);
            using var ec = ECDsa.Create();
            ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);
            // The signature is checked before the JSON is parsed, so an unsigned payload never
            // reaches the deserializer.
            if (!ec.VerifyData(json, sig, HashAlgorithmName.SHA256)) return null;
            return JsonSerializer.Deserialize<LicensePayload>(json);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or JsonException or ArgumentException)
        {
            return null; // garbled or forged input must fail closed, never throw into the app
        }
    }

    /// <summary>RFC 4648 §5 URL-safe, unpadded base-64 — what the key string carries.</summary>
    public static string B64Url(byte[] b) => Convert.ToBase64String(b)
        .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] FromB64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Restores the padding that B64Url trimmed; e.g. a 22-character part needs (4 - 22 % 4) %
        // 4 = 2 '=' characters.
        var pad = (4 - s.Length % 4) % 4;
        return Convert.FromBase64String(s + new string('=', pad));
    }
}
