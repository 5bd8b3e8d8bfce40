using Agent.Models;

namespace Agent.Modules;

/// <summary>
/// How ProcessesService starts, stops and restarts a process.
/// </summary>
public interface IProcessBehaviour
{
    StartProcessResult Start(ProcessDescriptor pd, bool startWatcher = true);

    StartProcessResult Stop(ProcessDescriptor pd);

    StartProcessResult Restart(ProcessDescriptor pd);
}
