using Agent.Models;
using Agent.Modules.SteamVR;
using HTTPProtocol.Models.SteamVR;
using Microsoft.AspNetCore.Mvc;

namespace Agent.Controllers;

/// <summary>
/// Controls SteamVR through SteamVRService. It starts and stops SteamVR and clears its app data,
/// calibrates the zero pose and play area, writes or resets universe data, and restarts or powers
/// off a single device chosen by serial number.
/// </summary>
[ApiController]
[Route("[controller]/[action]")]
public class SteamVRController(SteamVRService steamVRService) : ControllerBase
{
    [HttpPost]
    public StartProcessResult Start() => steamVRService.StartSteamVRProc();

    [HttpPost]
    public void Stop() => steamVRService.StopSteamVRProc();

    [HttpPost]
    public void ClearAppData() => steamVRService.ClearSteamVrAppData();

    /// <summary>
    /// serial picks the tracked device the calibration is taken from. ZeroPoseData carries the
    /// play-area size in metres and the collision-bound quads.
    /// </summary>
    [HttpPost]
    public Task<HmdMatrix34> ZeroPose(ZeroPoseData data, string serial) =>
        steamVRService.SetZeroPoseAndPlayAreaAsync(data, serial);

    [HttpPost]
    public Task<HmdMatrix34> ZeroPoseWithControllers(ZeroPoseData data) =>
        steamVRService.SetZeroPoseAndPlayAreaWithControllersAsync(data);

    [HttpPost]
    public Task<bool> SetMultiverse(MultiverseData data) => steamVRService.SetMultiverseDataAsync(data);

    [HttpPost]
    public Task<bool> ResetMultiverse() => steamVRService.ResetMultiverseData();

    [HttpPost]
    public Task<bool> RestartDevice(string serial) => steamVRService.RestartDevice(serial);

    [HttpPost]
    public Task<bool> ShutdownTracker(string serial) => steamVRService.ShutdownTracker(serial);
}
