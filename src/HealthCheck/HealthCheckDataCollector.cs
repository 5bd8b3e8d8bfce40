/*
 * Gathers a hardware and environment snapshot for the health check. GetComponents calls each
 * collector in the order of the initializer and fills a single SystemComponents. CPU, GPU,
 * motherboard and RAM come from WMI queries, active network adapters from NetworkInterface, and
 * physical disks from LibreHardwareMonitor. Builds-folder capacity comes from DriveInfo on the
 * root of the path given to the constructor, and the firewall state from the COM firewall manager.
 * None of the collectors catch, so a failure in any of them propagates out of GetComponents. Disk
 * sizes are in decimal gigabytes (10^9 bytes), while RAM is in binary gigabytes.
 */
using HTTPProtocol.Models.HealthCheck;
using LibreHardwareMonitor.Hardware;
using LibreHardwareMonitor.Hardware.Storage;
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;

namespace Agent.Modules.HealthCheck
{
    public class HealthCheckDataCollector
    {
        /// <summary>
        /// Used only by GetBuildsStorageInfo, both as the reported Name and to find the drive whose
        /// capacity is measured.
        /// </summary>
        private string _buildsRoot;
        public HealthCheckDataCollector(string buildsRoot) {
            _buildsRoot = buildsRoot;
        }

        public SystemComponents GetComponents()
        {
            return new SystemComponents()
            {
                GPUModel = GetGpuInfo(),
                CPUModel = GetCpuInfo(),
                MotherboardModel = GetMotherBoardInfo(),
                RAMqty = GetRamQty(),
                NetCards = GetNetworkAdaptersInfo(),
                Disks = GetDisksInfo(),
                BuildsFolderSpace = GetBuildsStorageInfo(),
                FirewallStatus = GetFirewallStatus(),
            };
        }

        private string GetCpuInfo()
        {
            using ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_Processor");

            using ManagementObjectCollection managementObjects = managementObjectSearcher.Get();
            // Only the first row returned is reported; an empty result gives an empty string.
            foreach (ManagementObject managementObject in managementObjects)
            {
                return managementObject["Name"].ToString();
            }
            return string.Empty;
        }

        private string GetGpuInfo()
        {
            using ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_VideoController WHERE AdapterCompatibility='NVIDIA' OR AdapterCompatibility='AMD'");

            using ManagementObjectCollection managementObjects = managementObjectSearcher.Get();
            // The query keeps only controllers whose AdapterCompatibility is exactly 'NVIDIA' or
            // 'AMD'. The first match is returned, and an empty string is returned when no
            // controller matches.
            foreach (ManagementObject managementObject in managementObjects)
            {
                return managementObject["Name"].ToString();
            }
            return string.Empty;
        }

        private string GetMotherBoardInfo()
        {
            using ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_BaseBoard");

            using ManagementObjectCollection managementObjects = managementObjectSearcher.Get();
            foreach (ManagementObject managementObject in managementObjects)
            {
                // Reports the Product property of the first base board row.
                return managementObject["Product"].ToString();
            }
            return string.Empty;
        }
        private double GetRamQty()
        {
            using ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem");

            using ManagementObjectCollection managementObjects = managementObjectSearcher.Get();
            foreach (ManagementObject managementObject in managementObjects)
            {
                // TotalPhysicalMemory is in bytes, divided by 1024 three times and rounded to a
                // whole number. For example, 17,179,869,184 bytes gives 16, and about 15.6 GB also
                // rounds up to 16, so the analyzer's 16 GB warning threshold sees it as enough.
                double physicalMemorybyte = Convert.ToDouble(Convert.ToUInt64(managementObject["TotalPhysicalMemory"]));
                double physicalMemoryGb = physicalMemorybyte / 1024 / 1024 / 1024;
                return Math.Round(physicalMemoryGb);
            }

            // With no rows the result is 0, which the analyzer treats as below 8 and reports as an
            // error.
            return 0;
        }
        private List<NetCardInfo> GetNetworkAdaptersInfo()
        {

            NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            List<NetCardInfo> netCards = new List<NetCardInfo>();
            foreach (NetworkInterface networkInterface in networkInterfaces)
            {
                // Only interfaces that are currently up are listed. Speed is in bits per second.
                if (networkInterface.OperationalStatus == OperationalStatus.Up)
                {

                    netCards.Add(new NetCardInfo() { Name = networkInterface.Name, MaxSpeed = ConvertBitToMbit(networkInterface.Speed) });
                }
            }
            return netCards;
        }

