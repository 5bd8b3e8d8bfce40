using Newtonsoft.Json.Linq;

namespace Valve.VR.Extensions;

/// <summary>
/// SteamVR's files, under the first runtime and config folders that openvr/openvrpaths.vrpath in the
/// local application data folder names. Every path is null while that file is missing.
/// </summary>
public static class OpenVrPathHelper
{
    public static string GetVrMonitorPath() => Combine("runtime", "bin", "win64", "vrmonitor.exe");

    public static string GetLighthouseToolPath() =>
        Combine("runtime", "tools", "lighthouse", "bin", "win64", "lighthouse_console.exe");

    public static string GetLighthouseDbPath() => Combine("config", "lighthouse", "lighthousedb.json");

    public static string GetChaperoneInfoPath() => Combine("config", "chaperone_info.vrchap");

    private static string Combine(string folderKey, params string[] parts)
    {
        string vrpath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "openvr", "openvrpaths.vrpath");
        if (!File.Exists(vrpath))
            return null;
        string folder = (string)JObject.Parse(File.ReadAllText(vrpath))[folderKey]?.First;
        return folder == null ? null : Path.Combine([folder, .. parts]);
    }
}
