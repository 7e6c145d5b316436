/*
 * Scheduled task whose every run awaits the heartbeat service's RunDueAsync and does nothing else.
 */
using Nop.Plugin.Misc.SalesCommissions.Licensing;
using Nop.Services.ScheduleTasks;

namespace Nop.Plugin.Misc.SalesCommissions.Services.ScheduleTasks;

public class LicenseHeartbeatTask : IScheduleTask
{
    private readonly ILicenseHeartbeatService _heartbeatService;
    public LicenseHeartbeatTask(ILicenseHeartbeatService heartbeatService) { _heartbeatService = heartbeatService; }
    /// <summary>
    /// No exception is caught here, so any failure from RunDueAsync reaches the task scheduler.
    /// </summary>
    public async Task ExecuteAsync() { await _heartbeatService.RunDueAsync(); }
}
