/*
 * Health-check endpoints at HealthCheck/{action}. Report returns the current SystemComponents,
 * while Create and Daily ask HealthCheckService to build a report for the given role and return
 * nothing.
 */
using Agent.Modules.HealthCheck;
using HTTPProtocol.Models.HealthCheck;
using Microsoft.AspNetCore.Mvc;

namespace Agent.Controllers;

[ApiController]
[Route("[controller]/[action]")]
public class HealthCheckController(HealthCheckService healthCheckService) : ControllerBase
{
    [HttpGet]
    public SystemComponents Report() => healthCheckService.GetHealthCheckReport();

    [HttpPost]
    public void Create(string role) => healthCheckService.CreateHealthCheckReport(role);

    [HttpPost]
    public void Daily(string role) => healthCheckService.CheckAndGenerateDailyReport(role);
}
