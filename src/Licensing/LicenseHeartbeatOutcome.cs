namespace Nop.Plugin.Misc.SalesCommissions.Licensing;

/// <summary>
/// The outcome of one licence heartbeat.
/// </summary>
public sealed record LicenseHeartbeatOutcome
{
    /// <summary>
    /// Whether a heartbeat actually ran.
    /// </summary>
    public bool Ran { get; init; }

    /// <summary>Whether the heartbeat succeeded. Always <c>false</c> when <see cref="Ran"/> is <c>false</c>.</summary>
    public bool Succeeded { get; init; }

    /// <summary>
    /// The server-reported status on success, or <c>null</c> on failure.
    /// </summary>
    public string Status { get; init; }

    /// <summary>
    /// The reason on failure, or <c>null</c> on success.
    /// </summary>
    public string Error { get; init; }

    /// <summary>A no-op outcome.</summary>
    public static LicenseHeartbeatOutcome Disabled()
    {
        // Succeeded stays false and Status and Error stay null, so a disabled heartbeat is never
        // read as a success.
        return new LicenseHeartbeatOutcome { Ran = false };
    }

    public static LicenseHeartbeatOutcome Ok(string status)
    {
        // Success carries the server status and leaves Error null.
        return new LicenseHeartbeatOutcome { Ran = true, Succeeded = true, Status = status };
    }

    public static LicenseHeartbeatOutcome Failed(string error)
    {
        // Failure still counts as ran, and leaves Status null.
        return new LicenseHeartbeatOutcome { Ran = true, Succeeded = false, Error = error };
    }
}
