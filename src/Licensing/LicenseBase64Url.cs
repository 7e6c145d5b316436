namespace Nop.Plugin.Misc.SalesCommissions.Licensing;

/// <summary>
/// Base64url encoding/decoding (RFC 4648 section 5): standard Base64 but URL/filename-safe —
/// no padding, and alphabet symbols <c>+</c> and <c>/</c> swapped for <c>-</c> and <c>_</c>.
/// </summary>
internal static class LicenseBase64Url
{
    public static string Encode(byte[] bytes)
    {
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    public static byte[] Decode(string value)
    {
        var s = value.Replace('-', '+').Replace('_', '/');
        // Unpadded input is restored to a multiple of four; a remainder of 1 cannot occur in valid
        // input and is left for FromBase64String to reject.
        switch (s.Length % 4)
        {
            // A remainder of 2 means one encoded byte, which needs two pad characters.
            case 2: s += "=="; break;
            case 3: s += "="; break;
        }
        return Convert.FromBase64String(s);
    }
}
