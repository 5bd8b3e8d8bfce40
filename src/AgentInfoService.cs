using HTTPProtocol.Models;
using HTTPProtocol.Models.SteamVR;

namespace Agent.Modules;

/// <summary>
/// What the agent knows now of its audio devices and of SteamVR.
/// </summary>
public class AgentInfoService
{
    public MediaInfo CurrentMediaInfo { get; set; }

    /// <summary>
    /// Set while AudioService changes a device, so a second change is refused.
    /// </summary>
    public bool UpdatingAudio { get; set; }

    public OpenVrInfo CurrentOpenVrInfo { get; set; }
}
