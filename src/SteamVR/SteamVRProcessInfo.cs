/*
 * Holds the watcher for the SteamVR monitor process, which stays null until Init is called.
 */
using HTTPProtocol.Helpers;
using Valve.VR.Extensions;

namespace Agent.Modules.SteamVR;

public class SteamVRProcessInfo
{
    private AppProcessWatcher watcher;

    public SteamVRProcessInfo()
    {
            
    }
        
    public void Init()
    {
        watcher = new AppProcessWatcher(OpenVrPathHelper.GetVrMonitorPath);
    }

    public AppProcessWatcher Watcher => watcher;
}
