/*
 * Answers questions about installed software and SteamVR. It gives process descriptors for
 * SteamVR, Virtual Desktop and the bHaptics player, and it also returns game manifests, the
 * tracking ini path and MD5, and the machine's IP, all computed by SoftwareInfoService.
 */
using Agent.Models;
using Agent.Modules;
using Agent.Modules.SoftwareInfo;
using HTTPProtocol;
using HTTPProtocol.Models.SteamVR;
using Microsoft.AspNetCore.Mvc;

namespace Agent.Controllers;

[ApiController]
[Route("[controller]/[action]")]
public class SoftwareInfoController(SoftwareInfoService softwareInfoService, AgentInfoService agentInfoService)
    : ControllerBase
{
    [HttpGet]
    public OpenVrInfo OpenVrInfo() => agentInfoService.CurrentOpenVrInfo = softwareInfoService.GetCurrentOpenVrInfo();

    [HttpGet]
    public ProcessDescriptor SteamVr() => softwareInfoService.GetProcessDescriptor();

    [HttpGet]
    public ProcessDescriptor VirtualDesktop() => softwareInfoService.GetVirtualDesktopProcessDescriptor();

    [HttpGet]
    public ProcessDescriptor BhapticsPlayer() => softwareInfoService.GetBhapticsPlayerProcessDescriptor();

    [HttpGet]
    public string Manifest(string path, string version) => softwareInfoService.GetGameManifest(path, version);

    [HttpGet]
    public List<string> Manifests() => softwareInfoService.GetGameManifestList();

    [HttpGet]
    public string Ip() => softwareInfoService.GetIpAddress();

    [HttpGet]
    public string TrackingIniPath(string gamePath, string build) => softwareInfoService.PathToTrackingIni(gamePath, build);

    [HttpGet]
    public string TrackingIniMd5(string gamePath, string build) => softwareInfoService.GetTrackingIniMD5(gamePath, build);

    [HttpPost]
    public void BackupManifest(string path) => softwareInfoService.BackupManifest(path);

    /// <summary>
    /// ManifestInfo names the app's folder under BuildsPath and carries the manifest text that is
    /// written there as Manifest.json.
    /// </summary>
    [HttpPost]
    public bool UploadManifest(ManifestInfo manifestInfo) => softwareInfoService.UploadManifest(manifestInfo);
}
