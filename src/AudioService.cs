/*
 * Keeps a snapshot of the machine's active playback and capture devices in the shared agent info.
 * It applies requested volume, mute and default-device changes to those devices, and plays a
 * transition track with fades. A CoreAudioController is created on a background task after
 * construction, and device queries return null until it exists. SetDevices rebuilds the MediaInfo
 * snapshot at start-up and after every update attempt. Play and Stop share the _isPlaying flag:
 * Stop only clears it, and the playback loop notices the change and fades out.
 */
using AudioSwitcher.AudioApi;
using AudioSwitcher.AudioApi.CoreAudio;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using HTTPProtocol.Models;
using HTTPProtocol.Models.Settings;
using AudioDeviceInfo = HTTPProtocol.Models.AudioDeviceInfo;
using Serilog;
using Agent.Modules.Settings;

namespace Agent.Modules
{
    public class AudioService
    {
        /// <summary>
        /// Null until Init runs on the background task. GetDevices and GetCurrentDevice return null
        /// while it is unset, but UpdateAudioProperties dereferences it directly.
        /// </summary>
        private CoreAudioController _controller;
        private readonly ILogger log = Serilog.Log.ForContext(typeof(AudioService));
        private readonly SettingsService _settingsService;
        private readonly AgentInfoService _agentInfoService;
        private object _playLock = new();
        /// <summary>
        /// True from the moment a Play task takes the lock until its finally block. Stop clears it
        /// early to request the fade-out.
        /// </summary>
        private bool _isPlaying = false;
        /// <summary>
        /// Serialises UpdateAudioProperties calls. The shared UpdatingAudio flag is checked before
        /// the lock is taken, so a caller that arrives while the flag is set returns false instead
        /// of waiting.
        /// </summary>
        private object _updateLock = new();

        public AudioService(SettingsService settingsService, AgentInfoService agentInfoService)
        {
            _settingsService = settingsService;
            _agentInfoService = agentInfoService;
            // Controller creation runs off the constructor's thread, so the service exists before
            // any devices are known. SetDevices then publishes the first snapshot.
            Task.Run(() => Init());
        }

        public async void Init()
        {
            _controller = new CoreAudioController();
            SetDevices();
        }

        /// <summary>
        /// DefaultPlaybackDevice and DefaultCaptureDevice come from saved settings, while the
        /// Current fields are the system defaults read from the controller, so the two pairs can
        /// differ. The .Result calls finish at once because these async methods contain no awaits.
        /// </summary>
        private void SetDevices()
        {
            _agentInfoService.CurrentMediaInfo = new MediaInfo
            {
                CurrentPlaybackDevice = GetCurrentDevice(DeviceType.Playback).Result,
                DefaultPlaybackDevice = GetDefaultAudioDevice().Result,
                PlaybackDevices = GetDevices(DeviceType.Playback).Result,


                CurrentCaptureDevice = GetCurrentDevice(DeviceType.Capture).Result,
                DefaultCaptureDevice = GetDefaultCaptureDevice().Result,
                CaptureDevices = GetDevices(DeviceType.Capture).Result

            };
        }

        /// <summary>
        /// Only clears the flag. The running Play loop checks it every 500 ms, then keeps playing
        /// 10 s more, fades out over 5 s and stops, so sound ends up to about 15.5 s later.
        /// </summary>
        public void Stop()
        {
            if (!_isPlaying)
                return;
            _isPlaying = false;
        }

        /// <summary>
        /// The unlocked check returns early in the common case. The second check inside the lock
        /// stops two tasks that both passed it from playing at once. The returned task ends when
        /// the track finishes or the stop fade completes.
        /// </summary>
        public Task Play()
        {
            if(_isPlaying)
                return Task.CompletedTask;

            return Task.Run(() =>
            {
                lock (_playLock)
                {
                    if (_isPlaying)
                        return;
                    try
                    {
                        _isPlaying = true;

                        // The track is read from Resources/Audio under the application's base
                        // directory. If the file can't be opened, the exception lands in the catch
                        // below and is only logged.
                        var waveFile = Path.Combine(AppContext.BaseDirectory, "Resources", "Audio",
                            "Talmetia_TransitionMusic.wav");

                        using var reader = new AudioFileReader(waveFile);
                        using var waveOutEvent = new WaveOutEvent();

                        // Starting silent with a 3000 ms fade-in keeps the track from beginning at
                        // full volume.
                        var fadeInOut = new FadeInOutSampleProvider(reader,
                            true);
                        fadeInOut.BeginFadeIn(3000);
                        waveOutEvent.Init(fadeInOut);
                        waveOutEvent.Play();
                        // Polls the stop flag every 500 ms while NAudio reports Playing. If the
                        // track ends on its own, the loop exits without any fade.
                        while (waveOutEvent.PlaybackState == PlaybackState.Playing)
                        {
                            if (!_isPlaying)
                            {
                                Task.Delay(10000).Wait();
                                fadeInOut.BeginFadeOut(5000);
                                Task.Delay(5000).Wait();
                                waveOutEvent.Stop();
                                break;
                            }
                            Task.Delay(500).Wait();
                        }


                    }
                    catch (Exception e)
                    {
                        log.Error(e.Message);
                    }
                    finally
                    {
                        // Clearing the flag here lets a later Play start again, even after an
                        // exception.
                        _isPlaying = false;
                    }
                }
            });
        }
        
