namespace Nop.Plugin.Misc.SalesCommissions;

/// <summary>
/// Constants shared by the plugin's admin pages.
/// </summary>
public static class SalesCommissionsDefaults
{
    /// <summary>
    /// Full path of an admin view, because a plugin view is not found by the default view locations.
    /// </summary>
    public static string AdminView(string controller, string action) =>
        $"~/Plugins/Misc.SalesCommissions/Areas/Admin/Views/{controller}/{action}.cshtml";
}
