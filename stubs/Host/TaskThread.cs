// Part of the host stand-in: runs each enabled schedule task when its interval has passed since its last start (or
// since the host started), checking once a minute.
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Nop.Services.ScheduleTasks;

namespace Nop.Web
{
    public class TaskThread : BackgroundService
    {
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly DateTime _startedUtc = DateTime.UtcNow;

        public TaskThread(IServiceScopeFactory scopeFactory) => _scopeFactory = scopeFactory;

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                using var scope = _scopeFactory.CreateScope();
                var tasks = await scope.ServiceProvider.GetRequiredService<IScheduleTaskService>().GetAllTasksAsync();
                foreach (var task in tasks.Where(t => (t.LastStartUtc ?? _startedUtc).AddSeconds(t.Seconds) <= DateTime.UtcNow))
                    await scope.ServiceProvider.GetRequiredService<ScheduleTaskRunner>().ExecuteAsync(task);
            }
        }
    }
}
