/*
 * Drives the SteamVR endpoints. These start and stop SteamVR, clear its app data, set the zero
 * pose and play area from a tracker or from the controllers, and swap multiverse data with SteamVR
 * restarts. They also restart devices through devcon and shut trackers down. The helpers point
 * into the fixture: the vrmonitor executable, the lighthouse database under the SteamVR config
 * folder, and the app data folder under the root. SteamVrSeen blocks on the SoftwareInfo endpoint
 * so it can serve as a polling condition. The controller test puts back the four default devices
 * in finally, so later tests see the usual device list.
 */
using System.Diagnostics;
using Agent.Modules;
using Newtonsoft.Json.Linq;

namespace Agent.Tests;

[Collection("agent")]
public class SteamVRTests(AgentFixture agent)
{
    private string VrMonitor => Path.Combine(AgentFixture.Repo, "stubs/host/SteamVR/bin/win64/vrmonitor.exe");
    private string LighthouseDb => Path.Combine(agent.SteamVrConfig, "lighthouse", "lighthousedb.json");
    private string AppData => Path.Combine(agent.Root, "SteamVR");

    private bool SteamVrSeen() => agent.Get("/SoftwareInfo/SteamVr").Result != null;

    private bool DbIsReadOnly() => File.GetAttributes(LighthouseDb).HasFlag(FileAttributes.ReadOnly);

    /// <summary>
    /// Stopping SteamVR started by the agent goes through the process kill that needs WMI, which
    /// throws here: that process is left running, and the test kills it.
    /// </summary>
    [Fact]
    public async Task SteamVrIsStartedAndStoppedAndOneStartedElsewhereKilled()
    {
        // Fetches OpenVR info once before the start, since AgentInfoService's CurrentOpenVrInfo is
        // read directly afterwards.
        await agent.Get("/SoftwareInfo/OpenVrInfo");
        JToken started = (await agent.Post("/SteamVR/Start"))["processDescriptor"];
        Assert.Equal(started["guid"], (await agent.Get("/Processes/ByName?name=SteamVR"))["guid"]);
        Assert.Equal((int)started["pid"], agent.Service<AgentInfoService>().CurrentOpenVrInfo.SteamVrProcess.PID);
        Assert.True(AgentFixture.Eventually(SteamVrSeen));

        await agent.Post("/SteamVR/Stop");
        // Stop clears the recorded SteamVR process even though that process is still running.
        Assert.Null(agent.Service<AgentInfoService>().CurrentOpenVrInfo.SteamVrProcess);
        Process.GetProcessById((int)started["pid"]).Kill();
        Assert.True(AgentFixture.Eventually(() => !SteamVrSeen()));

        // Started outside the agent, yet Stop still ends it.
        using var elsewhere = Process.Start(VrMonitor);
        Assert.True(AgentFixture.Eventually(SteamVrSeen));
        await agent.Post("/SteamVR/Stop");
        Assert.True(AgentFixture.Eventually(() => elsewhere.HasExited));
    }

    [Fact]
    public async Task AppDataIsCleared()
    {
        Directory.CreateDirectory(Path.Combine(AppData, "htmlcache", "cache"));
        File.WriteAllText(Path.Combine(AppData, "steamvr.vrsettings"), "{}");

        await agent.Post("/SteamVR/ClearAppData");

        Assert.Empty(Directory.GetFileSystemEntries(AppData));
    }

