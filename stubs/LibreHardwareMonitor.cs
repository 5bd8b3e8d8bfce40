// Stand-in for LibreHardwareMonitorLib: only the storage members HealthCheckDataCollector calls.
// Every ready fixed drive of the machine is one disk; its S.M.A.R.T data counts as valid while the
// drive answers.
namespace LibreHardwareMonitor.Hardware
{
    public interface IHardware
    {
    }

    public class Computer
    {
        public bool IsStorageEnabled { get; set; }

        public IList<IHardware> Hardware { get; } = new List<IHardware>();

        public void Open()
        {
            if (!IsStorageEnabled)
                return;
            foreach (DriveInfo drive in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady))
                Hardware.Add(new Storage.GenericHardDisk(drive));
        }

        public void Close() => Hardware.Clear();
    }
}

namespace LibreHardwareMonitor.Hardware.Storage
{
    public class Smart(DriveInfo drive)
    {
        public bool IsValid => drive.IsReady;
    }

    public class GenericHardDisk(DriveInfo drive) : IHardware
    {
        public DriveInfo[] DriveInfos { get; } = [drive];

        public Smart Smart { get; } = new Smart(drive);
    }

    public class NVMeGeneric(DriveInfo drive) : GenericHardDisk(drive)
    {
    }
}