        /// <summary>
        /// Only the first volume of each physical disk is reported, and disks other than generic
        /// ATA or NVMe are skipped, as are disks with no volume.
        /// </summary>
        private List<DiskInfo> GetDisksInfo()
        {
            List<DiskInfo> disks = new List<DiskInfo>();
            // Open must come before Hardware is enumerated, and the finally block closes the
            // computer even if reading a disk throws.
            var computer = new Computer() { IsStorageEnabled = true };
            computer.Open();
            try
            {
                foreach (var hardwareItem in computer.Hardware)
                {
                    if (hardwareItem is GenericHardDisk { DriveInfos.Length: > 0 } hardDisk)
                    {
                        // SMARTStatus is copied from the library's Smart.IsValid flag. A false
                        // value becomes an error in the analyzer.
                        DiskInfo di = new DiskInfo()
                        {
                            Name = hardDisk.DriveInfos[0].Name,
                            TotalSpace = Math.Round(ConvertByteToGbyte(hardDisk.DriveInfos[0].TotalSize), 2),
                            FreeSpace = Math.Round(ConvertByteToGbyte(hardDisk.DriveInfos[0].TotalFreeSpace), 2),
                            SMARTStatus = hardDisk.Smart.IsValid,
                        };
                        disks.Add(di);
                    }
                    else if (hardwareItem is NVMeGeneric { DriveInfos.Length: > 0 } nvmeHardDisk)
                    {
                        DiskInfo di = new DiskInfo()
                        {
                            Name = nvmeHardDisk.DriveInfos[0].Name,
                            TotalSpace = Math.Round(ConvertByteToGbyte(nvmeHardDisk.DriveInfos[0].TotalSize), 2),
                            FreeSpace = Math.Round(ConvertByteToGbyte(nvmeHardDisk.DriveInfos[0].TotalFreeSpace), 2),
                            SMARTStatus = nvmeHardDisk.Smart.IsValid,
                        };
                        disks.Add(di);
                    }
                }
                return disks;
            }
            finally
            {
                computer.Close();
            }
        }
        private DiskInfo GetBuildsStorageInfo()
        {

            // Measures the whole drive that contains the builds folder, not the space used by the
            // folder itself.
            DriveInfo drive = new DriveInfo(Path.GetPathRoot(_buildsRoot));
            return new DiskInfo()
            {
                Name = _buildsRoot,
                TotalSpace = Math.Round(ConvertByteToGbyte(drive.TotalSize),2),
                FreeSpace = Math.Round(ConvertByteToGbyte(drive.TotalFreeSpace), 2),
            };

        }
        private bool GetFirewallStatus()
        {
            // Получение информации о состоянии файрвола
            Type type = Type.GetTypeFromProgID("HNetCfg.FwMgr");
            // Late-bound COM call through dynamic. If the ProgID isn't registered,
            // GetTypeFromProgID yields null and CreateInstance throws. The result is the current
            // profile's FirewallEnabled value.
            dynamic fwMgr = Activator.CreateInstance(type);
            return fwMgr.LocalPolicy.CurrentProfile.FirewallEnabled;
        }

        private int ConvertBitToMbit(long unit)
        {
            // Integer division truncates. For example, 1,000,000,000 bps gives 1000 and 54,000,000
            // gives 54.
            return Convert.ToInt32(unit / 1000000);
        }

        private double ConvertByteToGbyte(long unit)
        {
            // Decimal gigabytes: 500,107,862,016 bytes gives 500.107862016, which callers round to
            // 500.11.
            return unit / 1000000000d;
        }
    }
}
