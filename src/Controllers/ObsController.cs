/*
 * POST endpoints that launch or close OBS through the OBS module and return its text result.
 */
using Agent.Modules.OBS;
using Microsoft.AspNetCore.Mvc;

namespace Agent.Controllers;

[ApiController]
[Route("[controller]/[action]")]
public class ObsController(OBS obs) : ControllerBase
{
    [HttpPost]
    public Task<string> Launch() => obs.Launch();

    [HttpPost]
    public Task<string> Close() => obs.Close();
}
