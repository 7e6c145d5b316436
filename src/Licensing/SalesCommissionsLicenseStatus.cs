namespace Nop.Plugin.Misc.SalesCommissions.Licensing;

/// <summary>
/// The resolved license state for a host. Immutable value object.
///
/// States:
///   (IsValid=true,  IsExpired=false) = valid license, within expiry (or perpetual)
///   (IsValid=true,  IsInGracePeriod=true) = valid but past expiry within the grace period
///   (IsValid=false, IsExpired=false) = unlicensed behavior
///   (IsValid=false, IsExpired=true) = expired beyond the grace period
///   FailOpen() = IsValid=true, nothing gated at all
/// </summary>
public sealed class SalesCommissionsLicenseStatus
{
    /// <summary>
    /// True only for a SIGNED license that verifies against the embedded public key, is
    /// authorized for this host, is not a Trial, and is not expired beyond the grace period.
    /// </summary>
    public bool IsValid { get; init; }

    /// <summary>
    /// True when there is no usable license.
    /// </summary>
    public bool IsTrial => !IsValid;

    /// <summary>Past expiry beyond the grace period. Keeps <see cref="IsValid"/> false.</summary>
    public bool IsExpired { get; init; }

    /// <summary>
    /// True while past expiry but still within the grace period.
    /// </summary>
    public bool IsInGracePeriod { get; init; }

    /// <summary>True when the current host is a local/dev host (not used to gate).</summary>
    public bool IsDevelopmentHost { get; init; }

    /// <summary>Whether enforcement is turned on (<see cref="SalesCommissionsLicenseDefaults.EnforcementOn"/>).</summary>
    public bool IsEnforcementEnabled { get; init; }

    /// <summary>The signed license edition, if any.</summary>
    public string? Edition { get; init; }

    /// <summary>The signed license tier, if any.</summary>
    public string? Tier { get; init; }

    /// <summary>
    /// The signed <c>LSP1.type</c>; "Trial" is gated.
    /// </summary>
    public string? Type { get; init; }

    /// <summary>The host patterns authorized by the verified license.</summary>
    public IReadOnlyList<string> LicensedDomains { get; init; } = Array.Empty<string>();

    /// <summary>The verified license's maximum covered domains.</summary>
    public int MaxDomains { get; init; }

    /// <summary>
    /// The verified license expiry in UTC, or <c>null</c> when the license has none or is unlicensed.
    /// </summary>
    public DateTime? ExpiresAtUtc { get; init; }

    /// <summary>True when there is no expiry or the expiry is effectively perpetual.</summary>
    public bool IsPerpetual => ExpiresAtUtc is null || ExpiresAtUtc.Value.Year >= 2100 || ExpiresAtUtc.Value > DateTime.UtcNow.AddYears(50);

    /// <summary>The verified licensee, if any.</summary>
    public string? LicensedTo { get; init; }

    /// <summary>The host this status was evaluated for.</summary>
    public string? CurrentHost { get; init; }

    /// <summary>True when a signed license was present and verified (independent of its validity).</summary>
    public bool HasSignedLicense { get; init; }

    /// <summary>
    /// True when the status was synthesized fail-open because evaluation threw.
    /// </summary>
    public bool IsFailOpen { get; init; }

    /// <summary>
    /// True when an enforced online <c>Revoked</c> verdict dropped an otherwise-valid license to
    /// unlicensed behavior.
    /// </summary>
    public bool IsRevokedOnline { get; init; }

    #region Online validation diagnostics

    /// <summary>
    /// Online verdict shown by diagnostics, e.g. <c>None</c>, <c>Invalid</c>, <c>Stale</c>,
    /// <c>Unknown</c>, or the status reported by the service.
    /// </summary>
    public string OnlineStatus { get; init; } = "None";

    /// <summary>True when the online service asked for its verdict to be enforced.</summary>
    public bool OnlineEnforced { get; init; }

    /// <summary>True when an applicable online verdict is observation-only.</summary>
    public bool IsOnlineObservation { get; init; }

    /// <summary>UTC time the stored online validation was received.</summary>
    public DateTime? OnlineReceivedAtUtc { get; init; }

    /// <summary>UTC time online validation was last attempted.</summary>
    public DateTime? OnlineLastAttemptAtUtc { get; init; }

    /// <summary>Diagnostic from the latest online validation failure.</summary>
    public string? OnlineLastError { get; init; }
    #endregion

    /// <summary>Unlicensed status for a host with enforcement on.</summary>
    public static SalesCommissionsLicenseStatus Trial(string currentHost) =>
        new()
        {
            IsValid = false,
            IsEnforcementEnabled = true,
            CurrentHost = currentHost
        };

    /// <summary>Fail-open status: nothing is gated.</summary>
    public static SalesCommissionsLicenseStatus FailOpen(string currentHost) =>
        new()
        {
            IsValid = true,
            IsFailOpen = true,
            CurrentHost = currentHost
        };
}
