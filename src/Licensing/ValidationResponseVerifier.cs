using System.Security.Cryptography;
using System.Text.Json;

namespace Nop.Plugin.Misc.SalesCommissions.Licensing;

/// <summary>
/// Verifies a signed validation response of the form <c>LSVR1.payload.signature</c> against the
/// embedded public key. Pure: it reads only the supplied string — no network, no stored settings,
/// no cache — and returns null on any problem, like <see cref="LicenseVerifier"/>.
///
/// A response is accepted only with a valid signature, the expected schema and product, the
/// expected domain and, when supplied, the expected anti-replay fields.
/// </summary>
internal static class ValidationResponseVerifier
{
    /// <summary>
    /// Verifies <paramref name="rawResponse"/>. <paramref name="expectedDomain"/> is the host the
    /// response must be bound to. Optionally compares the echoed anti-replay fields.
    /// </summary>
    public static ValidationResponsePayload? Verify(
        string rawResponse,
        string expectedDomain,
        string? expectedNonce = null,
        string? expectedClientTimestamp = null)
    {
        if (string.IsNullOrWhiteSpace(rawResponse))
        {
            return null;
        }

        try
        {
            // Base64url contains no dots, so a well-formed response always splits into exactly
            // three segments.
            var segments = rawResponse.Trim().Split('.');
            if (segments.Length != 3)
            {
                return null;
            }

            // The prefix is checked before any decoding, so other token kinds such as LSP1 keys
            // are rejected cheaply.
            if (!string.Equals(segments[0], "LSVR1", StringComparison.Ordinal))
            {
                return null;
            }

            // Invalid base64url throws here and ends in the catch as null.
            var payloadBytes = LicenseBase64Url.Decode(segments[1]);
            var signatureBytes = LicenseBase64Url.Decode(segments[2]);

            // The signature is ECDSA P-256 over SHA-256 of the decoded payload bytes, not of the
            // encoded segment text.
            using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(SalesCommissionsLicenseDefaults.EmbeddedPublicKeyBase64), out _);
            // The signature is verified before deserializing, so the JSON of an unsigned payload
            // is never parsed.
            if (!ecdsa.VerifyData(payloadBytes, signatureBytes, HashAlgorithmName.SHA256))
            {
                return null;
            }

            var response = JsonSerializer.Deserialize<ValidationResponsePayload>(payloadBytes);
            if (response is null)
            {
                return null;
            }

            // The schema inside the signed payload must match the outer prefix, so a payload
            // signed for another purpose is refused.
            if (!string.Equals(response.Schema, "LSVR1", StringComparison.Ordinal))
            {
                return null;
            }

            if (!string.Equals(response.Product, "Misc.SalesCommissions", StringComparison.Ordinal))
            {
                return null;
            }

            if (!string.Equals((response.Domain ?? string.Empty).Trim(), (expectedDomain ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // A null expected value skips the check. Stored responses verified without a nonce are
            // bound only by domain and receive time.
            if (expectedNonce is not null && !string.Equals(response.Nonce, expectedNonce, StringComparison.Ordinal))
            {
                return null;
            }

            if (expectedClientTimestamp is not null && !string.Equals(response.ClientTimestamp, expectedClientTimestamp, StringComparison.Ordinal))
            {
                return null;
            }

            return response;
        }
        catch
        {
            // Any unexpected malformed input fails "unverifiable" — return null, never an exception.
            return null;
        }
    }
}
