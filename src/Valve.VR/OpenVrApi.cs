using System.Text;
using HTTPProtocol.Models.SteamVR;
using Serilog;
using Valve.VR.Extensions;
using Valve.VR.Model;

namespace Valve.VR;

/// <summary>
/// Drives SteamVR through the OpenVR API as a background application: its devices, the universe,
/// raw poses and the chaperone; and its universe data as files. Until SteamVR answers, each call
/// asks for it again.
/// </summary>
public class OpenVrApi
{
    private readonly ILogger log = Log.ForContext(typeof(OpenVrApi));

    private static CVRSystem System
    {
        get
        {
            EVRInitError error = EVRInitError.None;
            return OpenVR.System ?? OpenVR.Init(ref error, EVRApplicationType.VRApplication_Background);
        }
    }

    /// <summary>
    /// The connected devices; none while SteamVR is absent.
    /// </summary>
    public List<TrackedDevice> TrackedDevices => ReadDevices(out _);

    public ulong CurrentUniverseId
    {
        get
        {
            ETrackedPropertyError error = ETrackedPropertyError.TrackedProp_Success;
            return System?.GetUint64TrackedDeviceProperty(OpenVR.k_unTrackedDeviceIndex_Hmd,
                ETrackedDeviceProperty.Prop_CurrentUniverseId_Uint64, ref error) ?? 0;
        }
    }

    /// <summary>
    /// When the lighthouse database was last written; null without one.
    /// </summary>
    public DateTime? GetMultiverseLastUpdate()
    {
        string db = OpenVrPathHelper.GetLighthouseDbPath();
        return File.Exists(db) ? File.GetLastWriteTime(db) : null;
    }

    /// <summary>
    /// The raw pose of the tracked device with this serial number; null when there is none.
    /// </summary>
    public HmdMatrix34_t? GetDevicePose(string serialNumber)
    {
        TrackedDevice device = ReadDevices(out TrackedDevicePose_t[] poses)
            .FirstOrDefault(d => d.SerialNumber == serialNumber && d.IsTracked);
        return device == null ? null : poses[device.Index].mDeviceToAbsoluteTracking;
    }

    /// <summary>
    /// Sets the standing zero pose, the play-area size and the collision bounds, and commits them live.
    /// </summary>
    public static bool SetZeroPoseAndPlayArea(HmdMatrix34_t zeroPose, float[] area, float[][][] bounds)
    {
        CVRChaperoneSetup setup = OpenVR.ChaperoneSetup;
        setup.SetWorkingStandingZeroPoseToRawTrackingPose(ref zeroPose);
        if (area?.Length == 2)
            setup.SetWorkingPlayAreaSize(area[0], area[1]);
        if (bounds != null)
            setup.SetWorkingCollisionBoundsInfo(bounds.Select(q => new HmdQuad_t
            {
                vCorners0 = Vector(q[0]), vCorners1 = Vector(q[1]), vCorners2 = Vector(q[2]), vCorners3 = Vector(q[3])
            }).ToArray());
        return setup.CommitWorkingCopy(EChaperoneConfigFile.Live);
    }

    /// <summary>
    /// The zero pose from the first two tracked controllers: halfway between them, Y up and X from
    /// the first towards the second. Null with fewer than two.
    /// </summary>
    public HmdMatrix34_t? SetZeroPoseAndPlayAreaWithControllers(float[] area, float[][][] bounds)
    {
        List<TrackedDevice> controllers = ReadDevices(out TrackedDevicePose_t[] poses)
            .Where(d => d.Type == ETrackedDeviceClass.Controller && d.IsTracked).Take(2).ToList();
        if (controllers.Count < 2)
            return null;
        HmdMatrix34_t a = poses[controllers[0].Index].mDeviceToAbsoluteTracking;
        HmdMatrix34_t b = poses[controllers[1].Index].mDeviceToAbsoluteTracking;
        float dx = b.m3 - a.m3, dz = b.m11 - a.m11;
        float length = MathF.Sqrt(dx * dx + dz * dz);
        dx /= length;
        dz /= length;
        var zeroPose = new HmdMatrix34_t
        {
            m0 = dx, m2 = -dz, m3 = (a.m3 + b.m3) / 2,
            m5 = 1, m7 = (a.m7 + b.m7) / 2,
            m8 = dz, m10 = dx, m11 = (a.m11 + b.m11) / 2
        };
        SetZeroPoseAndPlayArea(zeroPose, area, bounds);
        return zeroPose;
    }

