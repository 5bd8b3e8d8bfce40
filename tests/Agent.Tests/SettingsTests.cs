/*
 * Checks the settings endpoints and SettingsService directly. An updated agent setting is served
 * back and read again by a new SettingsService on the same config root, and global settings are
 * written to global.json as sent. The AudioTests in the same file drive the audio endpoints
 * against the devices the fixture provides, and check that updates reach device lists, current
 * devices, defaults and the agent's media info.
 */
using Agent.Modules;
using Agent.Modules.Settings;
using HTTPProtocol.Models.Settings;
using HTTPProtocol.Models.Config;
using Newtonsoft.Json.Linq;

namespace Agent.Tests;

[Collection("agent")]
public class SettingsTests(AgentFixture agent)
{
    [Fact]
    public async Task UpdatedSettingsAreSavedAndReadBackAfterARestart()
    {
        JToken settings = await agent.Get("/Settings/Get");
        // Only vncPort changes; the rest of the fetched object is posted back as is, so values
        // such as BuildsPath survive the update.
        settings["vncPort"] = 15901;

        await agent.Post("/Settings/Update", settings);

        Assert.Equal(15901, (int)(await agent.Get("/Settings/Get"))["vncPort"]);
        // A new SettingsService on the same ConfigRoot stands in for a restart. It proves the port
        // reached disk, not only memory, and that BuildsPath kept its value.
        AgentSettings restarted = new SettingsService { ConfigRoot = agent.ConfigRoot }.Settings.Item();
        Assert.Equal(15901, restarted.VNCPort);
        Assert.Equal(agent.Builds, restarted.BuildsPath);
    }

    [Fact]
    public async Task GlobalSettingsAreSavedAsSentAndAnIOErrorGivesFalse()
    {
        var sent = JObject.Parse("""{"LocationName": "Hall 2", "Games": [{"Id": 7, "Enabled": true}]}""");

        Assert.True((bool)await agent.Post("/Settings/SaveGlobalSettings", sent));
        // The comparison is structural, so whitespace in the written file doesn't matter.
        Assert.True(JToken.DeepEquals(sent, JObject.Parse(File.ReadAllText(Path.Combine(agent.Root, "global.json")))));

        // A separate service with its own config root, so pointing its global path at a missing
        // folder leaves the shared agent untouched.
        var settings = new SettingsService { ConfigRoot = Path.Combine(agent.Root, "global-" + Guid.NewGuid()) };
        settings.UpdateSettings(new AgentSettings { TalmetiaGlobalSettingsPath = Path.Combine(agent.Root, "missing", "global.json") });
        // The missing "missing" directory makes the write fail, and the method reports this as
        // false rather than throwing.
        Assert.False(settings.SaveTalmetiaGlobalSettings(new TalmetiaGlobalSettings()));
    }
}

[Collection("agent")]
public class AudioTests(AgentFixture agent)
{
    /// <summary>
    /// Ids of a playback and a capture device known to the fixture, used to address them in
    /// updates.
    /// </summary>
    private const string Headphones = "22222222-2222-2222-2222-222222222222";
    private const string HeadsetMic = "44444444-4444-4444-4444-444444444444";

    [Fact]
    public async Task DevicesCurrentDevicesAndMediaInfoComeFromTheSystem()
    {
        // Playback devices come back in the order Speakers, Headphones.
        Assert.Equal(["Speakers", "Headphones"], (await agent.Get("/Audio/Devices?type=Playback")).Select(d => (string)d["fullName"]));
        JToken defaultCapture = (await agent.Get("/Audio/Devices?type=Capture")).Single(d => (bool)d["isDefaultDevice"]);
        // The current capture device is the one flagged as default, compared as whole JSON.
        Assert.Equal(defaultCapture, await agent.Get("/Audio/Current?type=Capture"));
        JToken media = (await agent.Get("/Agent/Info"))["currentMediaInfo"];
        Assert.Equal(2, media["captureDevices"].Count());
        Assert.Equal(media["playbackDevices"].Single(d => (bool)d["isDefaultDevice"]), media["currentPlaybackDevice"]);
    }

    [Fact]
    public async Task UpdatedDevicesAreAppliedAndKeptInMediaInfoAndSettings()
    {
        // isPlayback selects the device type. The body mirrors the device JSON fields, and
        // IsDefaultDevice makes the device the current one.
        Assert.True((bool)await agent.Post("/Audio/Update?isPlayback=true",
            new { Id = Headphones, FullName = "Headphones", Volume = 55, IsMuted = true, IsDefaultDevice = true }));
        await agent.Post("/Audio/Update?isPlayback=false", new { Id = HeadsetMic, FullName = "Headset mic", Volume = 80, IsDefaultDevice = true });

        JToken headphones = (await agent.Get("/Audio/Devices?type=Playback")).Single(d => (string)d["id"] == Headphones);
        Assert.Equal(55, (int)headphones["volume"]);
        Assert.True((bool)headphones["isMuted"] && (bool)headphones["isDefaultDevice"]);
        Assert.Equal(HeadsetMic, (string)(await agent.Get("/Audio/Current?type=Capture"))["id"]);
        Assert.Equal(Headphones, (string)(await agent.Get("/Audio/DefaultPlayback"))["id"]);
        Assert.Equal(HeadsetMic, (string)(await agent.Get("/Audio/DefaultCapture"))["id"]);
        Assert.Equal(HeadsetMic, (string)(await agent.Get("/Agent/Info"))["currentMediaInfo"]["currentCaptureDevice"]["id"]);
        // A random id matches no playback device, so the update answers false.
        Assert.False((bool)await agent.Post("/Audio/Update?isPlayback=true", new { Id = Guid.NewGuid(), IsDefaultDevice = true }));
    }

    /// <summary>
    /// The music is found in the output folder; playing it needs Windows' winmm, which is absent here.
    /// </summary>
    [Fact]
    public async Task TransitionMusicIsFoundAndItsPlaybackFailureLogged()
    {
        // Collects the output logged while Play runs.
        string output = await AgentFixture.Logged(() => agent.Service<AudioService>().Play());

        Assert.Contains("winmm", output);
        // No "Could not find file" means the music was located and the failure came only at
        // playback.
        Assert.DoesNotContain("Could not find file", output);
    }
}
