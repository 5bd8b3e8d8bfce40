/*
 * Reports the state of the VR software and build files on this machine, and manages the game build
 * manifests under the configured builds folder. The process-descriptor methods all work the same
 * way: they check a process watcher for a live PID, then prefer the ProcessesService entry with
 * the same name, and otherwise build a descriptor from the watcher's own data. The manifest and
 * Tracking.ini methods resolve every path against Settings BuildsPath and pass it through
 * IsInsideFolder before touching the disk. UploadManifest relies on BackupManifest having archived
 * the previous manifest first, because RestorePreviousManifest can only roll back to such an
 * archive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Agent.Models;
using Agent.Modules.bHaptics;
using Agent.Modules.Settings;
using Agent.Modules.SteamVR;
using Agent.Modules.VirtualDesktop;
using HTTPProtocol;
using HTTPProtocol.Models.Settings;
using HTTPProtocol.Models.SteamVR;
using Serilog;
using Timer = System.Timers.Timer;
using Valve.VR;

namespace Agent.Modules.SoftwareInfo;

public class SoftwareInfoService : IDisposable
{
    private readonly ILogger log = Log.ForContext(typeof(SoftwareInfoService));
    private readonly ProcessesService _processesService;
    private readonly SettingsService _settingService;
    private readonly OpenVrApi _openVrApi;
    private readonly SteamVR.SteamVRProcessInfo _steamVRProcessInfo;
    /// <summary>
    /// File name that all manifest paths end in; RestorePreviousManifest also uses its
    /// extensionless form "Manifest" as the prefix that backup file names start with.
    /// </summary>
    private readonly string _manifestName = "Manifest.json";

    public SoftwareInfoService(ProcessesService processesService, 
        SettingsService settingService, 
        OpenVrApi openVrApi,
        SteamVR.SteamVRProcessInfo steamVRProcessInfo)
    {
        _processesService = processesService;
        _settingService = settingService;
        _openVrApi = openVrApi;
        _steamVRProcessInfo = steamVRProcessInfo;
    }

    /// <summary>
    /// Return SteamVR and agent info
    /// </summary>
    internal OpenVrInfo GetCurrentOpenVrInfo()
    {
        // Copies each OpenVR tracked device into the protocol's TrackedDevice shape; if the API
        // has no device list, the null-conditional leaves TrackedDevices null rather than empty.
        var openVrInfo = new OpenVrInfo();
        openVrInfo.TrackedDevices = _openVrApi.TrackedDevices?.Select(td => new TrackedDevice
        {
            BatteryValue = td.BatteryValue,
            DongleSerialNumber = td.DongleSerialNumber,
            Index = td.Index,
            IsCharging = td.IsCharging,
            IsTracked = td.IsTracked,
            SerialNumber = td.SerialNumber,
            Type = td.Type
        }).ToList();
        openVrInfo.CurrentUniverseId = _openVrApi.CurrentUniverseId;
        openVrInfo.MultiverseLastUpdate = _openVrApi.GetMultiverseLastUpdate();
        
        openVrInfo.SteamVrProcess = GetProcessDescriptor();
        return openVrInfo;
    }
    
    /// <summary>
    /// The SteamVR watcher must have been created by SteamVRProcessInfo.Init before this runs,
    /// since Watcher is null until then and the PID check would throw.
    /// </summary>
    public ProcessDescriptor? GetProcessDescriptor()
    {
        if (_steamVRProcessInfo.Watcher.Model.ProcessId is not null)
        {
            // A descriptor held by ProcessesService (a process the agent started) takes precedence
            // because it carries the service's own state.
            if (_processesService.Processes.Values.Any(pd => pd.Name == SteamVRService.SteamVRProcessName))
            {
                return _processesService.ByName(SteamVRService.SteamVRProcessName);
            }
            else
            {
                // SteamVR is running but was not started through ProcessesService, so a descriptor
                // is built from the watcher's PID and exe path, with IsRun forced to true.
                return new ProcessDescriptor()
                {
                    IsRun = true, 
                    Name = SteamVRService.SteamVRProcessName, 
                    PID = _steamVRProcessInfo.Watcher.Model.ProcessId.Value,
                    Path = _steamVRProcessInfo.Watcher.Model.ExePath
                };
            }
        }

        // Null means the watcher sees no SteamVR process.
        return null;
    }
    
    public ProcessDescriptor? GetVirtualDesktopProcessDescriptor()
    {
        // Same lookup as GetProcessDescriptor, but against the static Virtual Desktop watcher,
        // which exists only once a VirtualDesktopProcessInfo has been constructed.
        if (VirtualDesktopProcessInfo.Instance.Model.ProcessId is not null)
        {
            if (_processesService.Processes.Values.Any(pd => pd.Name == VirtualDesktopProcessInfo.VirtualDesktopName))
            {
                return _processesService.ByName(VirtualDesktopProcessInfo.VirtualDesktopName);
            }
            else
            {
                return new ProcessDescriptor()
                {
                    IsRun = true,
                    Name = VirtualDesktopProcessInfo.VirtualDesktopName,
                    PID = VirtualDesktopProcessInfo.Instance.Model.ProcessId.Value,
                    Path = VirtualDesktopProcessInfo.Instance.Model.ExePath
                };
            }
        }

        return null;
    }
    
    public ProcessDescriptor? GetBhapticsPlayerProcessDescriptor()
    {
        // Same lookup pattern for the bHaptics player, using its static watcher instance.
        if (BhapticsPlayerProcessInfo.Instance.Model.ProcessId is not null)
        {
            if (_processesService.Processes.Values.Any(pd => pd.Name == BhapticsPlayerProcessInfo.BhapticsPlayerName))
            {
                return _processesService.ByName(BhapticsPlayerProcessInfo.BhapticsPlayerName);
            }
            else
            {
                return new ProcessDescriptor()
                {
                    IsRun = true,
                    Name = BhapticsPlayerProcessInfo.BhapticsPlayerName,
                    PID = BhapticsPlayerProcessInfo.Instance.Model.ProcessId.Value,
                    Path = BhapticsPlayerProcessInfo.Instance.Model.ExePath
                };
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the raw text of BuildsPath/path/version/Manifest.json, or null when that path
    /// resolves outside BuildsPath or the file does not exist.
    /// </summary>
    public string GetGameManifest(string path, string version)
    {
        string buildsPath = _settingService.Settings.Item().BuildsPath;
        string fullPath = Path.Combine(buildsPath, path, version, _manifestName);
        if (!IsInsideFolder(buildsPath, fullPath))
            return null;
        if (!File.Exists(fullPath))
            return null;
        return File.ReadAllText(fullPath);
    }

    /// <summary>
    /// Walks the two folder levels under BuildsPath (application, then version) and returns the
    /// text of each Manifest.json found, with an empty version field filled in from the version
    /// folder's name.
    /// </summary>
    public List<String> GetGameManifestList()
    {
        String buildsPath = _settingService.Settings.Item().BuildsPath;
        List<string> manifestList = new List<string>();
        // GetDirectories returns paths that already start with the folder searched, so app and
        // version are full paths rather than bare names.
        string[] directories = Directory.GetDirectories(buildsPath);
        foreach (string app in directories)
        {
            string[] versions = Directory.GetDirectories(app);
            foreach (string version in versions)
            {
                // When BuildsPath is absolute, version is a rooted path, and Path.Combine drops
                // the earlier segments, leaving version plus the manifest name.
                string manifestPath = Path.Combine(buildsPath, app, version, _manifestName);
                log.Information(manifestPath);
                if (!File.Exists(manifestPath))
                {
                    continue;
                }

                string manifestStr = File.ReadAllText(manifestPath);
                // Strips the application folder prefix to get the bare version folder name; for
                // example, version "C:\Builds\Game\1.2" with app "C:\Builds\Game" gives "1.2".
                string ver = version.Replace(app + Path.DirectorySeparatorChar, "");
                // Manifests that contain a BuildVersion key get that key filled, and others get
                // the Version key filled; the replacement only matches an empty value written
                // exactly as "Key": "" with one space after the colon.
                if (!manifestStr.Contains("BuildVersion"))
                {
                    manifestStr = manifestStr.Replace("\"Version\": \"\"", "\"Version\": \"" + ver + "\"");
                }
                else
                {
                    manifestStr = manifestStr.Replace("\"BuildVersion\": \"\"",
                        "\"BuildVersion\": \"" + ver + "\"");
                }
                manifestList.Add(manifestStr);
            }
        }

        return manifestList;
    }

    /// <summary>
    /// Resolves this machine's own host name through DNS and returns the first IPv4 address in the
    /// list, or null if only non-IPv4 addresses come back.
    /// </summary>
    public string GetIpAddress()
    {
        IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
        
        foreach (IPAddress ip in host.AddressList)
        {
            if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            {
                return ip.ToString();
            }
        }

        return null;
    }

    /// <summary>
    /// Finds, and creates if needed, the Saved/Config/WindowsNoEditor folder of a packaged build
    /// under BuildsPath/gamePath/build/WindowsNoEditor, returning null on an out-of-bounds path or
    /// any IO error.
    /// </summary>
    public string PathToTrackingIni(string gamePath, string build)
    {
        var root = _settingService.Settings.Item().BuildsPath;
        var trackingPath = Path.Combine(root, gamePath, build, "WindowsNoEditor");
        if (!IsInsideFolder(root, trackingPath))
            return null;

        try
        {
            var dirs = Directory.GetDirectories(trackingPath);
            // The loop keeps the last subfolder whose full path does not contain "Engine", so with
            // "Engine" and "MyGame" it picks MyGame; if no folder qualifies, trackingPath stays at
            // WindowsNoEditor itself.
            foreach (var dir in dirs)
                if (!dir.Contains("Engine")) trackingPath = dir;

            var configPath = Path.Combine(trackingPath, "Saved", "Config", "WindowsNoEditor");

            // The config folder is created as a side effect, so even callers that only read end up
            // with an existing folder.
            if (!Directory.Exists(configPath)) Directory.CreateDirectory(configPath);

            return configPath;
        }
        catch (Exception e)
        {
            log.Error(e.Message);
            return null;
        }
    }

    /// <summary>
    /// Returns an uppercase hex MD5 of the trimmed Tracking.ini text, or null when the config
    /// folder cannot be resolved, the file is missing or it cannot be read.
    /// </summary>
    public string GetTrackingIniMD5(string gamepath, string build)
    {
        var configPath = PathToTrackingIni(gamepath, build);

        if (configPath is null)
        {
            return null;
        }

        var trackingIni = Path.Combine(configPath, "Tracking.ini");
        if (!File.Exists(trackingIni)) return null;

        log.Information(trackingIni);

        try
        {
            var text = File.ReadAllText(trackingIni);
            // Trimming first means leading and trailing whitespace or newlines do not change the
            // hash.
            var trimmedText = text.Trim();
            using (var md5 = MD5.Create())
            {
                // ASCII encoding turns any non-ASCII character into '?', so files that differ only
                // in such characters give the same hash.
                var inputBytes = Encoding.ASCII.GetBytes(trimmedText);
                var hashBytes = md5.ComputeHash(inputBytes);

                // BitConverter gives pairs like "9E-10-7D", and removing the dashes leaves a
                // 32-character uppercase hex string.
                var hash = BitConverter.ToString(hashBytes).Replace("-", "");

                log.Information("hash " + hash);

                return hash;
            }
        }
        catch (Exception e)
        {
            log.Error(e.Message);
            return null;
        }
    }

    /// <summary>
    /// Archives BuildsPath/path/Manifest.json by renaming it in place to
    /// Manifest_ddMMyyyy_HHmmss.json, so afterwards no Manifest.json exists until UploadManifest
    /// writes one.
    /// </summary>
    public void BackupManifest(string path)
    {
        var manifest = Path.Combine(_settingService.Settings.Item().BuildsPath, path, _manifestName);
        if (!IsInsideFolder(_settingService.Settings.Item().BuildsPath, manifest))
        {
            log.Error("Manifest path is outside of builds folder: " + manifest);
            return;
        }
        var filenameWithoutExtension = Path.GetFileNameWithoutExtension(manifest);
        var archive = filenameWithoutExtension + "_" + DateTime.Now.ToString("ddMMyyyy_HHmmss") + ".json";
        var archivePath = Path.Combine(_settingService.Settings.Item().BuildsPath, path, archive);
        try
        {
            // Move fails, and the failure is only logged, when the manifest is missing or an
            // archive with the same second-resolution name already exists.
            File.Move(manifest, archivePath);
        }
        catch (Exception e)
        {
            log.Error(e.Message);
        }
    }

    /// <summary>
    /// Overwrites BuildsPath/AppPath/Manifest.json with the supplied text; returns false when the
    /// path resolves outside BuildsPath or the write fails, and after a failed write the newest
    /// backup is moved back.
    /// </summary>
    public bool UploadManifest(ManifestInfo manifestInfo)
    {
        string appPath = manifestInfo.AppPath;
        string artifactManifest = manifestInfo.ArtifactManifest;

        string manifestPath = Path.Combine(_settingService.Settings.Item().BuildsPath, appPath, _manifestName);

        if (!IsInsideFolder(_settingService.Settings.Item().BuildsPath, manifestPath))
        {
            log.Error("Manifest path is outside of builds folder: " + manifestPath);
            return false;
        }
        
        log.Information("Try to write new mannifest " + manifestPath);
        
        try
        {
            File.WriteAllText(manifestPath, artifactManifest);
            log.Information("Write new mannifest DONE " + manifestPath);
            return true;
        }
        catch (Exception e)
        {
            log.Error(e.Message);
            log.Error(e.ToString());
            log.Error("Write new mannifest ERROR " + manifestPath);
            //restore previous version
            RestorePreviousManifest(manifestPath);
            return false;
        }
    }

    /// <summary>
    /// Moves the newest Manifest* backup in the manifest's folder back over Manifest.json; with no
    /// backup, lastBackup is null, Move throws, and the catch returns false.
    /// </summary>
    private bool RestorePreviousManifest(string manifestPath)
    {
        log.Information("Try to restore manifest " + manifestPath);
        string dir = Path.GetDirectoryName(manifestPath);
        string manifestNameWithoutExtension = Path.GetFileNameWithoutExtension(_manifestName);
        // Backups are files whose name starts with "Manifest" but whose path does not contain
        // "Manifest.json", which keeps the live manifest out of the list.
        List<string> backupFiles = Directory.GetFiles(dir).Where(p => Path.GetFileName(p).StartsWith(manifestNameWithoutExtension) && !p.Contains(_manifestName)).ToList();
        // A backup keeps the write time of the manifest it was, so the last by write time is the
        // newest; the ddMMyyyy names do not sort by date.
        var sortedFiles = from f in backupFiles orderby File.GetLastWriteTime(f) select f;
        string lastBackup = sortedFiles.LastOrDefault();
        try
        {
            File.Move(lastBackup, manifestPath, true);
            File.Delete(lastBackup);
            log.Information("Manifest restoring DONE " + manifestPath);
            return true;
        }
        catch (Exception e)
        {
            log.Error(e.Message);
            log.Error("Manifest restoring ERROR " + manifestPath);
            return false;
        }
    }

    /// <summary>
    /// Checks containment after normalising both paths; for example, base "C:\Builds" and candidate
    /// "C:\Builds\..\Other\Manifest.json" resolve to "C:\Other\Manifest.json", which does not start
    /// with "C:\Builds\", so the result is false.
    /// </summary>
    private static bool IsInsideFolder(string baseFolder, string candidate)
    {
        string root = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
        // Appending the separator stops a sibling such as "C:\BuildsOld" from matching the prefix
        // "C:\Builds".
        root = Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(candidate);
        // The comparison ignores case, which matches Windows paths; an empty base folder falls
        // back to the current directory.
        return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    public void Dispose(){}
}
