/*
 * Builds and runs the Blazor Server host. It registers the services, then creates the message hub
 * subscribers before serving anything. It also exposes the SB Admin 2 npm package under
 * /lib/sb-admin-2 and maps App with interactive server rendering.
 */
using Blazored.Modal.Services;
using Blazored.Toast;
using Breathe.Blazor;
using Breathe.Blazor.Interfaces;
using Breathe.Blazor.Services;
using Breathe.Infrastructure;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseStaticWebAssets();

builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.Services.AddBreatheServices();
builder.Services.AddSingleton<IChartService, ChartService>();
builder.Services.AddBlazoredToast();
// Registered as scoped, so each browser circuit gets its own modal service and its own list of
// open modals.
builder.Services.AddScoped<IModalService, ModalService>();

var app = builder.Build();
app.Services.StartMessageHubSubscribers();

// SB Admin 2 with Bootstrap 4, jQuery and Font Awesome, installed from npm at build time.
app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(Path.Combine(builder.Environment.ContentRootPath, "node_modules", "startbootstrap-sb-admin-2")),
    RequestPath = "/lib/sb-admin-2"
});
app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorComponents<App>().AddInteractiveServerRenderMode();

app.Run();
