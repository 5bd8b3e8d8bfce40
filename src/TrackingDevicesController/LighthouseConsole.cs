namespace TrackingDevicesController;

/// <summary>
/// SteamVR's lighthouse_console tool.
/// </summary>
public class LighthouseConsole
{
    /// <summary>
    /// Powers the tracker off; true when the tool ends without an error.
    /// </summary>
    public async Task<bool> ShutdownTracker(string serialNumber, string toolPath)
    {
        (int exitCode, _) = await HostProgram.RunAsync(toolPath, "/serial", serialNumber, "poweroff");
        return exitCode == 0;
    }
}