    [Fact]
    public async Task ZeroPoseFromATrackerIsRotatedAndCommittedWithThePlayArea()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(LighthouseDb));
        File.WriteAllText(LighthouseDb, "{}");
        // ZeroPose is expected to end a running room setup process.
        using var roomSetup = Process.Start(agent.Script("steamvr_room_setup", "sleep 30"));
        // The play area is 3 by 4 with one collision quad 3 wide and 2.4 high.
        var area = new { Area = new[] { 3f, 4f }, Bounds = new[] { new[] { new[] { 0f, 0, 0 }, [3, 0, 0], [3, 2.4f, 0], [0, 2.4f, 0] } } };

        JToken pose = await agent.Post("/SteamVR/ZeroPose?serial=LHR-TRACKER1", area);

        // The 3x4 matrix is given row by row. Its last column 1, 0, 2 matches the values given for
        // LHR-TRACKER1 in the device list, and its rotation part turns the y axis onto z.
        float[] rotated = [1, 0, 0, 1, 0, 0, -1, 0, 0, 1, 0, 2];
        Assert.Equal(rotated, pose["m"].Values<float>());
        Assert.True(AgentFixture.Eventually(() => roomSetup.HasExited));
        JToken chaperone = agent.OpenVrState()["chaperone"];
        Assert.Equal(rotated, chaperone["standingZeroPose"].Values<float>());
        Assert.Equal([3f, 4f], chaperone["playArea"].Values<float>());
        // The third corner's y value, 2.4.
        Assert.Equal(2.4f, (float)chaperone["collisionBounds"][0][2][1]);
        // The database is left read-only after the commit. The attribute is cleared so the next
        // check shows the unknown-serial request marks it read-only again.
        Assert.True(DbIsReadOnly());
        File.SetAttributes(LighthouseDb, FileAttributes.Normal);

        Assert.Null(await agent.Post("/SteamVR/ZeroPose?serial=LHR-UNKNOWN", area));
        Assert.True(DbIsReadOnly());
    }

    [Fact]
    public async Task ZeroPoseFromTheControllersIsHalfwayBetweenThem()
    {
        // The controllers sit at -1, 0, 0 and 1, 0, 0, so halfway is the origin: identity rotation
        // and zero translation.
        JToken pose = await agent.Post("/SteamVR/ZeroPoseWithControllers", new { Area = new[] { 2f, 2f } });

        Assert.Equal([1f, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0], pose["m"].Values<float>());
        Assert.Equal(pose["m"], agent.OpenVrState()["chaperone"]["standingZeroPose"]);
        // With only one controller in the device list, the request answers null.
        agent.WriteDevices(AgentFixture.Device("LHR-LEFT", "Controller", 0, 0, 0));
        try
        {
            Assert.Null(await agent.Post("/SteamVR/ZeroPoseWithControllers", new { }));
        }
        finally
        {
            // Restores the four default devices even if the assertion fails.
            agent.WriteDevices(AgentFixture.Device("LHR-HMD", "HMD", 0, 1.6f, 0), AgentFixture.Device("LHR-TRACKER1", "GenericTracker", 1, 0, 2),
                AgentFixture.Device("LHR-LEFT", "Controller", -1, 0, 0), AgentFixture.Device("LHR-RIGHT", "Controller", 1, 0, 0));
        }
    }

    [Fact]
    public async Task MultiverseDataIsSetWithSteamVrRestartedOnceAtATimeAndReset()
    {
        int before = (int)(await agent.Post("/SteamVR/Start"))["processDescriptor"]["pid"];
        Assert.True(AgentFixture.Eventually(SteamVrSeen));
        Directory.CreateDirectory(AppData);
        File.WriteAllText(Path.Combine(AppData, "old.vrsettings"), "{}");
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.GetDirectoryName(LighthouseDb)).FullName, "old.json"), "{}");

        // Not awaited. The 50 ms pause leaves SetMultiverse in progress when ResetMultiverse is
        // posted, so the reset is refused with false.
        Task<JToken> setting = agent.Post("/SteamVR/SetMultiverse", new { LighthouseDb = "{\"base_stations\": []}", ChaperoneInfo = "{\"universes\": []}" });
        Thread.Sleep(50);
        Assert.False((bool)await agent.Post("/SteamVR/ResetMultiverse"));
        Assert.True((bool)await setting);

        // Stray files are removed: old.json goes, only lighthousedb.json stays, and the app data
        // folder ends up empty.
        Assert.Equal([LighthouseDb], Directory.GetFiles(Path.GetDirectoryName(LighthouseDb)));
        Assert.Equal("{\"base_stations\": []}", File.ReadAllText(LighthouseDb));
        Assert.Equal("{\"universes\": []}", File.ReadAllText(Path.Combine(agent.SteamVrConfig, "chaperone_info.vrchap")));
        Assert.Empty(Directory.GetFileSystemEntries(AppData));
        Assert.True(DbIsReadOnly());
        // A new pid shows SteamVR was restarted by the set.
        int after = (int)(await agent.Get("/Processes/ByName?name=SteamVR"))["pid"];
        Assert.NotEqual(before, after);

        Assert.True((bool)await agent.Post("/SteamVR/ResetMultiverse"));
        // Reset deletes the database and restarts SteamVR once more.
        Assert.False(File.Exists(LighthouseDb));
        Assert.NotEqual(after, (int)(await agent.Get("/Processes/ByName?name=SteamVR"))["pid"]);
        // The script's process name includes ".exe", so this ends every vrmonitor instance left
        // over.
        foreach (Process steamVr in Process.GetProcessesByName("vrmonitor.exe"))
            steamVr.Kill();
    }

    [Fact]
    public async Task DeviceIsRestartedThroughDevcon()
    {
        // A lower-case serial is accepted. The log shows a disable followed by an enable for the
        // upper-cased serial.
        Assert.True((bool)await agent.Post("/SteamVR/RestartDevice?serial=lhr-tracker1"));
        Assert.False((bool)await agent.Post("/SteamVR/RestartDevice?serial=LHR-UNKNOWN"));

        Assert.Equal(["disable USB\\VID_28DE&PID_2101\\LHR-TRACKER1", "enable USB\\VID_28DE&PID_2101\\LHR-TRACKER1"],
            File.ReadAllLines(Path.Combine(agent.Root, "devcon", "devcon.log")));
    }

    [Fact]
    public async Task TrackerIsShutDownThroughTheLighthouseTool()
    {
        // A known serial answers true and an unknown one false.
        Assert.True((bool)await agent.Post("/SteamVR/ShutdownTracker?serial=LHR-TRACKER1"));
        Assert.False((bool)await agent.Post("/SteamVR/ShutdownTracker?serial=LHR-UNKNOWN"));
    }
}
