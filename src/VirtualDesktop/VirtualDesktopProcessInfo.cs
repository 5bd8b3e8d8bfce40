/*
 * Finds the Virtual Desktop Streamer executable through the registry and starts, stops and
 * restarts it through ProcessesService. The static watcher Instance is what SoftwareInfoService
 * reads the Streamer's PID from, so it exists only once this class has been constructed. Stopping
 * goes through ProcessesService when the agent started the Streamer, and otherwise kills the
 * watcher's PID.
 */
using System;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using Agent.Models;
using HTTPProtocol.Helpers;
using Microsoft.Win32;
using Timer = System.Timers.Timer;

namespace Agent.Modules.VirtualDesktop;

public class VirtualDesktopProcessInfo
{
    public const string VirtualDesktopName = "VirtualDesktop.Streamer";
        
    private readonly ProcessesService _processesService;
    /// <summary>
    /// Reassigned by every construction of this class, so only the latest watcher is visible to
    /// other code.
    /// </summary>
    public static AppProcessWatcher Instance;

    public VirtualDesktopProcessInfo(ProcessesService processesService)
    {
        _processesService = processesService;
        Instance = new AppProcessWatcher(GetVirtualDesktopStreamerPath);
    }

    /// <summary>
    /// Throws ArgumentNullException when the registry holds no install location, and
    /// StartVirtualDesktop passes that exception on to its caller.
    /// </summary>
    internal string GetVirtualDesktopStreamerPath()
    {
        string installLocation = GetVirtualDesktopStreamerInstallLocation();
        if (string.IsNullOrEmpty(installLocation))
            throw new ArgumentNullException(nameof(installLocation));

        return Path.Combine(installLocation, @"VirtualDesktop.Streamer.exe");
    }
        
    public static string GetVirtualDesktopStreamerInstallLocation()
    {
        // In Agent - Register under the same path regardless of whether OS is 64/32-bit
        using RegistryKey virtualDesktopKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using RegistryKey displayKey = virtualDesktopKey.OpenSubKey(@"SOFTWARE\Virtual Desktop, Inc.\Virtual Desktop Streamer");

        // Returns null when the key or its Path value is missing.
        return displayKey?.GetValue("Path")?.ToString();
    }

    public StartProcessResult StartVirtualDesktop()
    {
        if (Instance.Model.ProcessId is not null)
        {
            StopVirtualDesktop();
        }
            
        ProcessDescriptor process = new ProcessDescriptor()
        {
            Name = VirtualDesktopName,
            Path = GetVirtualDesktopStreamerPath(),
            Args = ""
        };

        return _processesService.StartProcess(process, false);
    }

    /// <summary>
    /// Returns the StopProcess result for a Streamer that ProcessesService tracks; for one started
    /// elsewhere it kills the PID and returns null, and it also returns null when nothing is
    /// running.
    /// </summary>
    public StartProcessResult? StopVirtualDesktop()
    {
        if (Instance.Model.ProcessId is not null)
        {
            if (_processesService.Processes.Values.Any(pd => pd.Name == VirtualDesktopName))
            {
                ProcessDescriptor process = _processesService.ByName(VirtualDesktopName);
                return _processesService.StopProcess(process);
            }
            else
            {
                _processesService.KillProcessById(Instance.Model.ProcessId.Value);
                return null;
            }
        }
        return null;
    }

    /// <summary>
    /// StartVirtualDesktop checks the watcher again and stops any instance it still reports before
    /// launching.
    /// </summary>
    public StartProcessResult? RestartVirtualDesktop()
    {
        StopVirtualDesktop();
        return StartVirtualDesktop();
    }
}
