/*
 * Plays every file in a configured folder through mpv as a looping, shuffled playlist, and later
 * closes it. Init rereads the mpv path, standard arguments and playlist folder from settings,
 * kills any running mpv, writes a freshly shuffled playlist.txt into that folder and starts mpv on
 * it. StopPlaylist waits the configured number of seconds and then kills every process named mpv
 * through ProcessesService. The close delay is read once in the constructor.
 */
using Agent.Modules;
using Agent.Modules.Settings;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Agent.Modules.LocalMplayer
{
    public class LocalVideoSurface
    {

        private readonly SettingsService _settingsService;
        private readonly ProcessesService _processesService;
        private string _path;
        private string _args;
        private string _playlistPath;
        private int _delay;

        private readonly Serilog.ILogger log = Serilog.Log.ForContext(typeof(LocalVideoSurface));

        public LocalVideoSurface(SettingsService settingsService, ProcessesService processesService)
        {
            _settingsService = settingsService;
            _processesService = processesService;
            _delay = settingsService.Settings.Item().DelayBeforeClosePlayer;
        }

        /// <summary>
        /// Contains no await, so the work runs synchronously and the returned task is already
        /// complete.
        /// </summary>
        public async Task<string> Init()
        {
            InitMpv();
            return "Started";
        }

        private void InitMpv()
        {
            _path = _settingsService.Settings.Item().LocalSurfaceSettings.MPVPath;
            _args = _settingsService.Settings.Item().LocalSurfaceSettings.MPVstandartArguments;
            _playlistPath = _settingsService.Settings.Item().LocalSurfaceSettings.MPVPlaylistPath;
            StartMPVPlayer();
        }
        private void StartMPVPlayer()
        {
            // Kills any running mpv first, so the new launch is the only player.
            CloseOpened();
            Process proc = new Process();
            proc.StartInfo.FileName = _path;
            proc.StartInfo.Arguments = MPVGetVideoArgs();
            proc.StartInfo.UseShellExecute = true;
            proc.StartInfo.RedirectStandardOutput = false;
            proc.Start();

            Serilog.Log.Information("MPV launched with " + proc.StartInfo.Arguments);
        }
        private void SetMPVPlaylist(string path)
        {
            var files = Directory.GetFiles(path);
            var fileList = new System.Collections.Generic.List<string>();
            foreach (var f in files)
            {
                // This is a substring test on the full path, so any file whose path contains
                // "playlist.txt" is skipped. Only top-level files are listed, without subfolders.
                if (f.Contains("playlist.txt"))
                {
                    continue;
                }
                fileList.Add(f);
            }

            Random rnd = new Random();
            // Shuffles by sorting the files on random keys, so each launch writes a new order.
            var fileRandomList = fileList.OrderBy(item => rnd.Next());
            File.WriteAllLines(Path.Combine(path, "playlist.txt"), fileRandomList);

        }
        private string MPVGetVideoArgs()
        {
            SetMPVPlaylist(_playlistPath);              

            // For example, with folder D and arguments "--fs" this gives
            // -playlist="D\playlist.txt" -loop-playlist=inf  -shuffle  --fs.
            return "-playlist=\"" + Path.Combine(_playlistPath, "playlist.txt") + "\" -loop-playlist=inf  -shuffle  " + _args;
        }

        public async Task<string> StopPlaylist()
        {
            // The delay is in seconds: a setting of 5 waits 5000 ms.
            await Task.Delay(1000 * _delay);
            CloseOpened();
            return "Mpv was closed";
        }
        private void CloseOpened()
        {
            // Matches every process named mpv, including ones this class did not start.
            Process[] allProcessesByName = Process.GetProcessesByName("mpv");

            foreach (Process proc in allProcessesByName)
            {
                _processesService.KillProcessById(proc.Id);
            } 
        }
    }
}
