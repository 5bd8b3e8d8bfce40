/*
 * Process management over HTTP. Stop and Restart first resolve the GUID through
 * ProcessesService.ByGUID, and List returns the service's whole registry keyed by GUID.
 */
using Agent.Models;
using Agent.Modules;
using Microsoft.AspNetCore.Mvc;

namespace Agent.Controllers;

[ApiController]
[Route("[controller]/[action]")]
public class ProcessesController(ProcessesService processesService) : ControllerBase
{
    /// <summary>
    /// startWatcher is passed on as given and is true when the request omits it.
    /// </summary>
    [HttpPost]
    public StartProcessResult Start(ProcessDescriptor pd, bool startWatcher = true) =>
        processesService.StartProcess(pd, startWatcher);

    /// <summary>
    /// The instance that ByGUID returns is what gets stopped. ProcessDescriptor compares by
    /// reference, so only the registered instance matches its watcher.
    /// </summary>
    [HttpPost]
    public StartProcessResult Stop(Guid guid) => processesService.StopProcess(processesService.ByGUID(guid));

    [HttpPost]
    public StartProcessResult Restart(Guid guid) => processesService.RestartProcess(processesService.ByGUID(guid));

    [HttpGet]
    public ProcessDescriptor ByName(string name) => processesService.ByName(name);

    [HttpGet]
    public ProcessDescriptor ByGuid(Guid guid) => processesService.ByGUID(guid);

    [HttpGet]
    public IDictionary<Guid, ProcessDescriptor> List() => processesService.Processes;

    [HttpPost]
    public StartProcessResult KillByName(string name) => processesService.KillProcessByName(name);

    [HttpPost]
    public void KillById(int id) => processesService.KillProcessById(id);

    /// <summary>
    /// The path is relative to the builds folder, with "*" for "/".
    /// </summary>
    [HttpPost]
    public void StartGameByPath(string path) => processesService.StartGameByPath(path);
}
