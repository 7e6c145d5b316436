// Part of the host stand-in: the admin list of schedule tasks, with "Run now" and the latest log rows.
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Logging;
using Nop.Data;
using Nop.Services.Messages;
using Nop.Services.ScheduleTasks;
using Nop.Web.Framework;

namespace Nop.Web.Areas.Admin.Controllers
{
    [Area(AreaNames.ADMIN)]
    [AutoValidateAntiforgeryToken]
    public class ScheduleTaskController : Controller
    {
        private readonly IRepository<Log> _logRepository;
        private readonly INotificationService _notificationService;
        private readonly IScheduleTaskService _scheduleTaskService;
        private readonly ScheduleTaskRunner _scheduleTaskRunner;

        public ScheduleTaskController(IRepository<Log> logRepository, INotificationService notificationService,
            IScheduleTaskService scheduleTaskService, ScheduleTaskRunner scheduleTaskRunner)
        {
            _logRepository = logRepository;
            _notificationService = notificationService;
            _scheduleTaskService = scheduleTaskService;
            _scheduleTaskRunner = scheduleTaskRunner;
        }

        /// <summary>
        /// Every task, hidden ones too, and the ten newest log rows.
        /// </summary>
        public async Task<IActionResult> List()
        {
            ViewBag.Logs = _logRepository.Table.OrderByDescending(l => l.Id).Take(10).ToList();
            return View(await _scheduleTaskService.GetAllTasksAsync(true));
        }

        /// <summary>
        /// Runs the task once through the runner, which records the run and logs a failure.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> RunNow(int id)
        {
            if (await _scheduleTaskService.GetTaskByIdAsync(id) is { } task)
            {
                await _scheduleTaskRunner.ExecuteAsync(task);
                if (task.LastSuccessUtc >= task.LastStartUtc)
                    _notificationService.SuccessNotification($"Task '{task.Name}' ran.");
                else
                    _notificationService.ErrorNotification($"Task '{task.Name}' failed; see the log below.");
            }

            return RedirectToAction(nameof(List));
        }
    }
}
