// Stand-in for the host program, written from the plug-in's calls: creates and seeds the store over SQLite,
// installs the plug-in, loads its startup, consumers, controllers and views, and offers the host pages that reach
// its jobs. There is no sign-in: the seeded admin is the signed-in user.
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Nop.Plugin.Misc.SalesCommissions;
using Nop.Web;
using Nop.Web.Framework.Infrastructure.Extensions;
using Nop.Web.Framework.Validators;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration.GetConnectionString("Nop")))
    builder.Configuration["ConnectionStrings:Nop"] = $"Data Source={Path.Combine(AppContext.BaseDirectory, "nop.db")}";

builder.Services.AddNopServices(builder.Configuration);
builder.Services.AddHttpClient("sales-commissions-license-heartbeat")
    .ConfigurePrimaryHttpMessageHandler(() => new RefusingLicenseServerHandler());
builder.Services.AddHostedService<TaskThread>();
builder.Services.AddControllersWithViews(options => options.Filters.Add<ValidationActionFilter>())
    .AddApplicationPart(typeof(SalesCommissionsPlugin).Assembly)
    .AddRazorRuntimeCompilation(options => options.FileProviders.Add(new PhysicalFileProvider(AppContext.BaseDirectory)));

var app = builder.Build();
app.Services.InitializeNopDatabase();
await StoreSeeder.SeedAsync(app.Services, app.Configuration);

app.UseStaticFiles();
app.UseRouting();
app.UseNop();
app.MapControllerRoute("admin", "{area:exists}/{controller=Home}/{action=Index}/{id?}");
app.MapGet("/", () => Results.Redirect("/Admin"));
await app.RunAsync();

namespace Nop.Web
{
    /// <summary>
    /// Stand-in for the licence server: every request is refused, so nothing leaves the machine and the trial stays.
    /// </summary>
    public class RefusingLicenseServerHandler : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.Forbidden) { RequestMessage = request });
    }
}

/// <summary>
/// The host program, public so tests can start it.
/// </summary>
public partial class Program
{
}