    /// <summary>
    /// Writes the universe data into SteamVR's files, while SteamVR is stopped.
    /// </summary>
    public bool SetMultiverseData(MultiverseData data)
    {
        try
        {
            string db = OpenVrPathHelper.GetLighthouseDbPath();
            Directory.CreateDirectory(Path.GetDirectoryName(db));
            File.WriteAllText(db, data.LighthouseDb);
            if (data.ChaperoneInfo != null)
                File.WriteAllText(OpenVrPathHelper.GetChaperoneInfoPath(), data.ChaperoneInfo);
            return true;
        }
        catch (Exception e)
        {
            log.Error(e, "Error writing multiverse data");
            return false;
        }
    }

    /// <summary>
    /// Removes the universe data, so SteamVR starts without a calibrated universe.
    /// </summary>
    public bool ResetMultiverse()
    {
        try
        {
            File.Delete(OpenVrPathHelper.GetLighthouseDbPath());
            File.Delete(OpenVrPathHelper.GetChaperoneInfoPath());
            return true;
        }
        catch (Exception e)
        {
            log.Error(e, "Error resetting multiverse data");
            return false;
        }
    }

    /// <summary>
    /// The connected devices, and the raw poses that their IsTracked was read from: one read, so a
    /// device's pose is the one it was found tracked in. None while SteamVR is absent.
    /// </summary>
    private static List<TrackedDevice> ReadDevices(out TrackedDevicePose_t[] poses)
    {
        CVRSystem system = System;
        var devices = new List<TrackedDevice>();
        poses = new TrackedDevicePose_t[OpenVR.k_unMaxTrackedDeviceCount];
        if (system == null)
            return devices;
        system.GetDeviceToAbsoluteTrackingPose(ETrackingUniverseOrigin.TrackingUniverseRawAndUncalibrated, 0, poses);
        for (uint i = 0; i < OpenVR.k_unMaxTrackedDeviceCount; i++)
        {
            if (!system.IsTrackedDeviceConnected(i))
                continue;
            ETrackedPropertyError error = ETrackedPropertyError.TrackedProp_Success;
            devices.Add(new TrackedDevice
            {
                Index = i,
                Type = system.GetTrackedDeviceClass(i),
                SerialNumber = GetString(system, i, ETrackedDeviceProperty.Prop_SerialNumber_String),
                DongleSerialNumber = GetString(system, i, ETrackedDeviceProperty.Prop_ConnectedWirelessDongle_String),
                BatteryValue = system.GetFloatTrackedDeviceProperty(i, ETrackedDeviceProperty.Prop_DeviceBatteryPercentage_Float, ref error),
                IsCharging = system.GetBoolTrackedDeviceProperty(i, ETrackedDeviceProperty.Prop_DeviceIsCharging_Bool, ref error),
                IsTracked = poses[i].bPoseIsValid
            });
        }
        return devices;
    }

    private static string GetString(CVRSystem system, uint index, ETrackedDeviceProperty prop)
    {
        ETrackedPropertyError error = ETrackedPropertyError.TrackedProp_Success;
        var value = new StringBuilder(1024);
        system.GetStringTrackedDeviceProperty(index, prop, value, (uint)value.Capacity, ref error);
        return value.ToString();
    }

    private static HmdVector3_t Vector(float[] v) => new HmdVector3_t { v0 = v[0], v1 = v[1], v2 = v[2] };
}
