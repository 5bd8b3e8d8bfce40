/*
 * Starts, stops and restarts external programs described by ProcessDescriptor, keeping
 * ProcessRegistry in step and attaching an AppProcessWatcher to each started process. Start
 * launches the executable, records its PID, replaces any registry entry with the same Name, and
 * subscribes to the watcher, whose stop event marks the descriptor as not running. Stop removes
 * the descriptor and its watcher first, then kills the process tree depth-first through
 * ProcessesService, sparing the SteamVR process. Failures come back as StartProcessResult values
 * with an error code and text rather than as exceptions.
 */
using System.Diagnostics;
using System.Management;
using HTTPProtocol.Helpers;
using Agent.Models;
using System.Runtime.Caching;
using Agent.Modules.Settings;
using System.Runtime.Serialization.Json;
using System.IO;
using Serilog;
using Agent.Modules.SteamVR;
using System.Net.NetworkInformation;
using System.Net;
using System.Net.Sockets;
using Agent.Controllers;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.FileProviders.Physical;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.Http.Extensions;
using HTTPProtocol.Models;

namespace Agent.Modules
{
    class CommonProcessBehaviour : IProcessBehaviour
    {
        private readonly ILogger log = Serilog.Log.ForContext(typeof(CommonProcessBehaviour));
        private readonly ProcessRegistry _registry;
        private readonly SettingsService _settingsService;
        private readonly SteamVRService _vrService;
        private readonly SteamVRProcessInfo _steamVRProcessInfo;
        private readonly ProcessesService _processesService;
        /// <summary>
        /// Maps each started descriptor to its watcher. Stop and a replacing Start use it to
        /// dispose the watcher, and OnProcessStopped uses it to find the descriptor behind the
        /// watcher that raised the event.
        /// </summary>
        private readonly Dictionary<ProcessDescriptor, AppProcessWatcher> _processWatchers = new Dictionary<ProcessDescriptor, AppProcessWatcher>();

        public CommonProcessBehaviour(ProcessRegistry registry, SettingsService settingsService, SteamVRService vrService, SteamVRProcessInfo steamVRProcessInfo, ProcessesService processesService)
        {
            _settingsService = settingsService;
            _registry = registry;
            _vrService = vrService;
            _steamVRProcessInfo = steamVRProcessInfo;
            _processesService = processesService;
        }

