// Stand-in for the SteamVR runtime behind the OpenVR API (the Valve.VR binding): only the members
// OpenVrApi calls. Devices, their poses and the universe are read from openvr/openvr_stub.json in the
// local application data folder at each call; a committed chaperone is written back to that file
// under "chaperone". Without the file the runtime is absent.
using System.Text;
using System.Text.Json.Nodes;

namespace Valve.VR;

public enum EVRInitError { None, Init_InstallationNotFound }

public enum EVRApplicationType { VRApplication_Background }

public enum ETrackedDeviceClass { Invalid, HMD, Controller, GenericTracker, TrackingReference }

public enum ETrackedDeviceProperty
{
    Prop_SerialNumber_String,
    Prop_ConnectedWirelessDongle_String,
    Prop_DeviceIsCharging_Bool,
    Prop_DeviceBatteryPercentage_Float,
    Prop_CurrentUniverseId_Uint64
}

public enum ETrackedPropertyError { TrackedProp_Success, TrackedProp_UnknownProperty }

public enum ETrackingUniverseOrigin { TrackingUniverseRawAndUncalibrated }

public enum EChaperoneConfigFile { Live }

public struct HmdMatrix34_t
{
    public float m0, m1, m2, m3, m4, m5, m6, m7, m8, m9, m10, m11;
}

public struct HmdVector3_t
{
    public float v0, v1, v2;
}

public struct HmdQuad_t
{
    public HmdVector3_t vCorners0, vCorners1, vCorners2, vCorners3;
}

public struct TrackedDevicePose_t
{
    public HmdMatrix34_t mDeviceToAbsoluteTracking;
    public bool bPoseIsValid;
    public bool bDeviceIsConnected;
}

public static class OpenVR
{
    public const uint k_unMaxTrackedDeviceCount = 64;
    public const uint k_unTrackedDeviceIndex_Hmd = 0;

    public static CVRSystem System { get; private set; }

    public static CVRChaperoneSetup ChaperoneSetup { get; private set; }

    internal static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "openvr", "openvr_stub.json");

    internal static JsonNode Load() => File.Exists(FilePath) ? JsonNode.Parse(File.ReadAllText(FilePath)) : null;

    /// <summary>
    /// The application type is ignored, and only the presence of openvr_stub.json decides success,
    /// whereas the real Init connects to a running SteamVR.
    /// </summary>
    public static CVRSystem Init(ref EVRInitError peError, EVRApplicationType eApplicationType)
    {
        if (Load() == null)
        {
            peError = EVRInitError.Init_InstallationNotFound;
            return null;
        }
        peError = EVRInitError.None;
        ChaperoneSetup = new CVRChaperoneSetup();
        return System = new CVRSystem();
    }
}

public class CVRSystem
{
    private static JsonNode Device(uint index) =>
        OpenVR.Load()?["devices"] is JsonArray devices && index < devices.Count ? devices[(int)index] : null;

    private static JsonNode Property(uint index, ETrackedDeviceProperty prop, ref ETrackedPropertyError error)
    {
        JsonNode value = prop switch
        {
            ETrackedDeviceProperty.Prop_CurrentUniverseId_Uint64 => OpenVR.Load()?["universeId"],
            ETrackedDeviceProperty.Prop_SerialNumber_String => Device(index)?["serial"],
            ETrackedDeviceProperty.Prop_ConnectedWirelessDongle_String => Device(index)?["dongle"],
            ETrackedDeviceProperty.Prop_DeviceIsCharging_Bool => Device(index)?["charging"],
            _ => Device(index)?["battery"]
        };
        error = value == null ? ETrackedPropertyError.TrackedProp_UnknownProperty : ETrackedPropertyError.TrackedProp_Success;
        return value;
    }

    public bool IsTrackedDeviceConnected(uint unDeviceIndex) => Device(unDeviceIndex) != null;

    public ETrackedDeviceClass GetTrackedDeviceClass(uint unDeviceIndex) =>
        Enum.TryParse((string)Device(unDeviceIndex)?["class"], out ETrackedDeviceClass type) ? type : ETrackedDeviceClass.Invalid;

