using NLog;
using service;
using Velopack;

// Velopack handles its install and update hooks first; it may exit the process here.
VelopackApp.Build().Run();

// Settings come from the appsettings.json beside the program, wherever it is started from.
var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
// Serves the framework's script from the build output too, not only from a published wwwroot.
builder.WebHost.UseStaticWebAssets();
var dataFolder = Path.GetFullPath(builder.Configuration["DataFolder"] ?? "data");
LogManager.Setup().LoadConfigurationFromFile(Path.Combine(AppContext.BaseDirectory, "nlog.config"));
LogManager.Configuration!.Variables["dataFolder"] = dataFolder;

builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.Services.AddSingleton(new ConfigService(dataFolder));
builder.Services.AddSingleton<PumpStatus>();
builder.Services.AddSingleton<PumpController>();
builder.Services.AddSingleton<LogService.LogService>();
builder.Services.AddSingleton(sp => new UpdateService(builder.Configuration["UpdateFeed"] ?? "",
    sp.GetRequiredService<IHostApplicationLifetime>()));
builder.Services.AddHostedService<RadioDataPumpService>();

var app = builder.Build();
app.UseAntiforgery();
app.MapStaticAssets();
app.MapGet("/api/diagnostic-bundle", (ConfigService config, LogService.LogService logs, UpdateService updates) =>
    Results.File(DiagnosticBundle.Create(config, logs, updates), "application/zip",
        $"diagnostic-bundle-{DateTime.UtcNow:yyyyMMdd-HHmmss}.zip"));
app.MapRazorComponents<service.App>().AddInteractiveServerRenderMode();

LogManager.GetCurrentClassLogger().Info($"Service starting; data folder {dataFolder}.");
app.Run();
LogManager.Shutdown();
