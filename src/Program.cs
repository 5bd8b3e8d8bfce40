/*
 * The agent's composition root. It builds each service by hand in dependency order, registers
 * those same instances as singletons so every controller shares them, and then serves the
 * controllers over HTTP on the configured port.
 */
using Agent.Modules;
using Agent.Modules.bHaptics;
using Agent.Modules.HealthCheck;
using Agent.Modules.LocalMplayer;
using Agent.Modules.OBS;
using Agent.Modules.Settings;
using Agent.Modules.SoftwareInfo;
using Agent.Modules.SteamVR;
using Agent.Modules.VirtualDesktop;
using Agent.Modules.VNC;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Valve.VR;

Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();

var builder = WebApplication.CreateBuilder(args);

// The agent's data lives beside the process logs that ProcessLogger writes.
string dataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
    "Talmetia", "Location Control System", "Agent");
// The settings item is read only after ConfigRoot is set. The builds and devcon folders are then
// copied from it once, at startup.
var settingsService = new SettingsService { ConfigRoot = Path.Combine(dataRoot, "Config") };
settingsService.BuildsRoot = settingsService.Settings.Item().BuildsPath;
settingsService.DevconRoot = settingsService.Settings.Item().DevconFolderPath;
settingsService.ProgramPort = builder.Configuration.GetValue("port", 5000);
builder.WebHost.UseUrls($"http://*:{settingsService.ProgramPort}");

var processRegistry = new ProcessRegistry(settingsService);
var processesService = new ProcessesService(settingsService, processRegistry);
var steamVRProcessInfo = new SteamVRProcessInfo();
steamVRProcessInfo.Init();
var agentInfoService = new AgentInfoService();
var openVrApi = new OpenVrApi();
var steamVRService = new SteamVRService(processesService, agentInfoService, settingsService, openVrApi, steamVRProcessInfo);
// DefaultBehavior is set after construction because CommonProcessBehaviour takes processesService
// itself, and also takes steamVRService, which was built with processesService too.
processesService.DefaultBehavior =
    new CommonProcessBehaviour(processRegistry, settingsService, steamVRService, steamVRProcessInfo, processesService);
var vncStreamer = new VNCStreamer(settingsService, processesService);
vncStreamer.StartProxy();

builder.Services
    .AddSingleton(settingsService)
    .AddSingleton(processRegistry)
    .AddSingleton(processesService)
    .AddSingleton(steamVRProcessInfo)
    .AddSingleton(agentInfoService)
    .AddSingleton(openVrApi)
    .AddSingleton(steamVRService)
    .AddSingleton(new AudioService(settingsService, agentInfoService))
    .AddSingleton(new HealthCheckService(settingsService, Path.Combine(dataRoot, "HealthCheck")))
    .AddSingleton(new LocalVideoSurface(settingsService, processesService))
    .AddSingleton(new OBS(settingsService, processesService))
    .AddSingleton(vncStreamer)
    .AddSingleton(new VirtualDesktopProcessInfo(processesService))
    .AddSingleton(new BhapticsPlayerProcessInfo())
    .AddSingleton(new SoftwareInfoService(processesService, settingsService, openVrApi, steamVRProcessInfo));
// Newtonsoft serialization is what lets TalmetiaGlobalSettings keep unknown JSON properties in its
// JsonExtensionData dictionary.
builder.Services.AddControllers().AddNewtonsoftJson();

var app = builder.Build();
app.MapControllers();
Log.Information("Agent listens on port {Port}, settings in {ConfigRoot}", settingsService.ProgramPort, settingsService.ConfigRoot);
app.Run();
