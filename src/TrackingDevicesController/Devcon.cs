using System.Diagnostics;

namespace TrackingDevicesController;

public class Device
{
    /// <summary>The device instance id, which holds a tracker's serial number.</summary>
    public string Id { get; set; }
    public string Name { get; set; }
}

/// <summary>
/// Runs devcon.exe from its folder: lists devices, and disables and enables one by its instance id.
/// </summary>
public class Devcon
{
    private readonly string _devconPath;

    public Devcon(string root)
    {
        _devconPath = Path.Combine(root, "devcon.exe");
    }

    /// <summary>
    /// The devices whose hardware id matches the pattern, from find's "ID : NAME" lines.
    /// </summary>
    public async Task<List<Device>> GetDevicesAsync(string pattern)
    {
        (_, string output) = await HostProgram.RunAsync(_devconPath, "find", pattern);
        return output.Split('\n').Select(line => line.Split(" : ", 2)).Where(parts => parts.Length == 2)
            .Select(parts => new Device { Id = parts[0].Trim(), Name = parts[1].Trim() }).ToList();
    }

    public Task DisableAsync(Device device) => RunCheckedAsync("disable", "@" + device.Id);

    public Task EnableAsync(Device device) => RunCheckedAsync("enable", "@" + device.Id);

    private async Task RunCheckedAsync(string command, string id)
    {
        (int exitCode, string output) = await HostProgram.RunAsync(_devconPath, command, id);
        if (exitCode != 0)
            throw new InvalidOperationException($"devcon {command} {id} failed: {output}");
    }
}

internal static class HostProgram
{
    /// <summary>
    /// Runs the program to its end and gives its exit code and what it printed.
    /// </summary>
    public static async Task<(int ExitCode, string Output)> RunAsync(string path, params string[] args)
    {
        var startInfo = new ProcessStartInfo(path, args) { RedirectStandardOutput = true, UseShellExecute = false };
        using Process process = Process.Start(startInfo);
        string output = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        return (process.ExitCode, output);
    }
}
