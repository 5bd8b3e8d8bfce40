/*
 * Fronts process control by choosing an IProcessBehaviour per descriptor Name, falling back to
 * DefaultBehavior, and delegating start, stop and restart to it, logging each result. Starts also
 * allow only one running session instance per Name. Each start's descriptor is saved to a
 * LastProcessResult JSON file, which ProcessRegistry reads back after the agent restarts. The
 * class also kills processes by name or id, launches files under the builds folder, and restarts
 * the agent or the machine.
 */
using Agent.Models;
using Agent.Modules.Processes;
using Agent.Modules.Settings;
using Agent.Modules.SteamVR;
using HTTPProtocol.Helpers;
using Newtonsoft.Json;
using Serilog;
using Swan;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Agent.Modules
{
    public class ProcessesService
    {
        private readonly SettingsService _settingsService;
        private readonly ProcessRegistry _registry;
        private readonly ILogger log = Serilog.Log.ForContext(typeof(ProcessesService));
        /// <summary>
        /// Full path under the system directory, used when Process.Kill fails.
        /// </summary>
        private static readonly string TaskKillPath = Path.Combine(Environment.SystemDirectory, "taskkill.exe");
        private IDictionary<string, IProcessBehaviour> _behaviors =
           new Dictionary<string, IProcessBehaviour>();

        /// <summary>
        /// Must be set before a start, stop or restart whose Name has no entry in _behaviors.
        /// Otherwise the call throws NullReferenceException, which StopProcess turns into an
        /// Unknown result.
        /// </summary>
        private IProcessBehaviour _defaultBehaviour;

        

        public ProcessesService(SettingsService settingsService, ProcessRegistry processRegistry)
        {
            _settingsService = settingsService;
            _registry = processRegistry;
        }

        public IProcessBehaviour DefaultBehavior
        {
            get { return _defaultBehaviour; }
            set { _defaultBehaviour = value; }
        }

        IProcessBehaviour GetProcessBehaviour(ProcessDescriptor pd)
        {
            return _behaviors.GetValueOrDefault(pd.Name, _defaultBehaviour);
        }

        public ProcessDescriptor ByName(string name)
        {
            return _registry.ByName(name);
        }
        public ProcessDescriptor ByGUID(Guid guid)
        { 
            return _registry.ByGUID(guid);
        }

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
       public IDictionary<Guid, ProcessDescriptor> Processes => _registry.Processes;
        

        /// <summary>
        /// For a session instance, a registered session instance with the same Name whose PID still
        /// runs blocks the start, and that instance's descriptor is returned with Unknown. Stale
        /// instances are removed from the registry. The result is saved and logged whether or not
        /// the start succeeded.
        /// </summary>
        public StartProcessResult StartProcess(ProcessDescriptor pd, bool startWatcher = true)
        {
            log.Information("Prepare to start new process " + pd.AppName + " " + pd.Path);
            if (pd.IsSessionInstance)
            {
                // ToList copies the matches, so removing items from the registry below doesn't
                // change the collection being enumerated.
                var launched = _registry.Processes.Values
                    .Where(pr => pr.IsSessionInstance && pr.Name == pd.Name).ToList();

                log.Information("Check launched processes");

                foreach (var item in launched)
                {
                    if (IsRunning(item.PID))
                    {
                        var res = new StartProcessResult();
                        res.Error = StartProcessError.Unknown;
                        res.ProcessDescriptor = item;
                        res.ErrorText = "Agent has launched another session instance ";
                        log.Information("Agent has launched another session instance");
                        return res;
                    }

                    log.Information("Remove old sesion instance from registry");
                    _registry.Remove(item);
                }
            }

            log.Information("Get process behaviour and start");
            var r = GetProcessBehaviour(pd).Start(pd, startWatcher);
            log.Information("Behaviour started");
            SaveProcessDescriptor(r);
            ProcessLogger.LogProcess("StartProcess", r);
            return r;


        }


        /// <summary>
        /// Overwrites LastProcessResult{Name}.json in ConfigRoot: a descriptor named Game gives
        /// LastProcessResultGame.json. Only write errors are caught; an error opening the file
        /// propagates to the caller.
        /// </summary>
        private void SaveProcessDescriptor(StartProcessResult res)
        {
            var serializedResult = JsonConvert.SerializeObject(res.ProcessDescriptor, Formatting.Indented);
            var writer = new StreamWriter(Path.Combine(_settingsService.ConfigRoot, "LastProcessResult"+res.ProcessDescriptor.Name+".json"));
            try
            {
                writer.Write(serializedResult);

            }
            catch(Exception e)
            {
                log.Error(e.Message);
            }
            finally
            {
                writer.Close();
            }
        }

        /// <summary>
        /// Any exception, including a null behaviour, becomes an Unknown result with no descriptor.
        /// </summary>
        public StartProcessResult StopProcess(ProcessDescriptor pd)
        {
            try
            {
                log.Information($"Get process behaviour and stop {pd.AppName} {pd.Name} {pd.Path}");
                var r = GetProcessBehaviour(pd).Stop(pd);
                log.Information($"Behaviour stopped {pd.AppName} {pd.Name} {pd.Path}");
                ProcessLogger.LogProcess("StopProcess", r);
                return r;

            }
            catch (Exception e)
            {
                return new StartProcessResult {
                    Error = StartProcessError.Unknown,
                    ErrorText = e.Message
                };
            }

        }
        public StartProcessResult RestartProcess(ProcessDescriptor pd, bool startWatcher = true)
        {
            var r = GetProcessBehaviour(pd).Restart(pd);
            ProcessLogger.LogProcess("RestartProcess", r);
            return r;
        }


        public event EventHandler RestartRequired;
        /// <summary>
        /// RestartRequired handlers run first. Then a new process is started from the app domain's
        /// friendly name, and this one exits with code 0.
        /// </summary>
        internal void RestartAgent()
        {
            RestartRequired?.Invoke(this, EventArgs.Empty);
            Process.Start(AppDomain.CurrentDomain.FriendlyName);
            Environment.Exit(0);
        }
        /// <summary>
        /// The -f -r -t 0 flags force applications closed and reboot immediately.
        /// </summary>
        internal void RestartMachine()
        {
            Process.Start("shutdown.exe", "-f -r -t 0");
        }
        internal void ShutDown()
        {
            // The /s /t 0 flags shut the machine down with no delay.
            Process.Start("shutdown", "/s /t 0");
        }

        /// <summary>
        /// Each '*' becomes '/', so Game*Bin*run.exe turns into Game/Bin/run.exe under BuildsPath.
        /// The combined path is rejected unless it resolves inside the builds folder, which also
        /// catches '..' segments and absolute paths that Path.Combine would use as given.
        /// </summary>
        public void StartGameByPath(string path)
        {
            var builds = _settingsService.Settings.Item().BuildsPath;
            path = path.Replace("*", "/");
            var folder = Path.Combine(builds, path);
            if (!IsInsideFolder(builds, folder))
                throw new ArgumentException("path " + path + " is outside of builds folder");
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = folder;
            Process.Start(startInfo);
        }

        /// <summary>
        /// Both paths are made absolute, resolving '..' and relative parts. The base gets a
        /// trailing separator so that C:\Builds doesn't accept C:\BuildsOld\x.exe. An empty base
        /// means the current directory, and the comparison ignores case.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string target)
        {
            var baseFull = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseFull += Path.DirectorySeparatorChar;
            var targetFull = Path.GetFullPath(target);
            return targetFull.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Kills only the first process whose name matches exactly, without the extension. An empty
        /// ErrorText means success.
        /// </summary>
        public StartProcessResult KillProcessByName(string name)
        {
            Process[] processList = Process.GetProcesses();
            foreach (var process in processList)
            {
                if (process.ProcessName != name)
                {
                    continue;
                }
                using Process found = process;
                try
                {
                    process.Kill();
                    return new StartProcessResult { ErrorText = "" };
                }
                catch (Exception ex)
                {
                    return new StartProcessResult { ErrorText = ex.Message };
                }
            }
            return new StartProcessResult { ErrorText = "process " + name + " not found" };
        }
        /// <summary>
        /// Returns before the kill happens, because the work runs on a background task. If
        /// Process.Kill fails for any reason, taskkill /F /T is launched hidden to force-end the
        /// process and its tree, without waiting for it. Errors are logged only when taskkill
        /// itself can't start.
        /// </summary>
        public void KillProcessById(int processId)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    using var proc = Process.GetProcessById(processId);
                    proc.Kill();
                }
                catch (Exception e)
                {
                    try
                    {
                        var processInfo = new ProcessStartInfo(TaskKillPath, $"/F /pid {processId} /T")
                        {
                            WindowStyle = ProcessWindowStyle.Hidden
                        };
                        using Process taskkill = Process.Start(processInfo);
                    }
                    catch (Exception ex)
                    {
                        log.Error(e.Message);
                        log.Error(ex.Message);
                    }
                }
            });
        }
    }
}
