using System.Text.Json.Serialization;

namespace Nop.Plugin.Misc.SalesCommissions.Licensing;

/// <summary>
/// Request body for the validation service. The camelCase property names are the service contract.
/// </summary>
internal sealed class ValidationRequest
{
    /// <summary>
    /// These JSON names are the wire contract with the validation service. Renaming a property is
    /// safe, but changing a name here breaks the service.
    /// </summary>
    [JsonPropertyName("schema")]
    public string Schema { get; set; } = null!;

    [JsonPropertyName("product")]
    public string Product { get; set; } = null!;

    [JsonPropertyName("domain")]
    public string Domain { get; set; } = null!;

    [JsonPropertyName("licenseKey")]
    public string LicenseKey { get; set; } = null!;

    [JsonPropertyName("nonce")]
    public string Nonce { get; set; } = null!;

    [JsonPropertyName("clientTimestamp")]
    public string ClientTimestamp { get; set; } = null!;

    [JsonPropertyName("pluginVersion")]
    public string PluginVersion { get; set; } = null!;

    [JsonPropertyName("nopVersion")]
    public string NopVersion { get; set; } = null!;
}

/// <summary>Outer envelope returned by the service: { "response": "LSVR1.payload.signature" }.</summary>
internal sealed class ValidationResponseEnvelope
{
    [JsonPropertyName("response")]
    public string Response { get; set; } = null!;
}

/// <summary>
/// Decoded <c>LSVR1</c> payload.
/// </summary>
internal sealed class ValidationResponsePayload
{
    /// <summary>
    /// The verifier rejects any value other than "LSVR1".
    /// </summary>
    [JsonPropertyName("schema")]
    public string Schema { get; set; } = null!;

    /// <summary>
    /// It must equal "Misc.SalesCommissions" exactly, ordinal and case-sensitive.
    /// </summary>
    [JsonPropertyName("product")]
    public string Product { get; set; } = null!;

    /// <summary>The normalized host the response is bound to.</summary>
    [JsonPropertyName("domain")]
    public string Domain { get; set; } = null!;

    [JsonPropertyName("valid")]
    public bool Valid { get; set; }

    /// <summary>
    /// Service verdict, e.g. "Valid", "Trial", "Revoked" or "NotFound".
    /// </summary>
    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("expiresAt")]
    public string? ExpiresAt { get; set; }

    /// <summary>Whether the service asks for its verdict to be enforced.</summary>
    [JsonPropertyName("enforce")]
    public bool Enforce { get; set; }

    /// <summary>
    /// The nonce is checked only when the verifier caller supplies an expected nonce.
    /// </summary>
    [JsonPropertyName("nonce")]
    public string? Nonce { get; set; }

    [JsonPropertyName("clientTimestamp")]
    public string? ClientTimestamp { get; set; }

    /// <summary>
    /// This is parsed as a date for the future-time staleness check; a value that does not parse is
    /// ignored.
    /// </summary>
    [JsonPropertyName("serverTime")]
    public string? ServerTime { get; set; }
}