    /// <summary>
    /// unBufferSize is ignored here: the whole value is always written and
    /// TrackedProp_BufferTooSmall is never reported, whereas the real call stops at the buffer
    /// size. The returned length plus one matches the real size, which counts the terminator.
    /// </summary>
    public uint GetStringTrackedDeviceProperty(uint unDeviceIndex, ETrackedDeviceProperty prop, StringBuilder pchValue,
        uint unBufferSize, ref ETrackedPropertyError pError)
    {
        string value = (string)Property(unDeviceIndex, prop, ref pError) ?? "";
        pchValue.Clear().Append(value);
        return (uint)value.Length + 1;
    }

    public float GetFloatTrackedDeviceProperty(uint unDeviceIndex, ETrackedDeviceProperty prop, ref ETrackedPropertyError pError) =>
        (float?)Property(unDeviceIndex, prop, ref pError) ?? 0;

    public bool GetBoolTrackedDeviceProperty(uint unDeviceIndex, ETrackedDeviceProperty prop, ref ETrackedPropertyError pError) =>
        (bool?)Property(unDeviceIndex, prop, ref pError) ?? false;

    public ulong GetUint64TrackedDeviceProperty(uint unDeviceIndex, ETrackedDeviceProperty prop, ref ETrackedPropertyError pError) =>
        (ulong?)Property(unDeviceIndex, prop, ref pError) ?? 0;

    /// <summary>
    /// The origin and the prediction time are ignored, so each pose is the stored matrix as it is,
    /// whereas the real runtime predicts poses ahead for that time.
    /// </summary>
    public void GetDeviceToAbsoluteTrackingPose(ETrackingUniverseOrigin eOrigin, float fPredictedSecondsToPhotonsFromNow,
        TrackedDevicePose_t[] pTrackedDevicePoseArray)
    {
        JsonArray devices = OpenVR.Load()?["devices"] as JsonArray;
        for (int i = 0; i < pTrackedDevicePoseArray.Length; i++)
        {
            JsonNode device = i < devices?.Count ? devices[i] : null;
            float[] m = device?["pose"]?.AsArray().Select(v => (float)v).ToArray();
            pTrackedDevicePoseArray[i] = new TrackedDevicePose_t
            {
                bDeviceIsConnected = device != null,
                bPoseIsValid = m?.Length == 12 && (bool?)device["tracked"] != false,
                mDeviceToAbsoluteTracking = m?.Length == 12
                    ? new HmdMatrix34_t { m0 = m[0], m1 = m[1], m2 = m[2], m3 = m[3], m4 = m[4], m5 = m[5],
                        m6 = m[6], m7 = m[7], m8 = m[8], m9 = m[9], m10 = m[10], m11 = m[11] }
                    : default
            };
        }
    }
}

public class CVRChaperoneSetup
{
    private readonly JsonObject _working = new();

    private static JsonArray Vector(HmdVector3_t v) => new(v.v0, v.v1, v.v2);

    public void SetWorkingStandingZeroPoseToRawTrackingPose(ref HmdMatrix34_t pMatStandingZeroPoseToRawTrackingPose)
    {
        HmdMatrix34_t m = pMatStandingZeroPoseToRawTrackingPose;
        _working["standingZeroPose"] = new JsonArray(m.m0, m.m1, m.m2, m.m3, m.m4, m.m5, m.m6, m.m7, m.m8, m.m9, m.m10, m.m11);
    }

    public void SetWorkingPlayAreaSize(float sizeX, float sizeZ) => _working["playArea"] = new JsonArray(sizeX, sizeZ);

    public void SetWorkingCollisionBoundsInfo(HmdQuad_t[] pQuadsBuffer) =>
        _working["collisionBounds"] = new JsonArray(pQuadsBuffer.Select(q => (JsonNode)new JsonArray(
            Vector(q.vCorners0), Vector(q.vCorners1), Vector(q.vCorners2), Vector(q.vCorners3))).ToArray());

    /// <summary>
    /// The config file argument is ignored, and the commit fails only when openvr_stub.json is
    /// missing.
    /// </summary>
    public bool CommitWorkingCopy(EChaperoneConfigFile configFile)
    {
        JsonNode state = OpenVR.Load();
        if (state == null)
            return false;
        state["chaperone"] = _working.DeepClone();
        File.WriteAllText(OpenVR.FilePath, state.ToJsonString());
        return true;
    }
}
