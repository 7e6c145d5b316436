namespace Nop.Plugin.Misc.SalesCommissions.Licensing;

/// <summary>
/// Heartbeat request/response processing.
/// </summary>
public interface ILicenseHeartbeatService
{
    /// <summary>
    /// Sends one heartbeat now, ignoring the interval gate.
    /// </summary>
    Task<LicenseHeartbeatOutcome> SendAsync();

    /// <summary>
    /// Sends a heartbeat only if the configured interval has elapsed.
    /// </summary>
    Task RunDueAsync();
}
