/*
 * Starts and stops the OBS executable with a scene chosen from settings. Launch kills every
 * process with the configured OBS process name, then starts the configured executable from its
 * folder with the stored arguments plus a --scene switch, and remembers the new process id. Close
 * waits three seconds and kills only that remembered id through ProcessesService. Path, file name,
 * arguments and scene names are read once in the constructor, while ShowNameOnStream and the
 * process name are read on each call.
 */
using Agent.Modules;
using Agent.Modules.Settings;
using HTTPProtocol.Models.Config;
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace Agent.Modules.OBS
{
    
    public class OBS
    {
        private readonly SettingsService _settingsService;
        private readonly ProcessesService _processesService;
        private int _procid;
        private string _path;
        private string? _obsfilename;
        private string? _args;
        private string? _withNameScene;
        private string? _withoutNameScene;

        private readonly Serilog.ILogger log = Serilog.Log.ForContext(typeof(OBS));

        public OBS(SettingsService settingsService, ProcessesService processesService)
        {

            _settingsService = settingsService;
            _processesService = processesService;
            _path = _settingsService.Settings.Item().ObsPath;
            _obsfilename = _settingsService.Settings.Item().ObsFilename;
            _args = _settingsService.Settings.Item().ObsArgs;
            _withNameScene = _settingsService.Settings.Item().WithNameSceneName;
            _withoutNameScene = _settingsService.Settings.Item().WithoutNameSceneName;
        }

        public async Task<string> Launch()
        {
            KillCurrentOBS();

            Process proc = new Process();
            // ShowNameOnStream true selects the with-name scene. For example, args "-x" and scene
            // "Main" give "-x --scene Main".
            string scene = _settingsService.Settings.Item().ShowNameOnStream ? _withNameScene : _withoutNameScene;
            string args = _args + " --scene " + scene;
            try
            {
                // The working directory is the OBS folder, and the executable path is that folder
                // joined with the configured file name.
                proc.StartInfo.WorkingDirectory = _path;
                proc.StartInfo.FileName = Path.Combine(_path, _obsfilename);
                proc.StartInfo.Arguments = args;
                proc.Start();

                // Updated only after a successful start. If Start throws, the id from the previous
                // launch, or 0, is kept.
                _procid = proc.Id;
                return "OBS started";
            }
            catch (Exception ex)
            {
                log.Error(ex, "OBS start error");
                return "OBS start error";
            }
            
        }
        /// <summary>
        /// Contains awaits, so unlike Launch it returns to the caller during the three-second wait.
        /// </summary>
        public async Task<string> Close()
        {
            await Task.Delay(3000);
            try
            {
                // Kills only the instance Launch started, not other processes with the same name.
                _processesService.KillProcessById(_procid);
                return "OBS stopped";
            }
            catch (Exception ex)
            {
                log.Error(ex, "OBS start error");
                return "OBS stop error";
            }
            
        }
        private void KillCurrentOBS()
        {
            string procname = _settingsService.Settings.Item().ObsProcName;
            Process[] allProcessesByName = Process.GetProcessesByName(procname);

            foreach (Process proc in allProcessesByName)
            {
                _processesService.KillProcessById(proc.Id);
            }
        }
    }
}
