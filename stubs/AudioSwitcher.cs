// Stand-in for AudioSwitcher.AudioApi.CoreAudio (the Windows audio endpoints): only the members
// AudioService calls. The devices are read from AudioSwitcher/devices.json in the local application
// data folder; volume, mute and default changes are written back to that file.
using System.Text.Json;
using System.Text.Json.Serialization;
using AudioSwitcher.AudioApi.CoreAudio;

namespace AudioSwitcher.AudioApi
{
    public enum DeviceType { Playback, Capture, All }

    [Flags]
    public enum DeviceState { Active = 1, Disabled = 2, NotPresent = 4, Unplugged = 8, All = 15 }
}

namespace AudioSwitcher.AudioApi.CoreAudio
{
    public class CoreAudioDevice
    {
        internal CoreAudioController Controller;
        private double _volume;

        public Guid Id { get; set; }
        public string FullName { get; set; }
        public DeviceType Type { get; set; }
        public DeviceState State { get; set; } = DeviceState.Active;
        public bool IsMuted { get; set; }
        public bool IsDefaultDevice { get; set; }

        public double Volume
        {
            get => _volume;
            set
            {
                _volume = value;
                Controller?.Save();
            }
        }

        /// <summary>
        /// The mute flag is stored and returned at once, whereas the real device first mutes the
        /// Windows endpoint.
        /// </summary>
        public Task<bool> MuteAsync(bool mute)
        {
            IsMuted = mute;
            Controller.Save();
            return Task.FromResult(IsMuted);
        }

        public bool SetAsDefault()
        {
            foreach (CoreAudioDevice device in Controller.Devices.Where(d => d.Type == Type))
                device.IsDefaultDevice = device == this;
            Controller.Save();
            return true;
        }
    }

    public class CoreAudioController
    {
        private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
        {
            Converters = { new JsonStringEnumConverter() },
            WriteIndented = true
        };

        internal readonly List<CoreAudioDevice> Devices = new();

        private static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AudioSwitcher", "devices.json");

        public CoreAudioController()
        {
            // Without devices.json the list stays empty, so both default properties give null and
            // GetDevices gives nothing, whereas the real controller lists the machine's endpoints.
            if (File.Exists(FilePath))
                Devices = JsonSerializer.Deserialize<List<CoreAudioDevice>>(File.ReadAllText(FilePath), Options);
            Devices.ForEach(d => d.Controller = this);
        }

        public CoreAudioDevice DefaultPlaybackDevice => DefaultDevice(DeviceType.Playback);

        public CoreAudioDevice DefaultCaptureDevice => DefaultDevice(DeviceType.Capture);

        public IEnumerable<CoreAudioDevice> GetDevices(DeviceType deviceType, DeviceState state) =>
            Devices.Where(d => (deviceType == DeviceType.All || d.Type == deviceType) && state.HasFlag(d.State));

        public CoreAudioDevice GetDevice(Guid id) => Devices.FirstOrDefault(d => d.Id == id);

        private CoreAudioDevice DefaultDevice(DeviceType type) =>
            Devices.FirstOrDefault(d => d.Type == type && d.IsDefaultDevice);

        internal void Save() => File.WriteAllText(FilePath, JsonSerializer.Serialize(Devices, Options));
    }
}
