/*
 * Tracks launched processes in two dictionaries, one keyed by GUID and one by Name, which every
 * public mutator updates together under one lock. On construction it reloads descriptors saved as
 * LastProcessResult files in the config folder. It keeps only those whose PID still belongs to a
 * running process with the same executable name, so entries carry over when the agent restarts.
 */
using Agent.Models;
using Agent.Modules.Settings;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Agent.Modules
{
    public class ProcessRegistry
    {
        private readonly SettingsService _settingsService;
        private readonly ILogger log = Serilog.Log.ForContext(typeof(ProcessRegistry));
        /// <summary>
        /// Exposed directly, so readers such as ProcessesService enumerate it without taking _lock.
        /// </summary>
        public IDictionary<Guid, ProcessDescriptor> Processes { get; } =
            new Dictionary<Guid, ProcessDescriptor>();

        object _lock = new object();

        IDictionary<string, ProcessDescriptor> _processesByName = 
            new Dictionary<string, ProcessDescriptor>();


        public ProcessRegistry(SettingsService settingsService)
        {
            _settingsService = settingsService;
            var pds = FindPdInSavedFiles();
            foreach (var pd in pds)
            {
                if (CheckProcessIsActive(pd.PID, pd.Path)) 
                {
                    Processes.Add(pd.GUID, pd);
                    _processesByName.Add(pd.Name, pd);
                }
                
            }
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException on a GUID or Name already present, so callers
        /// remove an existing entry first.
        /// </summary>
        public void Add(ProcessDescriptor pd)
        {
            lock(_lock)
            {
                Processes.Add(pd.GUID, pd);
                _processesByName.Add(pd.Name, pd);
            }
        }
        public void Remove(ProcessDescriptor pd)
        {
            lock(_lock)
            {
                Processes.Remove(pd.GUID);
                _processesByName.Remove(pd.Name);
            }
        }
        /// <summary>
        /// Indexer assignment inserts or overwrites, so Update also adds a descriptor that isn't
        /// registered.
        /// </summary>
        public void Update(ProcessDescriptor pd)
        {
            lock (_lock)
            {
                _processesByName[pd.Name] = pd;
                Processes[pd.GUID] = pd;
            }
        }

        /// <summary>
        /// Throws KeyNotFoundException when the name is unknown, so callers that only probe wrap
        /// the call in a try.
        /// </summary>
        public ProcessDescriptor ByName(string name)
        {
            lock (_lock)
            {
                return _processesByName[name];
            }
        }
        /// <summary>
        /// Unlike ByName, an unknown GUID yields a new empty descriptor rather than an exception.
        /// </summary>
        public ProcessDescriptor ByGUID(Guid guid)
        {
            lock (_lock)
            {
                if (Processes.ContainsKey(guid))
                    return Processes[guid];
                else
                    return new ProcessDescriptor();
            }
        }

        /// <summary>
        /// Every file whose path contains LastProcessResult is read as one JSON descriptor. A file
        /// that fails to parse is logged and skipped.
        /// </summary>
        private List<ProcessDescriptor> FindPdInSavedFiles()
        {
            var jsonResults = Directory.GetFiles(_settingsService.ConfigRoot);
            List<ProcessDescriptor> pds = new List<ProcessDescriptor>();
            foreach (var result in jsonResults)
            {
                if(!result.Contains("LastProcessResult"))
                    continue;
                using var reader = new StreamReader(result);
                var serializeResult = reader.ReadToEnd();
                try
                {
                    ProcessDescriptor? pd = JsonConvert.DeserializeObject<ProcessDescriptor>(serializeResult);
                    pds.Add(pd);
                    reader.Close();
                }
                catch (Exception e)
                {
                    log.Error(e.Message);
                }
            }
            return pds;
        }

        /// <summary>
        /// Matching both id and name keeps a PID reused by another program from restoring a stale
        /// entry. For C:\Games\App.exe, the process must be named App.
        /// </summary>
        private bool CheckProcessIsActive(int pid, string path)
        {
            string processName = Path.GetFileNameWithoutExtension(path);
            var processes = Process.GetProcesses();
            foreach(var process in processes)
            {
                if(process.Id == pid && process.ProcessName == processName)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
