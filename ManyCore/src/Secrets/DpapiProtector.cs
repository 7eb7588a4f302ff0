using System.Security.Cryptography;
using System.Text;

namespace Secrets;

/// <summary>
/// Protection for what is on this disk, using DPAPI with a fixed entropy.
/// </summary>
public static class DpapiProtector
{
    /// <summary>
    /// Protects a string; `machineScope` selects the machine scope instead of the current user's.
    /// </summary>
    public static string Protect(string plain, bool machineScope = false)
    {
        // Null or empty input is not encrypted; a fixed resource string is returned.
        if (string.IsNullOrEmpty(plain)) return Resources.StringTable.GetString37();
        var b = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), Entropy,
            machineScope ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser);
        // The resource prefix marks the value as ours; Unprotect returns null for anything without
        // it.
        return Resources.StringTable.GetString244() + Convert.ToBase64String(b);
    }

    /// <summary>null when it is not ours or cannot be read; the caller falls back, never overwrites.</summary>
    public static string? Unprotect(string? blob, bool machineScope = false)
    {
        if (string.IsNullOrEmpty(blob) || !blob.StartsWith(Resources.StringTable.GetString244())) return null;
        try
        {
            // Scope and entropy must match those used by Protect, or the blob cannot be read.
            var p = ProtectedData.Unprotect(Convert.FromBase64String(blob[Resources.StringTable.GetString244().Length..]), Entropy,
                machineScope ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(p);
        }
        catch { return null; }
    }

    /// <summary>SHA-256 of a fixed string, bound as entropy.</summary>
    private static readonly byte[] Entropy = SHA256.HashData(Encoding.UTF8.GetBytes(Resources.StringTable.GetString245()));
}
