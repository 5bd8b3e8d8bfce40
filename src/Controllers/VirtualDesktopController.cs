using Agent.Models;
using Agent.Modules.VirtualDesktop;
using Microsoft.AspNetCore.Mvc;

namespace Agent.Controllers;

/// <summary>
/// Starts, stops and restarts Virtual Desktop through VirtualDesktopProcessInfo. Each POST returns
/// a StartProcessResult whose Error stays at its default on success.
/// </summary>
[ApiController]
[Route("[controller]/[action]")]
public class VirtualDesktopController(VirtualDesktopProcessInfo virtualDesktopProcessInfo) : ControllerBase
{
    [HttpPost]
    public StartProcessResult Start() => virtualDesktopProcessInfo.StartVirtualDesktop();

    [HttpPost]
    public StartProcessResult Stop() => virtualDesktopProcessInfo.StopVirtualDesktop();

    [HttpPost]
    public StartProcessResult Restart() => virtualDesktopProcessInfo.RestartVirtualDesktop();
}