        /// <summary>
        /// Returns null rather than an empty list when the controller isn't ready. Volume is cast
        /// to ushort, which drops any fraction: for example, 42.7 becomes 42.
        /// </summary>
        public async Task<List<AudioDeviceInfo>> GetDevices(DeviceType type) =>
            _controller?.GetDevices(type, DeviceState.Active)
                ?.Select(device => new AudioDeviceInfo
                {
                    IsMuted = device.IsMuted,
                    IsDefaultDevice = device.IsDefaultDevice,
                    Volume = (ushort)device.Volume,
                    FullName = device.FullName,
                    Id = device.Id
                }).ToList();

        /// <summary>
        /// Reads the system default device for the given type, using playback unless Capture is
        /// asked for. Any controller error is logged and turned into null.
        /// </summary>
        public async Task<AudioDeviceInfo> GetCurrentDevice(DeviceType type)
        {
            try
            {

                if (_controller == null)
                    return null;

                var device = _controller.DefaultPlaybackDevice;
                if (type == DeviceType.Capture)
                    device = _controller.DefaultCaptureDevice;


                if (device == null)
                    return null;

                return new AudioDeviceInfo
                {
                    IsMuted = device.IsMuted,
                    IsDefaultDevice = device.IsDefaultDevice,
                    Volume = (ushort)device.Volume,
                    FullName = device.FullName,
                    Id = device.Id
                };
            }
            catch (System.Exception e)
            {
                Log.Error(e, "Error getting default audio device");

                return null;
            }
        }

        /// <summary>
        /// Returns the device saved in settings, which SetDevice writes, not the device the system
        /// currently uses.
        /// </summary>
        public async Task<AudioDeviceInfo> GetDefaultAudioDevice()
        {

            return _settingsService.Settings.Item().AudioDevice;
        }

        public async Task<AudioDeviceInfo> GetDefaultCaptureDevice()
        {

            return _settingsService.Settings.Item().CaptureDevice;
        }

        /// <summary>
        /// Returns false when another update is running, when adi is null, or when its Id matches
        /// no device. Volume is written only when the truncated current value differs, and its
        /// outcome isn't part of the result. The result is true only if the mute change and any
        /// default-device change both succeeded. The finally block clears the busy flag and
        /// rebuilds the snapshot on every path, including the early returns.
        /// </summary>
        public bool UpdateAudioProperties(AudioDeviceInfo adi, bool isPlayback)
        {
            if(_agentInfoService.UpdatingAudio)
                return false;
            lock(_updateLock)
            {
               
                try
                {
                _agentInfoService.UpdatingAudio = true;
                if (adi == null)
                    return false;

                bool muted = true;
                bool device = true;
                var coreAudioDevice = _controller.GetDevice(adi.Id);

                if (coreAudioDevice == null)
                    return false;

                if ((ushort)coreAudioDevice.Volume != adi.Volume)
                {
                    coreAudioDevice.Volume = adi.Volume;
                }

                if (coreAudioDevice.IsMuted != adi.IsMuted)
                {
                    // MuteAsync reports the resulting mute state, so comparing it with the request
                    // detects a change that didn't take.
                    muted = coreAudioDevice.MuteAsync(adi.IsMuted).Result == adi.IsMuted;
                }

                // A default switch is attempted only when the request marks the device as default
                // and it isn't already. Setting IsDefaultDevice to false never changes the system
                // default.
                if (adi.IsDefaultDevice && !coreAudioDevice.IsDefaultDevice && isPlayback)
                {
                    device = SetDevice(coreAudioDevice, adi, isPlayback);
                }
                else if (adi.IsDefaultDevice && !coreAudioDevice.IsDefaultDevice && !isPlayback)
                {
                    device = SetDevice(coreAudioDevice, adi, isPlayback);
                }

                return muted & device;
                }
                finally
                {
                    _agentInfoService.UpdatingAudio = false;
                    SetDevices();
                }
            }
        }
        
        /// <summary>
        /// Updates the cached snapshot first, so exactly one listed device, the one matching
        /// adi.Id, is marked default. It then asks the system to make the device default, waits the
        /// configured AudioDeviceChangeDelay, and saves adi as the preferred playback or capture
        /// device. The settings are saved even when SetAsDefault returns false, and that value is
        /// what the method returns.
        /// </summary>
        private bool SetDevice(CoreAudioDevice device, AudioDeviceInfo adi, bool isPlayback)
        {
            
            if(isPlayback)
            {
                _agentInfoService.CurrentMediaInfo.CurrentPlaybackDevice = adi;
                _agentInfoService.CurrentMediaInfo.PlaybackDevices.ForEach(d => d.IsDefaultDevice = d.Id == adi.Id);
            }
            else
            {
                _agentInfoService.CurrentMediaInfo.CurrentCaptureDevice = adi;
                _agentInfoService.CurrentMediaInfo.CaptureDevices.ForEach(d => d.IsDefaultDevice = d.Id == adi.Id);
            }
            
            // Пришлось добавить задержку, не ставит default девайс
            var agentSettings = _settingsService.Settings.Item();
            var setAsDefault = device.SetAsDefault();
            Task.Delay(agentSettings.AudioDeviceChangeDelay).Wait();
            if (isPlayback) agentSettings.AudioDevice = adi; else agentSettings.CaptureDevice = adi;
            _settingsService.UpdateSettings(agentSettings);

            return setAsDefault;

        }
    }
}
