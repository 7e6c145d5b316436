using System;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Nop.Plugin.Misc.SalesCommissions.Licensing
{
    /// <summary>
    /// Claims object carried inside a signed license. We only verify the token and read its claims.
    /// </summary>
    internal sealed class LicensePayload
    {
        [JsonPropertyName("product")]
        public string Product { get; set; }

        [JsonPropertyName("edition")]
        public string Edition { get; set; }

        [JsonPropertyName("tier")]
        public string Tier { get; set; }

        [JsonPropertyName("domains")]
        public string[] Domains { get; set; }

        [JsonPropertyName("maxDomains")]
        public int MaxDomains { get; set; }

        [JsonPropertyName("type")]
        public string Type { get; set; }

        [JsonPropertyName("issuedAt")]
        public DateTime? IssuedAt { get; set; }

        [JsonPropertyName("expiresAt")]
        public DateTime? ExpiresAt { get; set; }

        [JsonPropertyName("licensedTo")]
        public string LicensedTo { get; set; }
    }

    /// <summary>
    /// Verifies an <c>LSIG1.&lt;payload-b64url&gt;.&lt;signature-b64url&gt;</c> signed license over the EXACT decoded
    /// payload bytes using the baked-in P-256 public key, then extracts the claims payload.
    /// Any failure — wrong prefix/segment count, bad signature, malformed JSON, wrong product — returns null.
    /// </summary>
    internal static class LicenseVerifier
    {
        /// <summary>
        /// Verify the license token and return its claims, or null on ANY failure.
        /// </summary>
        public static LicensePayload Verify(string licenseKey)
        {
            if (string.IsNullOrWhiteSpace(licenseKey))
                return null;

            try
            {
                // Trimmed first so the key is split the same way the heartbeat sends it.
                var segments = licenseKey.Trim().Split('.');
                // Exactly three segments: prefix, payload, signature; extra dots fail here.
                if (segments.Length != 3)
                    return null;

                if (!string.Equals(segments[0], SalesCommissionsLicenseDefaults.LicensePrefix, StringComparison.Ordinal))
                    return null;

                // Decoding errors throw and are caught below, giving null.
                var payloadBytes = LicenseBase64Url.Decode(segments[1]);
                var signatureBytes = LicenseBase64Url.Decode(segments[2]);

                using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
                ecdsa.ImportSubjectPublicKeyInfo(
                    Convert.FromBase64String(SalesCommissionsLicenseDefaults.EmbeddedPublicKeyBase64), out _);

                // The signature is checked over the decoded bytes before any JSON parsing, so only
                // signed bytes are ever deserialized.
                if (!ecdsa.VerifyData(payloadBytes, signatureBytes, HashAlgorithmName.SHA256))
                    return null;

                var payload = JsonSerializer.Deserialize<LicensePayload>(payloadBytes);
                if (payload == null)
                    return null;

                // The payload must be issued for THIS product.
                if (!string.Equals(payload.Product, SalesCommissionsLicenseDefaults.ProductSystemName, StringComparison.Ordinal))
                    return null;

                return payload;
            }
            catch
            {
                // Every failure, including key import and base64 errors, collapses to null;
                // callers cannot tell the cause apart.
                return null;
            }
        }
    }
}