        /// <summary>
        /// Starts again only when Stop reported no error code and no text. The descriptor Stop
        /// returns is the one passed in, now with IsRun false, so its GUID and Name are reused. Any
        /// stop failure is returned unchanged, and nothing is started.
        /// </summary>
        public StartProcessResult Restart(ProcessDescriptor pd)
        {
            var stopped = Stop(pd);
            if(stopped.Error == StartProcessError.Empty && string.IsNullOrEmpty(stopped.ErrorText))
                return Start(stopped?.ProcessDescriptor);
            else
                return stopped;
        }
        /// <summary>
        /// GetProcessById throws ArgumentException when no process has that id, which is the only
        /// case read as not running. The handle is disposed at once.
        /// </summary>
        public static Boolean IsRunning(int pid)
        {
            try
            {
                using Process p = Process.GetProcessById(pid);
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
        /// <summary>
        /// Launches pd.Path with pd.Args, then fills in PID, IsRun and, if empty, a fresh GUID
        /// before registering. With startWatcher false no watcher is attached, so the registry
        /// isn't told when that process exits. A FileNotFoundException maps to Removed; anything
        /// else, including a null pd or a GUID already in the registry, maps to Unknown.
        /// </summary>
        public StartProcessResult Start(ProcessDescriptor pd, bool startWatcher = true)
        {

            try
            {
                log.Information("Prepare to start process " + pd.AppName + " " + pd.Path);

                Process process = new Process();
                process.StartInfo.UseShellExecute = pd.UseShellExecute;

                // The working directory is the folder holding the executable: for example,
                // C:\Games\App for C:\Games\App\run.exe.
                process.StartInfo.WorkingDirectory = Path.GetDirectoryName(pd.Path);
                process.StartInfo.FileName = pd.Path;
                process.StartInfo.Arguments = pd.Args;
                log.Information("Starting process " + pd.AppName + " " + pd.Path);

                // Only logged. The exclusive-open test also reports true for an absent or
                // unreadable file, and the start is attempted either way.
                if (IsFileLocked(pd.Path))
                    log.Error("FILE IS LOCKED");

                process.Start();

                log.Information($"Process {pd.AppName} {pd.Path} started with {process.Id} PID");


                pd.PID = process.Id;
                // IsRun reflects only whether the PID exists right after launch. Later exits reach
                // the registry through the watcher.
                pd.IsRun = IsRunning(process.Id);


                if (pd.GUID.Equals(Guid.Empty)){
                    pd.GUID = Guid.NewGuid();
                    
                }


                // ByName uses a dictionary indexer and throws when no entry has this Name, so the
                // empty catch means there is nothing to replace.
                ProcessDescriptor except = null;
                try
                {
                    except = _registry.ByName(pd.Name);
                }
                catch (Exception e)
                {

                }
                // An older descriptor under the same Name is dropped along with its watcher. The
                // registry's name index holds one entry per Name, so Add would throw otherwise.
                if (except != null)
                {
                    _registry.Remove(except);
                    if (_processWatchers.Remove(except, out AppProcessWatcher stale))
                        stale.Dispose();

                }

                log.Information($"Try add process {pd.AppName} {pd.Path} to registry");

                _registry.Add(pd);
                log.Information($"Process {pd.AppName} {pd.PID} added to registry");

                // Keying the watcher by descriptor lets OnProcessStopped map its event back to pd.
                if (startWatcher)
                {
                    var watcher = new AppProcessWatcher(pd.Path);

                    watcher.OnProcessStopped += OnProcessStopped;
                    _processWatchers[pd] = watcher;
                }
                        

                return new StartProcessResult { ProcessDescriptor = pd };
            }
            catch (FileNotFoundException e)
            {
                log.Error(e, "error starting process, file " + pd?.Path + " not found");
                return new StartProcessResult
                {
                    ProcessDescriptor = pd,
                    ErrorText = e.Message,
                    Error = StartProcessError.Removed
                };
            }
            catch (Exception e)
            {
                log.Error(e, "error starting process " + pd?.Path);
                return new StartProcessResult
                {
                    ProcessDescriptor = pd,
                    ErrorText = e.Message,
                    Error = StartProcessError.Unknown
                };
            }
        }

        /// <summary>
        /// Opens the file for reading with FileShare.None. Any failure, whether a sharing conflict,
        /// an absent file or denied access, counts as locked.
        /// </summary>
        private bool IsFileLocked(string path)
        {
            try
            {
                using ( var fileStream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    log.Information("File is accesseble");
                    return false;
                };


                
            }
            catch (Exception e)
            {
                log.Error(e.ToString());
                return true;
            }
        }

        /// <summary>
        /// Works depth-first: each child's own children die before the child, and all children
        /// before the process itself. KillProcessById runs on a background task and returns at
        /// once, so the IsRunning check can run before the kill lands. When the process still shows
        /// as running, Kill is called directly as a second attempt.
        /// </summary>
        private void KillProcessAndChildren(Process process)
        {

            log.Information("Try get child processes of " + process.ProcessName);
            IList<Process> children = GetChildProcesses(process);
            log.Information($"{children.Count} childs found of {process.ProcessName}");

            foreach (Process child in children)
            {
                // A child with the SteamVR watcher's process id is left alive, and its descendants
                // are not visited.
                if (child.Id == _steamVRProcessInfo.Watcher.Model.ProcessId)
                    continue;

                KillProcessAndChildren(child);
                log.Information("Kill process " + child.ProcessName);
                _processesService.KillProcessById(child.Id);

                log.Information("Check is " + child.ProcessName + " still running");
                if (IsRunning(child.Id))
                {
                    log.Information("Process " + child.ProcessName + " still running. Kill process again");
                    child.Kill();
                }
            }

            
            {
                log.Information("Kill process " + process.ProcessName);
                _processesService.KillProcessById(process.Id);
                
                log.Information("Check is " + process.ProcessName + " still running");
                // If the process exits between this check and Kill, Kill throws, and the exception
                // reaches Stop's inner catch.
                if (IsRunning(process.Id))
                {
                    log.Information("Process " + process.ProcessName + " still running. Kill process again");
                    process.Kill();
                }
            }
        }

        /// <summary>
        /// Asks WMI for processes whose ParentProcessID equals this id and opens each one by id. A
        /// child that exits in between makes GetProcessById throw ArgumentException, which ends the
        /// whole kill in Stop's inner catch.
        /// </summary>
        private static IList<Process> GetChildProcesses(Process process) => new ManagementObjectSearcher
            ($"Select * From Win32_Process Where ParentProcessID={process.Id}")
            .Get().Cast<ManagementObject>().Select(mo =>
                Process.GetProcessById(Convert.ToInt32(mo["ProcessID"]))).ToList();

        /// <summary>
        /// The descriptor and its watcher are removed before any kill, so the watcher's stop event
        /// no longer reaches OnProcessStopped. If the kill throws, failure is reported only when
        /// the PID still exists; a process that is already gone counts as stopped. A successful
        /// result carries pd with IsRun false.
        /// </summary>
        public StartProcessResult Stop(ProcessDescriptor pd)
        {
            try
            {
                log.Information($"Try to remove descriptor from registry {pd.AppName} {pd.Name} {pd.Path}");
                _registry.Remove(pd);
                log.Information($"Descriptor from registry removed {pd.AppName} {pd.Name} {pd.Path}");
                if (_processWatchers.TryGetValue(pd, out AppProcessWatcher watcher))
                {
                    if (watcher != null)
                    {
                        watcher.OnProcessStopped -= OnProcessStopped;
                        watcher.Dispose();
                        _processWatchers.Remove(pd);
                    }
                }


                try
                {
                    log.Information($"Getting process by ID {pd.PID}");
                    using Process p = Process.GetProcessById(pd.PID);

                    
                    log.Information($"Try to kill process {p.ProcessName} {pd.Name} {pd.Path}");

                    KillProcessAndChildren(p);
                }
                catch (Exception e)
                {
                    log.Error(e, "error stopping process " + pd?.Path);
                    if (IsRunning(pd.PID))
                        return new StartProcessResult { ProcessDescriptor = pd, ErrorText = e.Message, Error = StartProcessError.Unknown };
                }

                pd.IsRun = false;
                return new StartProcessResult { ProcessDescriptor = pd };
            }
            catch (Exception e)
            {
                log.Error(e, "error stopping process " + pd?.Path);
                return new StartProcessResult
                {
                    ProcessDescriptor = pd,
                    ErrorText = e.ToString(),
                    Error = StartProcessError.Unknown
                };
            }
        }

        /// <summary>
        /// Finds the descriptor whose watcher raised the event by scanning the map, marks it
        /// stopped, and writes it back with Update, which also re-adds an entry the registry no
        /// longer holds. Events from watchers without an ExePath, or from watchers not in the map,
        /// are ignored, and registry errors are swallowed.
        /// </summary>
        private void OnProcessStopped(object? sender, EventArgs e)
        {
            var watcher = sender as AppProcessWatcher;
            if(watcher != null && watcher.Model?.ExePath != null )
            {
                var pair = _processWatchers.FirstOrDefault(pair => pair.Value == watcher);
                var pd = pair.Key;
                if(pd != null)
                {
                    try
                    {
                        pd.IsRun = false;
                        _registry.Update(pd);
                    }
                    catch(Exception ex)
                    {

                    }
                }
            }
        }

        /// <summary>
        /// Returns the first IPv4 address in this host's DNS entry, or an empty string if there is
        /// none.
        /// </summary>
        private static string GetLocalIPAddress()
        {
            var host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (var ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    return ip.ToString();
                }
            }
            return string.Empty;
        }
    }
}
