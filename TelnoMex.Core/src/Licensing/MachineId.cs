using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace TelnoMex.Core.Licensing;

// The Machine ID is what identifies this Windows install for licensing. It is a one-way hash of
// the Windows MachineGuid — stable for the life of the install, but it cannot be reversed to read
// the GUID, and it discloses nothing about the machine beyond "a machine".
public static class MachineId
{
    static readonly Lazy<string> _value = new(Compute);

    /// <summary>The Machine ID for this install, hyphenated for a support call, e.g. A2B3-C4D5-E6F7-G8H9.</summary>
    public static string Value => _value.Value;

    /// <summary>
    /// Runs once per process through the Lazy, so the ID cannot change while the app is running.
    /// </summary>
    static string Compute()
    {
        // Not on Windows (a dev run on macOS/Linux, or tests): fall back to the machine name.
        var seed = Environment.MachineName;

        if (OperatingSystem.IsWindows())
        {
            try
            {
                using var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                // A missing key or value keeps the machine-name seed rather than failing, and any
                // registry error is swallowed for the same reason.
                seed = (k?.GetValue("MachineGuid") as string) ?? seed;
            }
            catch { }
        }
        // The seed is lower-cased so GUID casing cannot change the ID; the fixed prefix keeps this
        // hash distinct from other SHA-256 hashes of the same GUID.
        var h = SHA256.HashData(Encoding.UTF8.GetBytes("TelnoMex|" + seed.ToLowerInvariant()));
        // 10 bytes are 80 bits, giving exactly 16 base-32 characters, which Format splits into
        // four groups of four.
        return Format(Base32(h.AsSpan(0, 10)));
    }

    // Base-32 keeps the Machine ID to the characters that are legible on a phone call: no 0/O or
    // 1/I ambiguity, and nothing that needs shifting between cases.
    const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    static string Base32(ReadOnlySpan<byte> data)
    {
        var sb = new StringBuilder();
        int buffer = 0, bits = 0;
        foreach (var b in data)
        {
            // Only the low bits still pending are read; higher bits shifted past are masked off by
            // the & 31 below.
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                sb.Append(Alphabet[(buffer >> (bits - 5)) & 31]);
                bits -= 5;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Characters beyond a multiple of four are dropped; the 16-character input here always divides
    /// evenly.
    /// </summary>
    public static string Format(string raw) =>
        string.Join("-", Enumerable.Range(0, raw.Length / 4).Select(i => raw.Substring(i * 4, 4)));

    /// <summary>
    /// Lets IDs typed with hyphens, spaces or lower case compare equal to the formatted value.
    /// </summary>
    public static string Normalize(string id) => id.Replace("-", "").Replace(" ", "").Trim().ToUpperInvariant();
}
