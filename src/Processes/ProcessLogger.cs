/*
 * Appends a record of each process action to a daily YAML file under local application data, and
 * prunes old files. LogProcess creates the folder when needed and writes three things to the day's
 * file: the action line, the result serialized with camelCase names, and a blank line. It then
 * deletes files in that folder created more than two months ago. Write failures are only logged
 * and don't prevent the pruning.
 */
using Agent.Models;
using System;
using System.IO;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Agent.Modules.Processes
{
    public class ProcessLogger
    {
        /// <summary>
        /// Contains no await, so it runs to completion synchronously, and callers cannot await it.
        /// </summary>
        public async static void LogProcess(string action, StartProcessResult result)
        {
            var logPath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Talmetia", "Location Control System", "Agent", "Processes");
            if (!Directory.Exists(logPath))
            {
                Directory.CreateDirectory(logPath);
            }

            // One file per day, named from the day's year.month.day stamp. The StreamWriter opens
            // it in append mode, so each call adds to the end.
            string filename = DateTime.Now.ToString("yyyy.MM.dd");

            try
            {
                using (StreamWriter sw = new StreamWriter(Path.Combine(logPath, filename + "_processes.yaml"), true))
                {
                    sw.WriteLine(action);
                    var serializer = new SerializerBuilder().WithNamingConvention(CamelCaseNamingConvention.Instance).Build();

                    serializer.Serialize(sw, result);
                    sw.WriteLine("");
                    sw.Close();
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex.Message);
            }

            CheckOlderLogs(logPath);
        }

        public static void CheckOlderLogs(string logpath)
        {
            string[] files = Directory.GetFiles(logpath);

            foreach (string path in files)
            {
                var f = new FileInfo(path);
                // Every file in the folder is checked regardless of extension, by creation time
                // against now minus two months.
                if (f.CreationTime < DateTime.Now.AddMonths(-2)) f.Delete();
            }
        }
    }
}
