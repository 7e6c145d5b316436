// Part of the host stand-in: the admin list of plug-ins, with install, uninstall and the configuration link.
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Messages;
using Nop.Services.Plugins;
using Nop.Web.Framework;

namespace Nop.Web.Areas.Admin.Controllers
{
    [Area(AreaNames.ADMIN)]
    [AutoValidateAntiforgeryToken]
    public class PluginController : Controller
    {
        private readonly INotificationService _notificationService;
        private readonly IPluginService _pluginService;

        public PluginController(INotificationService notificationService, IPluginService pluginService)
        {
            _notificationService = notificationService;
            _pluginService = pluginService;
        }

        /// <summary>
        /// Every plug-in found, with its configuration page when installed.
        /// </summary>
        public async Task<IActionResult> List()
        {
            var descriptors = await _pluginService.GetPluginDescriptorsAsync<IPlugin>(LoadPluginsMode.All);
            return View(descriptors.Select(d => (Descriptor: d,
                ConfigureUrl: d.Installed ? _pluginService.GetPluginInstance<IPlugin>(d).GetConfigurationPageUrl() : null)).ToList());
        }

        [HttpPost]
        public async Task<IActionResult> Install(string systemName)
        {
            // This action calls the install straight away. nopCommerce's admin only marks the
            // plug-in for install and applies it after the application restarts.
            if (await _pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(systemName, LoadPluginsMode.NotInstalledOnly) is { } descriptor)
            {
                await _pluginService.InstallPluginAsync(descriptor);
                _notificationService.SuccessNotification($"Plug-in '{descriptor.FriendlyName}' installed.");
            }

            return RedirectToAction(nameof(List));
        }

        [HttpPost]
        public async Task<IActionResult> Uninstall(string systemName)
        {
            if (await _pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(systemName) is { } descriptor)
            {
                await _pluginService.UninstallPluginAsync(descriptor);
                _notificationService.SuccessNotification($"Plug-in '{descriptor.FriendlyName}' uninstalled.");
            }

            return RedirectToAction(nameof(List));
        }
    }
}
