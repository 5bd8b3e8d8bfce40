/*
 * Starts the local video surface and stops its playlist over POST, returning whatever text
 * LocalVideoSurface produces.
 */
using Agent.Modules.LocalMplayer;
using Microsoft.AspNetCore.Mvc;

namespace Agent.Controllers;

[ApiController]
[Route("[controller]/[action]")]
public class LocalVideoSurfaceController(LocalVideoSurface localVideoSurface) : ControllerBase
{
    [HttpPost]
    public Task<string> Init() => localVideoSurface.Init();

    [HttpPost]
    public Task<string> Stop() => localVideoSurface.StopPlaylist();
}
