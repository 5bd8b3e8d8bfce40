/*
 * Turns a collected SystemComponents snapshot into warnings and errors for a given role. Analyze
 * runs the hardware checks first and then the software checks, appending messages to the report's
 * Warnings and Errors lists and returning the same report object. Hardware checks cover the
 * free-space ratio of each disk, the total RAM and each disk's SMART flag. Software checks cover
 * the firewall state and whether every ISoftware in the role's list reports itself as installed.
 * The two role lists are static and shared by all instances, and each instance maps the role names
 * onto them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using TalmetiaInstaller;
using TalmetiaInstaller.Interfaces;
using HTTPProtocol.Models.HealthCheck;

namespace Agent.Modules.HealthCheck
{
    public class HealthCheckAnalyzer : IDisposable
    {
        /// <summary>
        /// Server role list: compared with the default list it adds Sidequest and leaves out Steam
        /// and SteamVR.
        /// </summary>
        private static List<ISoftware> _serverSoftwareList = new List<ISoftware>() {
                                        new Chrome(),
                                        new Directx(),
                                        new Discord(),
                                        new MVC(),
                                        new MVC13(),
                                        new TalmetiaInstaller.OBS(),
                                        new Sevenzip(),
                                        new SublimeText(),
                                        new TightVnc(),
                                        new VncViewer(),
                                        new Sidequest(),
                                        new TalmetiaInstaller.Software.GameReadyDriver(),
                                        new TalmetiaInstaller.Software.Rust()};
        private static List<ISoftware> _defaultSoftwareList = new List<ISoftware>() {
                                        new Chrome(),
                                        new Directx(),
                                        new Discord(),
                                        new MVC(),
                                        new MVC13(),
                                        new TalmetiaInstaller.OBS(),
                                        new Sevenzip(),
                                        new Steam(),
                                        new TalmetiaInstaller.SteamVR(),
                                        new SublimeText(),
                                        new TightVnc(),
                                        new VncViewer(),
                                        new TalmetiaInstaller.Software.GameReadyDriver(),
                                        new TalmetiaInstaller.Software.Rust()};

        /// <summary>
        /// Keys are matched exactly and case-sensitively. Any role other than "Server" or "Default"
        /// makes the lookup in AnalyzeSoftware throw KeyNotFoundException, which is caught and
        /// logged there, so no missing-software errors are added for that role.
        /// </summary>
        private Dictionary<string, List<ISoftware>> _allSoftwareList = new Dictionary<string, List<ISoftware>>()
        {
            { "Server",_serverSoftwareList },
            { "Default",_defaultSoftwareList }
        };

        public HealthCheckAnalyzer()
        {

        }
        public SystemComponents Analyze(SystemComponents report, string role)
        {
            // Hardware runs first, so its messages come before the software messages in each list.
            report = AnalyzeHardware(report);
            report = AnalyzeSoftware(report, role);
            return report;
        }

        private SystemComponents AnalyzeHardware(SystemComponents report)
        {
            foreach (DiskInfo d in report.Disks)
            {
                // Free space as a fraction of the total, rounded to two places. For example, 45 GB
                // free of 500 GB gives 0.09, which is below 0.1, so the warning reads "only 9%
                // remaining".
                double freespace = Math.Round(d.FreeSpace/d.TotalSpace,2);

                if(freespace < 0.1 )
                {
                    report.Warnings.Add($"There is low disk space on drive {d.Name}, only {freespace*100:0}% remaining. It is recommended to free up space to ensure smooth system operation.");
                }
            }
            // RAMqty is in whole gigabytes. From 8 up to but not including 16 gives a warning,
            // below 8 gives an error, and 16 or more adds nothing. For example, 12 gives a warning
            // and 6 gives an error.
            if(report.RAMqty<16 && report.RAMqty>=8)
            {
                report.Warnings.Add("Not enough RAM for optimal performance. Consider upgrading for better results.");
            }
            else if (report.RAMqty < 8)
            {
                report.Errors.Add("Not enough RAM for minimal perfomance. Consider upgrading for better results.");
            }
            // A second pass over the disks, so SMART errors land after the RAM error in Errors.
            foreach (DiskInfo d in report.Disks)
            {
                if(!d.SMARTStatus)
                {
                    report.Errors.Add("The disk's " + d.Name + " S.M.A.R.T status is deemed unsatisfactory. Please inspect the disk promptly to avert potential performance degradation.");
                }
            }
            return report;
        }

        private SystemComponents AnalyzeSoftware(SystemComponents report, string role)
        {
            // A true FirewallStatus means the firewall is enabled, and that is reported as an
            // error.
            if (report.FirewallStatus)
            {
                report.Errors.Add("To enable full functionality of the applications, it is necessary to disable the firewall.");
            }
            try
            {
                // An exception from the lookup or from any IsInstalled call ends the loop. Errors
                // already added are kept, and the remaining entries go unchecked.
                foreach (ISoftware s in _allSoftwareList[role])
                {
                    if (!s.IsInstalled())
                    {
                        report.Errors.Add("The required software " + s.Name + " is not installed on your system. To continue using the agent, please install the software.");
                    }
                }
            }            
            catch(Exception ex)
            {
                Serilog.Log.Error($"It is not possible to check the availability of the remaining required programs because of {ex}");               
            }
            return report;
        }

        /// <summary>
        /// Holds no resources, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
