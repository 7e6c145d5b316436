/*
 * Carries one customer entry as an id, display label and email.
 */
namespace Nop.Plugin.Misc.SalesCommissions.Areas.Admin.Models.Salespeople;

public record CustomerSearchItemModel
{
    public int Id { get; set; }
    public string Label { get; set; }
    public string Email { get; set; }
}
