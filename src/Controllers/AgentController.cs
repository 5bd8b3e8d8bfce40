/*
 * Exposes the agent's own lifecycle over HTTP at Agent/{action}. Each POST hands straight to
 * ProcessesService, and Info refreshes the SteamVR part of the shared AgentInfoService before
 * returning that singleton.
 */
using Agent.Modules;
using Agent.Modules.SoftwareInfo;
using Microsoft.AspNetCore.Mvc;

namespace Agent.Controllers;

[ApiController]
[Route("[controller]/[action]")]
public class AgentController(ProcessesService processesService, AgentInfoService agentInfoService,
    SoftwareInfoService softwareInfoService) : ControllerBase
{
    [HttpPost]
    public void RestartAgent() => processesService.RestartAgent();

    [HttpPost]
    public void RestartMachine() => processesService.RestartMachine();

    [HttpPost]
    public void ShutDown() => processesService.ShutDown();

    /// <summary>
    /// The agent's media and SteamVR info, the SteamVR part read anew.
    /// </summary>
    [HttpGet]
    public AgentInfoService Info()
    {
        // This assignment writes into the singleton, so the refreshed value stays there for every
        // other holder of AgentInfoService.
        agentInfoService.CurrentOpenVrInfo = softwareInfoService.GetCurrentOpenVrInfo();
        return agentInfoService;
    }
}
