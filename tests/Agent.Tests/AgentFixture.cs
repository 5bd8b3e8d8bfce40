using System.Diagnostics;
using System.Text;
using Agent.Modules.Settings;
using HTTPProtocol.Models.Config;
using HTTPProtocol.Models.Settings;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Agent.Tests;

/// <summary>
/// One agent for all tests, started as Program starts it on a data folder of its own: the local
/// application data folder is a temporary one, with settings, SteamVR paths, the OpenVR and audio
/// stand-ins' files and scripts that stand for mpv, OBS and websockify written in it first; each
/// script records its folder, its number of arguments and its arguments.
/// </summary>
public sealed class AgentFixture : IDisposable
{
    public static readonly string Repo = FindRepo(AppContext.BaseDirectory);

    public string Root { get; } = Directory.CreateTempSubdirectory("agent-tests").FullName;
    public string Bin => Path.Combine(Root, "bin");
    public string Builds => Path.Combine(Root, "Builds");
    public string DataRoot => Path.Combine(Root, "Talmetia", "Location Control System", "Agent");
    public string ConfigRoot => Path.Combine(DataRoot, "Config");
    public string SteamVrConfig => Path.Combine(Root, "steamvr-config");
    public WebApplicationFactory<Program> Factory { get; }
    public HttpClient Client { get; }

