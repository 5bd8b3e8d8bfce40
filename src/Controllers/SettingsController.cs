/*
 * Reads and writes the agent's settings.json through SettingsService. Get returns the stored
 * AgentSettings item, Update hands over a whole new object, and SaveGlobalSettings forwards the
 * location's raw global JSON.
 */
using Agent.Modules.Settings;
using HTTPProtocol.Models.Settings;
using HTTPProtocol.Models.Config;
using Microsoft.AspNetCore.Mvc;

namespace Agent.Controllers;

[ApiController]
[Route("[controller]/[action]")]
public class SettingsController(SettingsService settingsService) : ControllerBase
{
    [HttpGet]
    public AgentSettings Get() => settingsService.Settings.Item();

    [HttpPost]
    public void Update(AgentSettings settings) => settingsService.UpdateSettings(settings);

    [HttpPost]
    public bool SaveGlobalSettings(TalmetiaGlobalSettings globalSettings) =>
        settingsService.SaveTalmetiaGlobalSettings(globalSettings);
}
