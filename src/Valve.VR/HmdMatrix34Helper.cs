namespace Valve.VR.Extensions;

public static class HmdMatrix34Helper
{
    /// <summary>
    /// A tracker lying flat has its Z axis up: turns the pose a quarter round its X axis so that Y is
    /// up and Z points where Y pointed, reversed. The position stays.
    /// </summary>
    public static HmdMatrix34_t RotateZeroPose(HmdMatrix34_t pose) => pose with
    {
        m1 = pose.m2, m2 = -pose.m1,
        m5 = pose.m6, m6 = -pose.m5,
        m9 = pose.m10, m10 = -pose.m9
    };
}