    public AgentFixture()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        // Each script appends one line per launch, such as "{Bin} 3 --minimize-to-tray --scene
        // WithoutName": the working folder, the argument count, then the arguments. It then loops
        // forever, so the process stays alive until it is killed.
        foreach (string program in new[] { "mpv", "obs", "websockify" })
            Script(program, $"echo \"$PWD $# $*\" >> {Root}/{program}.args\nwhile :; do sleep 1; done");
        Directory.CreateDirectory(Path.Combine(Root, "devcon"));
        File.Copy(Path.Combine(Repo, "stubs", "host", "devcon", "devcon.exe"), Path.Combine(Root, "devcon", "devcon.exe"));
        File.WriteAllText(Path.Combine(Root, "devcon", "devices.txt"), "USB\\VID_28DE&PID_2101\\LHR-TRACKER1 : Watchman Dongle\n");
        // OpenVrPathHelper takes the first entry of each array, so vrmonitor.exe resolves to
        // stubs/host/SteamVR/bin/win64 in the repository and lighthousedb.json to
        // steamvr-config/lighthouse.
        Write("openvr/openvrpaths.vrpath", new JObject
        {
            ["runtime"] = new JArray(Path.Combine(Repo, "stubs", "host", "SteamVR")),
            ["config"] = new JArray(SteamVrConfig)
        });
        // The HMD comes first because OpenVR reserves index 0 for it. The poses put it at height
        // 1.6, the controllers at x -1 and 1, and the tracker at (1, 0, 2).
        WriteDevices(Device("LHR-HMD", "HMD", 0, 1.6f, 0), Device("LHR-TRACKER1", "GenericTracker", 1, 0, 2),
            Device("LHR-LEFT", "Controller", -1, 0, 0), Device("LHR-RIGHT", "Controller", 1, 0, 0));
        Write("AudioSwitcher/devices.json", JArray.Parse("""
            [{"id":"11111111-1111-1111-1111-111111111111","fullName":"Speakers","type":"Playback","volume":40,"isDefaultDevice":true},
             {"id":"22222222-2222-2222-2222-222222222222","fullName":"Headphones","type":"Playback","volume":60},
             {"id":"33333333-3333-3333-3333-333333333333","fullName":"Microphone","type":"Capture","volume":70,"isDefaultDevice":true},
             {"id":"44444444-4444-4444-4444-444444444444","fullName":"Headset mic","type":"Capture","volume":80}]
            """));
        Directory.CreateDirectory(ConfigRoot);
        Directory.CreateDirectory(Path.Combine(Root, "my videos"));
        File.WriteAllText(Path.Combine(Root, "my videos", "a.mp4"), "");
        File.WriteAllText(Path.Combine(Root, "my videos", "b.mp4"), "");
        // The settings are written through the agent's own SettingsService before the factory
        // exists. The zero and 100 ms delays keep the tests short, and the ports reappear in the
        // websockify arguments that MediaTests checks.
        new SettingsService { ConfigRoot = ConfigRoot }.UpdateSettings(new AgentSettings
        {
            BuildsPath = Builds,
            DevconFolderPath = Path.Combine(Root, "devcon"),
            TalmetiaGlobalSettingsPath = Path.Combine(Root, "global.json"),
            ObsPath = Bin, ObsFilename = "obs", ObsProcName = "obs", ObsArgs = "--minimize-to-tray",
            AudioDeviceChangeDelay = 0, MultiverseUpdateLatency = 100, RestartTrackerDelay = 100, DelayBeforeClosePlayer = 0,
            LocalSurfaceSettings = new LocalSurfaceSettings
            {
                MPVPath = Path.Combine(Bin, "mpv"), MPVstandartArguments = "--fs", MPVPlaylistPath = Path.Combine(Root, "my videos")
            },
            WebSockifyPath = Path.Combine(Bin, "websockify"),
            VNCWebSocketPortTemporary = 16080, VNCWebSocketPortPermanent = 16081, VNCPort = 15900
        });
        Factory = new WebApplicationFactory<Program>();
        Client = Factory.CreateClient();
    }

    public T Service<T>() => Factory.Services.GetRequiredService<T>();

    /// <summary>
    /// An executable shell script in the bin folder; its name is its process name.
    /// </summary>
    public string Script(string name, string body)
    {
        string path = Path.Combine(Bin, name);
        Directory.CreateDirectory(Bin);
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    public static JObject Device(string serial, string type, float x, float y, float z) => new()
    {
        ["serial"] = serial, ["class"] = type, ["battery"] = 0.5, ["charging"] = false, ["dongle"] = "D-" + serial,
        ["pose"] = new JArray(1, 0, 0, x, 0, 1, 0, y, 0, 0, 1, z)
    };

    public void WriteDevices(params JObject[] devices) =>
        Write("openvr/openvr_stub.json", new JObject { ["universeId"] = 42, ["devices"] = new JArray(devices) });

    public JObject OpenVrState() => JObject.Parse(File.ReadAllText(Path.Combine(Root, "openvr", "openvr_stub.json")));

    public void Write(string relativePath, JToken content)
    {
        string path = Path.Combine(Root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, content.ToString());
    }

    public async Task<JToken> Get(string url) => await Ok(await Client.GetAsync(url));

    public async Task<JToken> Post(string url, object body = null) => await Ok(await Client.PostAsync(url,
        new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")));

    /// <summary>
    /// The answer's JSON, a string answered as text, or null for an empty answer.
    /// </summary>
    private static async Task<JToken> Ok(HttpResponseMessage response)
    {
        string text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{response.StatusCode}: {text}");
        if (text.Length == 0)
            return null;
        // A text/plain answer comes back as a JValue string, so callers can cast it straight to
        // string.
        return response.Content.Headers.ContentType?.MediaType == "text/plain" ? text : JToken.Parse(text);
    }

    /// <summary>
    /// Waits up to the given seconds for the condition.
    /// </summary>
    public static bool Eventually(Func<bool> condition, int seconds = 5)
    {
        // The condition runs at least once and then about every 100 ms, so the default of 5
        // seconds gives roughly 50 tries.
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.Elapsed.TotalSeconds > seconds)
                return false;
            Thread.Sleep(100);
        }
        return true;
    }

    /// <summary>
    /// What the agent logs to the console while the action runs.
    /// </summary>
    public static async Task<string> Logged(Func<Task> action)
    {
        TextWriter console = Console.Out;
        var output = new StringWriter();
        // Console.Out is process-wide, so output from any thread during the action is captured
        // too, and the finally restores it even when the action throws.
        Console.SetOut(output);
        try
        {
            await action();
        }
        finally
        {
            Console.SetOut(console);
        }
        return output.ToString();
    }

    public static bool IsRunning(int pid)
    {
        try
        {
            return !Process.GetProcessById(pid).HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    private static string FindRepo(string folder) =>
        Directory.Exists(Path.Combine(folder, "stubs")) ? folder : FindRepo(Path.GetDirectoryName(folder));

    public void Dispose()
    {
        Factory.Dispose();
        // Kills by name across the whole machine, not just the processes this fixture started.
        foreach (Process process in Process.GetProcesses())
            if (new[] { "mpv", "obs", "websockify", "vrmonitor.exe", "agent-job" }.Contains(process.ProcessName))
                process.Kill();
        Directory.Delete(Root, true);
    }
}

/// <summary>
/// Test classes marked Collection("agent") share one AgentFixture and are not run in parallel with
/// each other.
/// </summary>
[CollectionDefinition("agent")]
public class AgentCollection : ICollectionFixture<AgentFixture>
{
}
