/*
 * Controls the SteamVR process and its room calibration data: starting, stopping and killing
 * SteamVR, wiping its app data and lighthouse database, and writing zero pose, play area and
 * multiverse data through OpenVrApi. The calibration methods share _multiverseLock and the
 * _multiverseLocked flag, so a call that arrives while another one is running returns null or
 * false at once instead of waiting. While a calibration write is in progress, the lighthouse
 * database file is made writable, and it is set read-only again in finally. The multiverse methods
 * stop SteamVR, wipe its state, write the data and then restart it, and only the restart uses the
 * cached OpenVrInfo in AgentInfoService.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Agent.Models;
using Agent.Modules.Settings;
using HTTPProtocol.Models.SteamVR;
using Serilog;
using TrackingDevicesController;
using Valve.VR;
using Valve.VR.Extensions;
using Valve.VR.Model;
using Valve.VR.Properties;
using Process = System.Diagnostics.Process;
using ProcessStartInfo = System.Diagnostics.ProcessStartInfo;
using ProcessWindowStyle = System.Diagnostics.ProcessWindowStyle;

namespace Agent.Modules.SteamVR;

public class SteamVRService
{
    private readonly ILogger log = Log.ForContext(typeof(SteamVRService));

    private readonly ProcessesService _processesService;
    private readonly AgentInfoService _agentInfoService;
    private readonly OpenVrApi _openVrApi;
    private readonly SettingsService _settingsService;
    private readonly SteamVRProcessInfo _steamVRProcessInfo;

    /// <summary>
    /// Serialises the calibration writes; _multiverseLocked is read outside the lock so that a
    /// second caller bails out early rather than blocking.
    /// </summary>
    private object _multiverseLock = new();
    private bool _multiverseLocked = false;

    public const string SteamVRProcessName = "SteamVR";
    public const string SteamVRFolderName = "SteamVR";
    
    /// <summary>
    /// Full path to the system taskkill.exe, used as a fallback when Process.Kill fails.
    /// </summary>
    private static readonly string TaskKillPath = Path.Combine(Environment.SystemDirectory, "taskkill.exe");

    public SteamVRService(ProcessesService processesService,
        AgentInfoService agentInfoService,
        SettingsService settingsService,
        OpenVrApi openVrApi,
        SteamVRProcessInfo steamVRProcessInfo)
    {
        _processesService = processesService;
        _agentInfoService = agentInfoService;
        _settingsService = settingsService;
        _openVrApi = openVrApi;
        _steamVRProcessInfo = steamVRProcessInfo;
    }

    /// <summary>
    /// Unlike the SoftwareInfoService version, this returns a descriptor only for a SteamVR
    /// instance that ProcessesService tracks, and null for one started elsewhere.
    /// </summary>
    public ProcessDescriptor? GetProcessDescriptor()
    {
        if (_steamVRProcessInfo.Watcher.Model.ProcessId is not null)
        {
            if (_processesService.Processes.Values.Any(pd => pd.Name == SteamVRProcessName))
            {
                return _processesService.ByName(SteamVRProcessName);
            }
        }

        return null;
    }
	
    /// <summary>
    /// Stops SteamVR through ProcessesService if the agent started it, or otherwise kills the
    /// watcher's PID, and in both cases clears the cached SteamVrProcess in the current OpenVrInfo.
    /// </summary>
    public void StopSteamVRProc()
    {
        if (_steamVRProcessInfo.Watcher.Model.ProcessId is not null)
        {
            if (_processesService.Processes.Values.Any(pd => pd.Name == SteamVRProcessName))
            {
                ProcessDescriptor process = _processesService.ByName(SteamVRProcessName);
                _processesService.StopProcess(process);
            }
            else
                KillProcessById(_steamVRProcessInfo.Watcher.Model.ProcessId.Value);

            if (_agentInfoService.CurrentOpenVrInfo is not null)
            {
                _agentInfoService.CurrentOpenVrInfo.SteamVrProcess = null;
            }
        }
    }

    /// <summary>
    /// Any running instance is stopped first, so this always starts a fresh vrmonitor process; the
    /// cached OpenVrInfo is updated only when the start succeeds.
    /// </summary>
    public StartProcessResult StartSteamVRProc()
    {
        if (_steamVRProcessInfo.Watcher.Model.ProcessId is not null)
        {
            StopSteamVRProc();
        }
        
        string path = OpenVrPathHelper.GetVrMonitorPath();
        ProcessDescriptor process = new ProcessDescriptor()
        {
            Name = SteamVRProcessName,
            Path = path,
            Args = ""
        };

        StartProcessResult result = _processesService.StartProcess(process, false);
        
        if (_agentInfoService.CurrentOpenVrInfo is not null && result.Error == StartProcessError.Success)
        {
            _agentInfoService.CurrentOpenVrInfo.SteamVrProcess = result.ProcessDescriptor;
        }

        return result;
    }

    /// <summary>
    /// The kill runs on a background task and this method returns at once, so the process may still
    /// be alive when the caller continues.
    /// </summary>
    public void KillProcessById(int processId)
    {
        Task.Factory.StartNew(() =>
        {
            try
            {
                using Process p = Process.GetProcessById(processId);
                p.Kill();
            }
            catch (Exception e)
            {
                try // Killing process with debugger running
                {
                    // /F forces the kill and /T also ends child processes; the window is hidden.
                    var info = new ProcessStartInfo(TaskKillPath, $"/F /pid {processId} /T")
                    {
                        WindowStyle = ProcessWindowStyle.Hidden
                    };
                    using Process taskkill = Process.Start(info);
                }
                catch (Exception ex)
                {
                    // Both exceptions are logged only when the taskkill fallback also fails to
                    // start.
                    log.Error(e.Message);
                    log.Error(ex.Message);
                }
            }
        });
    }

    /// <summary>
    /// Queues an asynchronous kill for every process with that name and then disposes the Process
    /// handles; disposing a handle does not affect the running process.
    /// </summary>
    public void KillProcessByName(string processName)
    {
        try
        {
            Process[] processes = Process.GetProcessesByName(processName);
            if (processes.Length == 0) return;
            try
            {
                foreach (Process process in processes)
                {
                    KillProcessById(process.Id);
                }
            }
            finally
            {
                foreach (Process process in processes)
                {
                    process.Dispose();
                }
            }
        }
        catch (Exception e)
        {
            log.Error(e.Message);
        }
    }
        
    /// <summary>
    /// Deletes the contents of %LocalAppData%\SteamVR but keeps the folder itself; each file or
    /// subfolder that fails is logged and skipped, and a missing folder is caught by the outer
    /// handler.
    /// </summary>
    public void ClearSteamVrAppData()
    {
        try
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string steamVrPath = Path.Combine(localAppData, SteamVRFolderName);
            
            DirectoryInfo steamVrDir = new DirectoryInfo(steamVrPath);
            foreach (FileInfo file in steamVrDir.GetFiles())
            {
                try
                {
                    file.Delete();
                }
                catch (Exception e)
                {
                    log.Error(e, $"Error deleting file {file?.Name}");
                }
            }

            foreach (DirectoryInfo subDir in steamVrDir.GetDirectories())
            {
                try
                {
                    subDir.Delete(true);
                }
                catch (Exception e)
                {
                    log.Error(e, $"Error deleting dir {subDir?.Name}");
                }
            }
        }
        catch (Exception e)
        {
            log.Error(e, "Error clearing steam vr appdata folder");
        }
    }
    
    /// <summary>
    /// The body has no awaits, so it runs synchronously on the caller's thread; it returns the
    /// applied zero pose, or null when busy or when no pose is available for deviceSn.
    /// </summary>
    public async Task<HmdMatrix34?> SetZeroPoseAndPlayAreaAsync(ZeroPoseData data, string deviceSn = null)
    {
        if (_multiverseLocked) return null;
        // The room setup process is closed before the calibration files are touched.
        KillProcessByName(Const.Default.SteamVrRoomSetupProcessName);
        lock (_multiverseLock)
        {
            try
            {
                _multiverseLocked = true;
                TrackedDevice device = _openVrApi.TrackedDevices.FirstOrDefault(d => d.SerialNumber == deviceSn);
                HmdMatrix34_t? zeroPose = _openVrApi.GetDevicePose(deviceSn);
                
                // The lighthouse database is made writable only after the pose is read, and the
                // finally block sets it read-only again, including when zeroPose is null.
                SetReadOnly(false);
                
                if (zeroPose is null)
                    return null;
                
                // A generic tracker's pose goes through RotateZeroPose before it is applied; an
                // HMD or controller pose is used as it is.
                if (device?.Type == ETrackedDeviceClass.GenericTracker)
                {
                    zeroPose = HmdMatrix34Helper.RotateZeroPose(zeroPose.Value);
                }

                OpenVrApi.SetZeroPoseAndPlayArea(zeroPose.Value, data?.Area, data?.Bounds);

                return HmdMatrix34.FromHmdMatrix34_t(zeroPose.Value);
            }
            finally
            {
                _multiverseLocked = false;
                SetReadOnly(true);
            }
        }
    }

    /// <summary>
    /// Sets or clears only the ReadOnly bit and keeps the file's other attributes; it does nothing
    /// when the lighthouse database file does not exist.
    /// </summary>
    public void SetReadOnly(bool set)
    {
        string path = OpenVrPathHelper.GetLighthouseDbPath();
        if (!File.Exists(path))
            return;
        
        if (set)
        {
            File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.ReadOnly);
        }
        else
        {
            File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.ReadOnly);
        }
    }

    /// <summary>
    /// Removes the lighthouse database folder with all its contents and recreates it empty, so the
    /// folder path still exists afterwards.
    /// </summary>
    public void DeleteLightHouseFolder()
    {
        string lighthouseFolder = Path.GetDirectoryName(OpenVrPathHelper.GetLighthouseDbPath());
        if (Directory.Exists(lighthouseFolder))
        {
            try
            {
                Directory.Delete(lighthouseFolder, true);
                Directory.CreateDirectory(lighthouseFolder);
            }
            catch (Exception e)
            {
                log.Error(e, "Error on clearing lighthouse folder!");
            }
        }
    }
    
    /// <summary>
    /// Same busy check and locking as SetZeroPoseAndPlayAreaAsync, but OpenVrApi derives the pose
    /// from the controllers, and the lighthouse database's read-only state is not changed.
    /// </summary>
    public async Task<HmdMatrix34?> SetZeroPoseAndPlayAreaWithControllersAsync(ZeroPoseData data)
    {
        if (_multiverseLocked) return null;
        KillProcessByName(Const.Default.SteamVrRoomSetupProcessName);
        lock (_multiverseLock)
        {
            try
            {
                _multiverseLocked = true;
                HmdMatrix34_t? resetResult = _openVrApi.SetZeroPoseAndPlayAreaWithControllers(data?.Area, data?.Bounds);
                if (resetResult is null)
                    return null;
                
                return HmdMatrix34.FromHmdMatrix34_t(resetResult.Value);
            }
            finally
            {
                _multiverseLocked = false;
            }
        }
    }

    /// <summary>
    /// Applies new multiverse data from a clean state: if the agent is running SteamVR it is
    /// stopped, the lighthouse folder and SteamVR app data are wiped, the data is written, and
    /// SteamVR is started again.
    /// </summary>
    public async Task<bool> SetMultiverseDataAsync(MultiverseData data)
    {   
        if (_multiverseLocked)
            return false;

        lock (_multiverseLock)
        {

            try
            {
                // Restart SteamVR after settings multiverse data
                int lat = _settingsService.Settings.Item().MultiverseUpdateLatency;
                _multiverseLocked = true;
                // Only a SteamVR instance listed in ProcessesService counts, so an instance
                // started outside the agent is neither stopped nor restarted here.
                bool isRestartRequired = _processesService.Processes.Values.Any(pd => pd.Name == SteamVRProcessName);
                SetReadOnly(false);
                if (isRestartRequired)
                {
                    StopSteamVRProc();
                    // MultiverseUpdateLatency is in milliseconds and blocks this thread while the
                    // lock is held; for example, 2000 adds 4 seconds in total when a restart is
                    // needed.
                    Task.Delay(lat).Wait();
                }
                DeleteLightHouseFolder();
                ClearSteamVrAppData();
                bool resetResult = _openVrApi.SetMultiverseData(data);
                if (isRestartRequired)
                {
                    Task.Delay(lat).Wait();
                    StartSteamVRProc();
                }

                return resetResult;
            }
            finally
            {
                _multiverseLocked = false;
                SetReadOnly(true);
            }
        }
    }

    /// <summary>
    /// Same stop, wipe and restart sequence as SetMultiverseDataAsync, but it calls ResetMultiverse
    /// instead of writing supplied data.
    /// </summary>
    public async Task<bool> ResetMultiverseData()
    {
        if (_multiverseLocked)
            return false;
        
        lock (_multiverseLock)
        {
            try
            {
                // Restart SteamVR after settings multiverse data
                int lat = _settingsService.Settings.Item().MultiverseUpdateLatency;
                _multiverseLocked = true;
                bool isRestartRequired = _processesService.Processes.Values.Any(pd => pd.Name == SteamVRProcessName);
                SetReadOnly(false);
                if (isRestartRequired)
                {
                    StopSteamVRProc();
                    Task.Delay(lat).Wait();
                }
                DeleteLightHouseFolder();
                ClearSteamVrAppData();
                bool resetResult = _openVrApi.ResetMultiverse();
                if (isRestartRequired)
                {
                    Task.Delay(lat).Wait();
                    StartSteamVRProc();
                }

                return resetResult;
            }
            finally
            {
                _multiverseLocked = false;
                SetReadOnly(true);
            }
        }
    }

    /// <summary>
    /// Power-cycles a USB device through devcon: it lists all devices, takes the first whose Id
    /// contains the serial number (case-insensitive), disables it, waits RestartTrackerDelay
    /// milliseconds and enables it; any exception gives false.
    /// </summary>
    public async Task<bool> RestartDevice(string serialNumber)
    {
        try
        {
            Devcon devcon = new Devcon(_settingsService.DevconRoot);
            var devices = devcon.GetDevicesAsync("*").Result;
            var device = devices.Where(d => d.Id.ToLower().Contains(serialNumber.ToLower())).FirstOrDefault();
            await devcon.DisableAsync(device);
            await Task.Delay(_settingsService.Settings.Item().RestartTrackerDelay);
            await devcon.EnableAsync(device);
            return true;
        }
        catch (Exception ex)
        {
            log.Error(ex.Message);
            return false;
        }
    }

    public async Task<bool> ShutdownTracker(string serialNumber)
    {
        var lighthouseConsole = new LighthouseConsole();

        try
        {
            // .Result blocks until the lighthouse tool finishes, and its exceptions arrive wrapped
            // in AggregateException, which the catch turns into false.
            return lighthouseConsole.ShutdownTracker(serialNumber, OpenVrPathHelper.GetLighthouseToolPath()).Result;
        }
        catch (Exception ex)
        {
            Log.Error(ex.Message);
            return false;
        }
    }
}
