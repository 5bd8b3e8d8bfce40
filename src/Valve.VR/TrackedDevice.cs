namespace Valve.VR.Model;

/// <summary>
/// A device that SteamVR knows, as read through the OpenVR API.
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
