using System.Diagnostics;
using Timer = System.Timers.Timer;

namespace HTTPProtocol.Helpers;

/// <summary>
/// Looks for a running process of an executable each second. The path is asked for again at each
/// check; a throw while getting it counts as not running.
/// </summary>
public class AppProcessWatcher : IDisposable
{
    public class ProcessModel
    {
        public int? ProcessId { get; set; }
        public string ExePath { get; set; }
    }

    private readonly Func<string> _getExePath;
    private readonly Timer _timer = new Timer(1000);

    public ProcessModel Model { get; } = new ProcessModel();

    /// <summary>
    /// Raised, with the watcher as sender, when the process that was running is gone.
    /// </summary>
    public event EventHandler OnProcessStopped;

    public AppProcessWatcher(string exePath) : this(() => exePath)
    {
    }

    public AppProcessWatcher(Func<string> getExePath)
    {
        _getExePath = getExePath;
        Check();
        _timer.Elapsed += (_, _) => Check();
        _timer.Start();
    }

    private void Check()
    {
        string path = null;
        try
        {
            path = _getExePath();
        }
        catch (Exception)
        {
        }

        // Windows names a process without ".exe"; a script keeps its whole file name.
        string name = Path.GetFileName(path);
        Process found = string.IsNullOrEmpty(name) ? null : Process.GetProcesses().FirstOrDefault(p =>
            p.ProcessName.Equals(name, StringComparison.OrdinalIgnoreCase) ||
            p.ProcessName.Equals(Path.GetFileNameWithoutExtension(name), StringComparison.OrdinalIgnoreCase));

        bool wasRunning = Model.ProcessId is not null;
        Model.ExePath = path;
        Model.ProcessId = found?.Id;
        if (wasRunning && found is null)
            OnProcessStopped?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose() => _timer.Dispose();
}
