using Agent.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Valve.VR;

namespace HTTPProtocol
{
    /// <summary>
    /// A SteamVR device as the agent reports it.
    /// </summary>
    public class TrackedDevice
    {
        public uint Index { get; set; }
        public ETrackedDeviceClass Type { get; set; }
        public string SerialNumber { get; set; }
        public string DongleSerialNumber { get; set; }
        public float BatteryValue { get; set; }
        public bool IsCharging { get; set; }
        public bool IsTracked { get; set; }
    }

    public class ManifestInfo
    {
        /// <summary>The app's folder under BuildsPath, where Manifest.json is written.</summary>
        public string AppPath { get; set; }
        public string ArtifactManifest { get; set; }
    }
}

namespace HTTPProtocol.Models
{
    public class AudioDeviceInfo
    {
        public Guid Id { get; set; }
        public string FullName { get; set; }
        public ushort Volume { get; set; }
        public bool IsMuted { get; set; }
        public bool IsDefaultDevice { get; set; }
    }

    public class MediaInfo
    {
        public AudioDeviceInfo CurrentPlaybackDevice { get; set; }
        public AudioDeviceInfo DefaultPlaybackDevice { get; set; }
        public List<AudioDeviceInfo> PlaybackDevices { get; set; }
        public AudioDeviceInfo CurrentCaptureDevice { get; set; }
        public AudioDeviceInfo DefaultCaptureDevice { get; set; }
        public List<AudioDeviceInfo> CaptureDevices { get; set; }
    }
}

namespace HTTPProtocol.Models.Config
{
    public class LocalSurfaceSettings
    {
        public string MPVPath { get; set; } = "mpv";
        public string MPVstandartArguments { get; set; } = "";
        /// <summary>The folder of videos, where playlist.txt is written.</summary>
        public string MPVPlaylistPath { get; set; } = "";
    }

    /// <summary>
    /// The location's global settings: the agent keeps whatever JSON the server sends and saves it as
    /// it came.
    /// </summary>
    public class TalmetiaGlobalSettings
    {
        [JsonExtensionData]
        public IDictionary<string, JToken> Values { get; set; } = new Dictionary<string, JToken>();
    }
}

namespace HTTPProtocol.Models.Settings
{
    using HTTPProtocol.Models.Config;

    /// <summary>
    /// The agent's settings.json. Delays are in milliseconds, but DelayBeforeClosePlayer in seconds.
    /// </summary>
    public class AgentSettings
    {
        public string BuildsPath { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Builds");
        /// <summary>Empty: the devcon folder beside the agent.</summary>
        public string DevconFolderPath { get; set; } = "";
        public string TalmetiaGlobalSettingsPath { get; set; } = "";
        public string ObsPath { get; set; } = "";
        public string ObsFilename { get; set; } = "obs64.exe";
        public string ObsArgs { get; set; } = "";
        public string ObsProcName { get; set; } = "obs64";
        public string WithNameSceneName { get; set; } = "WithName";
        public string WithoutNameSceneName { get; set; } = "WithoutName";
        public bool ShowNameOnStream { get; set; }
        public AudioDeviceInfo AudioDevice { get; set; }
        public AudioDeviceInfo CaptureDevice { get; set; }
        public int AudioDeviceChangeDelay { get; set; } = 1000;
        public int MultiverseUpdateLatency { get; set; } = 3000;
        public int RestartTrackerDelay { get; set; } = 3000;
        public int DelayBeforeClosePlayer { get; set; } = 5;
        public LocalSurfaceSettings LocalSurfaceSettings { get; set; } = new LocalSurfaceSettings();
        public string WebSockifyPath { get; set; } = "websockify";
        public int VNCWebSocketPortPermanent { get; set; } = 6081;
        public int VNCWebSocketPortTemporary { get; set; } = 6080;
        public int VNCPort { get; set; } = 5900;
    }
}

namespace HTTPProtocol.Models.SteamVR
{
    public class OpenVrInfo
    {
        public List<TrackedDevice> TrackedDevices { get; set; }
        public ulong CurrentUniverseId { get; set; }
        public DateTime? MultiverseLastUpdate { get; set; }
        public ProcessDescriptor SteamVrProcess { get; set; }
    }

    /// <summary>
    /// The play area as SteamVR's chaperone keeps it: Area is [sizeX, sizeZ] in metres, Bounds the
    /// collision bounds, quads of four [x, y, z] corners.
    /// </summary>
    public class ZeroPoseData
    {
        public float[] Area { get; set; }
        public float[][][] Bounds { get; set; }
    }

    /// <summary>
    /// SteamVR's universe data as its files hold it: the lighthouse database and the chaperone info.
    /// </summary>
    public class MultiverseData
    {
        public string LighthouseDb { get; set; }
        public string ChaperoneInfo { get; set; }
    }

    /// <summary>
    /// A 3x4 pose matrix, row by row.
    /// </summary>
    public class HmdMatrix34
    {
        public float[] M { get; set; }

        public static HmdMatrix34 FromHmdMatrix34_t(HmdMatrix34_t m) => new HmdMatrix34
        {
            M = [m.m0, m.m1, m.m2, m.m3, m.m4, m.m5, m.m6, m.m7, m.m8, m.m9, m.m10, m.m11]
        };
    }
}

namespace HTTPProtocol.Models.HealthCheck
{
    public class SystemComponents
    {
        public string GPUModel { get; set; }
        public string CPUModel { get; set; }
        public string MotherboardModel { get; set; }
        /// <summary>Whole GiB.</summary>
        public double RAMqty { get; set; }
        public List<NetCardInfo> NetCards { get; set; }
        public List<DiskInfo> Disks { get; set; }
        public DiskInfo BuildsFolderSpace { get; set; }
        public bool FirewallStatus { get; set; }
        public List<string> Warnings { get; set; } = new List<string>();
        public List<string> Errors { get; set; } = new List<string>();
    }

    /// <summary>
    /// Sizes in decimal GB.
    /// </summary>
    public class DiskInfo
    {
        public string Name { get; set; }
        public double TotalSpace { get; set; }
        public double FreeSpace { get; set; }
        public bool SMARTStatus { get; set; }
    }

    public class NetCardInfo
    {
        public string Name { get; set; }
        /// <summary>Mbit/s.</summary>
        public int MaxSpeed { get; set; }
    }
}
