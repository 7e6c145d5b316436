// Part of the host stand-in: the admin start page with the admin menu.
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Events;
using Nop.Services.Security;
using Nop.Web.Framework;
using Nop.Web.Framework.Events;
using Nop.Web.Framework.Menu;

namespace Nop.Web.Areas.Admin.Controllers
{
    [Area(AreaNames.ADMIN)]
    [AutoValidateAntiforgeryToken]
    public class HomeController : Controller
    {
        private readonly IEventPublisher _eventPublisher;
        private readonly IPermissionService _permissionService;

        public HomeController(IEventPublisher eventPublisher, IPermissionService permissionService)
        {
            _eventPublisher = eventPublisher;
            _permissionService = permissionService;
        }

        /// <summary>
        /// Builds the admin menu through AdminMenuCreatedEvent and keeps only the items the admin's permissions allow.
        /// </summary>
        public async Task<IActionResult> Index()
        {
            var root = new AdminMenuItem { SystemName = "Home", Title = "Admin" };
            await _eventPublisher.PublishAsync(new AdminMenuCreatedEvent(root));
            await FilterAsync(root);
            return View(root);
        }

        private async Task FilterAsync(AdminMenuItem item)
        {
            foreach (var child in item.ChildNodes.ToList())
            {
                var allowed = true;
                foreach (var permission in child.PermissionNames ?? [])
                    allowed &= await _permissionService.AuthorizeAsync(permission);
                if (!allowed || !child.Visible)
                    item.ChildNodes.Remove(child);
                else
                    await FilterAsync(child);
            }
        }
    }
}
