namespace Valve.VR.Properties;

public class Const
{
    public static Const Default { get; } = new Const();

    /// <summary>
    /// The process of SteamVR's room setup, closed before the play area is changed.
    /// </summary>
    public string SteamVrRoomSetupProcessName => "steamvr_room_setup";
}
