/*
 * A thin HTTP front for AudioService at Audio/{action}. The GET actions read devices by DeviceType
 * or return the default playback and capture devices, and the POST actions change a device or
 * start and stop the transition music.
 */
using Agent.Modules;
using AudioSwitcher.AudioApi;
using HTTPProtocol.Models;
using Microsoft.AspNetCore.Mvc;

namespace Agent.Controllers;

[ApiController]
[Route("[controller]/[action]")]
public class AudioController(AudioService audioService) : ControllerBase
{
    [HttpGet]
    public Task<List<AudioDeviceInfo>> Devices(DeviceType type) => audioService.GetDevices(type);

    [HttpGet]
    public Task<AudioDeviceInfo> Current(DeviceType type) => audioService.GetCurrentDevice(type);

    [HttpGet]
    public Task<AudioDeviceInfo> DefaultPlayback() => audioService.GetDefaultAudioDevice();

    [HttpGet]
    public Task<AudioDeviceInfo> DefaultCapture() => audioService.GetDefaultCaptureDevice();

    /// <summary>
    /// isPlayback says which kind of device this is, and the bool comes straight from AudioService.
    /// While UpdatingAudio is set, a second change is refused.
    /// </summary>
    [HttpPost]
    public bool Update(AudioDeviceInfo device, bool isPlayback) => audioService.UpdateAudioProperties(device, isPlayback);

    /// <summary>
    /// Starts the transition music and returns while it plays.
    /// </summary>
    [HttpPost]
    public void Play() => audioService.Play();

    [HttpPost]
    public void Stop() => audioService.Stop();
}
