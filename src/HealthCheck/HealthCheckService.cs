/*
 * Keeps the latest health-check report in memory and saves each new one as a timestamped JSON file
 * in the reports folder. On construction it loads the file with the newest last-write time, then
 * deletes .json files created more than 14 days ago. CheckAndGenerateDailyReport builds a new
 * report only when no file in the folder was created within the past 24 hours.
 * CreateHealthCheckReport runs the collector, then the analyzer, then the save, and saving
 * replaces the cached report. isPreparingNewReport is true while a build is running.
 */
using Agent.Modules.Settings;
using HTTPProtocol.Models.HealthCheck;
using Newtonsoft.Json;
using System;
using System.IO;

namespace Agent.Modules.HealthCheck
{
    public class HealthCheckService
    {
        private readonly SettingsService _settingService;
        private HealthCheckDataCollector _dataCollector;
        private string _reportsRoot;
        private SystemComponents? _newestHCReport;
        private HealthCheckAnalyzer _analyzer = new HealthCheckAnalyzer();
        private TimeSpan _reportMaxAgeInDays = TimeSpan.FromDays(14);
        public bool isPreparingNewReport = false;

        public HealthCheckService(SettingsService settingService, string reportsRoot) {
            _settingService = settingService;
            _dataCollector = new HealthCheckDataCollector(_settingService.BuildsRoot);
            _reportsRoot = reportsRoot;
            // Runs before the cleanup, so a report older than 14 days can still be loaded at
            // startup.
            _newestHCReport = GetNewestReport()!;
            CheckFolderOverflow();
        }
        public SystemComponents GetHealthCheckReport()
        { 
            // Holds a fresh empty SystemComponents when no report file exists or the newest one
            // can't be read.
            return _newestHCReport!;
        }
        private void CheckFolderOverflow()
        {
            DirectoryInfo di = new DirectoryInfo(_reportsRoot);

            // Only .json files are pruned, whereas the daily check and the loader look at every
            // file in the folder.
            FileInfo[] files = di.GetFiles("*.json");
            foreach(var file in files)
            {
                if (DateTime.Now - file.CreationTime > _reportMaxAgeInDays)
                {
                    file.Delete();
                }
            }
        }
        public void CheckAndGenerateDailyReport(string role)
        {
            CheckDirectoryExistence();

            string[] files = Directory.GetFiles(_reportsRoot);

            foreach (var file in files)
            {
                DateTime creationTime = File.GetCreationTime(file);

                // Files of any extension count. For example, a file created 23 hours ago stops
                // generation; if every file is older than 24 hours, a new report is built.
                if ((DateTime.Now - creationTime).TotalHours < 24)
                {
                    return; // Файл создан в течение последних 24 часов
                }
            }

            CreateHealthCheckReport(role);
        }

        public void CreateHealthCheckReport(string role)
        {
            // Callers can read this flag to see that a build is running. It is cleared after the
            // catch, so a failed build also clears it and leaves the previous cached report in
            // place.
            isPreparingNewReport = true;
            try
            {
                var components = _dataCollector.GetComponents();
                components = _analyzer.Analyze(components, role);
                SaveHealthCheckReport(components);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error($"Cannot create healthCheck due to {ex}");
            }
            isPreparingNewReport = false;
        }
        
        public void SaveHealthCheckReport(SystemComponents data)
        {
            CheckDirectoryExistence();
           
            // The name is a fourteen-digit timestamp down to the second, so two saves within the
            // same second write to the same file and the later one overwrites it.
            string filename = DateTime.Now.ToString("yyyyMMddHHmmss")+".json";
            string filePath = Path.Combine(_reportsRoot, filename);
            var content = JsonConvert.SerializeObject(data, Formatting.Indented);
            File.WriteAllText(filePath, content);

            _newestHCReport = data;
        }
        private SystemComponents? GetNewestReport()
        {
            CheckDirectoryExistence();
            string newestReportFile = "";
            DateTime newestWriteTime = DateTime.MinValue;

            string[] files = Directory.GetFiles(_reportsRoot);

            // An empty folder yields an empty report rather than null.
            if (files.Length == 0) return new SystemComponents();

            foreach (var file in files)
            {
                DateTime writeTime = File.GetLastWriteTime(file);
                // The comparison is strictly greater, so on equal write times the file met first
                // keeps its place.
                if (writeTime > newestWriteTime)
                {
                    newestWriteTime = writeTime;
                    newestReportFile = file;
                }
            }
            try
            {
                string newestReportContent = File.ReadAllText(newestReportFile);
                // The newest file is picked regardless of extension. Content that fails to
                // deserialize is logged, and an empty report is returned.
                return JsonConvert.DeserializeObject<SystemComponents>(newestReportContent);
            }
            catch (Exception ex){
                Serilog.Log.Error($"Couldn't serialize HCReport due to {ex}");
                return new SystemComponents();
            }
        }
        private void CheckDirectoryExistence()
        {
            if (!Directory.Exists(_reportsRoot))
            {
                Directory.CreateDirectory(_reportsRoot);
            }
        }
    }
}
