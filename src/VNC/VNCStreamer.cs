/*
 * Keeps two websockify processes running, each forwarding a WebSocket port to the local VNC server
 * port. StartProxy launches both and starts a 15-second watchdog timer; if either PID is gone on a
 * tick, both processes are killed and StartProxy runs again. The paths and ports are read from
 * settings once, in the constructor, so changing them later has no effect on this instance.
 */
using System;
using System.Diagnostics;
using Agent.Modules.Settings;
using Serilog;
using Timer = System.Timers.Timer;

namespace Agent.Modules.VNC;

public class VNCStreamer
{
    private readonly ILogger log = Log.ForContext(typeof(VNCStreamer));

    /// <summary>
    /// Static, so all instances share one watchdog timer, and SetTimer replaces it instead of
    /// adding a new one.
    /// </summary>
    private static Timer _timer;

    private readonly SettingsService _settingsService;

    private readonly ProcessesService _processesService;

    private bool _enable;
    private string _websockifyPath;
    private int _vncPort;
    private int _webSocketPortPermanent;
    private int _webSocketPortTemporary;
    /// <summary>
    /// A PID of 0 means that instance is not running; StartProxy skips its work only when both PIDs
    /// are nonzero.
    /// </summary>
    private int _webSocketPortPermanentPID = 0;
    private int _webSocketPortTemporaryPID = 0;

    /// <summary>
    /// Watchdog interval in milliseconds.
    /// </summary>
    private const int TIME_BTW_PROC_CHECK = 15000;
        
    public VNCStreamer(SettingsService settingsService, ProcessesService processesService)
    {
        _settingsService = settingsService;
        _websockifyPath = _settingsService.Settings.Item().WebSockifyPath;
        _webSocketPortPermanent = _settingsService.Settings.Item().VNCWebSocketPortPermanent;
        _webSocketPortTemporary = _settingsService.Settings.Item().VNCWebSocketPortTemporary;
        _processesService = processesService;
        _vncPort = _settingsService.Settings.Item().VNCPort;
    }

    public void StartProxy()
    {
        if(_webSocketPortPermanentPID != 0 && _webSocketPortTemporaryPID != 0) return;
        try
        {
            //Temporary websocket - for ideal picture quality
            _webSocketPortTemporaryPID = CreateProgramInstance(_webSocketPortTemporary);
            //Permanent websocket - because every game requires new websocket, or we will get stream closed before starting
            _webSocketPortPermanentPID = CreateProgramInstance(_webSocketPortPermanent);
            //start process check
            SetTimer();
        }
        catch (Exception e)
        {
            log.Error(e.Message);
        }
    }

    public int CreateProgramInstance(int port)
    {
        using Process process = new Process();
        process.StartInfo.FileName = _websockifyPath;
        process.StartInfo.Arguments = $"{port} 127.0.0.1:{_vncPort}";
        process.Start();
        return process.Id;
    }
        
    private void SetTimer()
    {
        // Disposing the old timer first keeps a restart from leaving two timers firing.
        _timer?.Dispose();
        _timer = new Timer(TIME_BTW_PROC_CHECK);
        // Hook up the Elapsed event for the timer. 
        _timer.Elapsed += OnTimedEvent;
        _timer.AutoReset = true;
        _timer.Enabled = true;
    }
        
    /// <summary>
    /// Elapsed fires on a thread-pool thread, so the PID fields are changed off the thread that
    /// called StartProxy.
    /// </summary>
    private void OnTimedEvent(Object source, System.Timers.ElapsedEventArgs e)
    {
        //check processes
        CheckProcesses();
    }

    private void CheckProcesses()
    {
        // If either proxy is gone, both are restarted, so the pair is always brought up together.
        if (!IsRunning(_webSocketPortPermanentPID) || !IsRunning(_webSocketPortTemporaryPID))
        {
            Restart();
        }
    }

    /// <summary>
    /// The PIDs are reset to 0 so that the guard in StartProxy lets the relaunch through; that
    /// relaunch also replaces the timer from inside its own Elapsed handler.
    /// </summary>
    private void Restart()
    {
        _processesService.KillProcessById(_webSocketPortPermanentPID);
        _webSocketPortPermanentPID = 0;
        _processesService.KillProcessById(_webSocketPortTemporaryPID);
        _webSocketPortTemporaryPID = 0;
        StartProxy();
    }

    /// <summary>
    /// GetProcessById throws ArgumentException when no process has that ID, which is the only way
    /// this method returns false.
    /// </summary>
    private bool IsRunning(int pid)
    {
        try
        {
            Process.GetProcessById(pid).Dispose();
        }
        catch (ArgumentException)
        {
            return false;
        }

        return true;
    }
}
