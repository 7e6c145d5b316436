// Part of the host stand-in: the admin's store scope switch, kept in a cookie.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Web.Framework;

namespace Nop.Web.Areas.Admin.Controllers
{
    [Area(AreaNames.ADMIN)]
    [AutoValidateAntiforgeryToken]
    public class SettingController : Controller
    {
        /// <summary>
        /// Sets the store scope of the settings pages (0 = all stores) and goes back to the page.
        /// </summary>
        [HttpPost]
        public IActionResult ChangeStoreScopeConfiguration(int storeId, string returnUrl)
        {
            Response.Cookies.Append(WebStoreContext.StoreScopeCookieName, storeId.ToString(), new CookieOptions { HttpOnly = true, IsEssential = true });
            return Url.IsLocalUrl(returnUrl) ? LocalRedirect(returnUrl) : RedirectToAction("Index", "Home");
        }
    }
}
