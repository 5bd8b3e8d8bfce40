/*
 * Holds the agent's folder locations and port, and owns the settings.json config component.
 * Setting ConfigRoot creates the folder if it is missing and rebuilds Settings from settings.json
 * there, so it must be set before Settings or DevconRoot is read. Setting BuildsRoot likewise
 * creates its folder. UpdateSettings forwards to the config component and ignores calls made while
 * an update is in progress. SaveTalmetiaGlobalSettings writes the given object as indented JSON to
 * the path stored in the settings.
 */
using Agent.Models;
using Agent.Modules.Configs;
using Agent.Modules.Processes;
using HTTPProtocol.Models.Config;
using HTTPProtocol.Models.Settings;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Security.Principal;
using YamlDotNet.Serialization;

namespace Agent.Modules.Settings
{
    public class SettingsService
    {
        private string _configRoot;
        private string _buildsRoot;
        private bool _isUpdating;
        private int _programPort;
        private string _devconRoot;
        private readonly Serilog.ILogger log = Serilog.Log.ForContext(typeof(ProcessRegistry));

        public SettingsService()
        {
        }

        private void InitConfig()
        {
            Settings = new ConfigComponent<AgentSettings>(ConfigRoot, "settings.json", "value");
            Settings.Init(new AgentSettings());

        }
        public string ConfigRoot {
            get { return _configRoot; }
            set
            {
                _configRoot = value;
                if (!Directory.Exists(_configRoot))
                    Directory.CreateDirectory(_configRoot);

                // Each assignment builds a new Settings component and replaces the previous one.
                InitConfig();
            }
        }
        public string BuildsRoot {
            get { return _buildsRoot; }
            set
            {
                _buildsRoot = value;
                if (!Directory.Exists(_buildsRoot))
                    Directory.CreateDirectory(_buildsRoot);
            }
        }
        public string DevconRoot {
            get
            {
                // When DevconFolderPath is null or empty, the result is the devcon folder beside
                // the application base directory. Otherwise the value assigned through the setter
                // is returned, not DevconFolderPath itself.
                if (Settings.Item().DevconFolderPath == string.Empty || Settings.Item().DevconFolderPath == null)
                    return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "devcon");
                else return _devconRoot;
            }
            set { _devconRoot = value; }
        }
        public int ProgramPort {
            get { return _programPort; }
            set { _programPort = value; }
        }
        internal ConfigComponent<AgentSettings> Settings { get; set; }


        internal void UpdateSettings(AgentSettings settings)
        {
            // The flag makes a nested call return at once, for example if Settings.Update calls
            // back into this method. The finally block clears the flag even when Update throws.
            // This is a plain flag with no lock.
            if (_isUpdating) return;
            try
            {
                _isUpdating = true;
                Settings.Update(settings);
            }
            finally
            {
                _isUpdating = false;
            }

        }

        public bool SaveTalmetiaGlobalSettings(TalmetiaGlobalSettings talmetiaGlobalSettings)
        {
            string targetPath = Settings.Item().TalmetiaGlobalSettingsPath;

            var serializedVersion = JsonConvert.SerializeObject(talmetiaGlobalSettings, Formatting.Indented);
            try
            {
                File.WriteAllText(targetPath, serializedVersion);

                return true;
            }
            catch (IOException e)
            {
                log.Error("Save TalmetiaGlobalSettings Error " + e.Message);
                return false;
            }

        }
    }
}
