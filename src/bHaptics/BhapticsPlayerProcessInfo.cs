/*
 * Each construction replaces the static Instance with a new AppProcessWatcher for
 * BhapticsPlayer.exe in the bHaptics Player folder under Program Files (x86).
 */
using HTTPProtocol.Helpers;

namespace Agent.Modules.bHaptics;

/// <summary>
/// Watches the bHaptics Player at its install path.
/// </summary>
public class BhapticsPlayerProcessInfo
{
    public const string BhapticsPlayerName = "BhapticsPlayer";

    public static AppProcessWatcher Instance;

    public BhapticsPlayerProcessInfo()
    {
        Instance = new AppProcessWatcher(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            "bHaptics", "bHaptics Player", BhapticsPlayerName + ".exe"));
    }
}
