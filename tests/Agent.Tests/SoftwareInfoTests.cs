/*
 * Covers the SoftwareInfo endpoints against folders under the fixture's builds path. These include
 * reading, listing, backing up and uploading manifests, finding the tracking ini and its MD5, the
 * IPv4 address, descriptors of helper processes, and OpenVR device info. Several tests start
 * processes outside the agent and wait until the agent reports them before asserting.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using Valve.VR;

namespace Agent.Tests;

[Collection("agent")]
public class SoftwareInfoTests(AgentFixture agent)
{
    /// <summary>
    /// Creates the folder, with any missing parents, under agent.Builds. It writes Manifest.json
    /// only when text is given, and returns the full path.
    /// </summary>
    private string Build(string relativeFolder, string manifest = null)
    {
        string folder = Directory.CreateDirectory(Path.Combine(agent.Builds, relativeFolder)).FullName;
        if (manifest != null)
            File.WriteAllText(Path.Combine(folder, "Manifest.json"), manifest);
        return folder;
    }

    [Fact]
    public async Task ManifestIsReadOnlyInsideTheBuildsFolder()
    {
        Build("Read/2.0", """{"Name": "Read"}""");
        // A manifest in agent.Root: the ".." request below must not return it.
        File.WriteAllText(Path.Combine(agent.Root, "Manifest.json"), "{}");

        Assert.Equal("""{"Name": "Read"}""", (string)await agent.Get("/SoftwareInfo/Manifest?path=Read&version=2.0"));
        // A version folder that doesn't exist gives null rather than an error.
        Assert.Null(await agent.Get("/SoftwareInfo/Manifest?path=Read&version=9.9"));
        Assert.Null(await agent.Get("/SoftwareInfo/Manifest?path=..&version=."));
    }

    [Fact]
    public async Task ManifestListFillsAnEmptyVersionFromTheFolderName()
    {
        // The empty Version is filled with the folder name 1.5, while "2.0-rc" is kept over its
        // folder name 2.0.
        Build("List/1.5", """{"Name": "List", "Version": ""}""");
        Build("List/2.0", """{"Name": "List", "Version": "2.0-rc"}""");
        // With a BuildVersion key present, it is BuildVersion that gets the folder name 3.1, and
        // Version stays empty.
        Build("ListBuild/3.1", """{"Name": "ListBuild", "Version": "", "BuildVersion": ""}""");

        // The list holds each manifest as a JSON string, so each is parsed again.
        List<JObject> manifests = (await agent.Get("/SoftwareInfo/Manifests")).Select(m => JObject.Parse((string)m)).ToList();

        Assert.Equal(["1.5", "2.0-rc"], manifests.Where(m => (string)m["Name"] == "List").Select(m => (string)m["Version"]).Order());
        JObject build = manifests.Single(m => (string)m["Name"] == "ListBuild");
        Assert.Equal(("", "3.1"), ((string)build["Version"], (string)build["BuildVersion"]));
    }

    [Fact]
    public async Task ManifestIsBackedUpAndUploadedAndAFailedUploadRestoresTheNewestBackup()
    {
        string folder = Build("Upload", "v1");
        // An older backup, dated two days back by write time. After the failed upload it is the
        // only backup left, so the restore takes the newest backup and removes it.
        string older = Path.Combine(folder, "Manifest_31012024_100000.json");
        File.WriteAllText(older, "v0");
        File.SetLastWriteTime(older, DateTime.Now.AddDays(-2));

        await agent.Post("/SoftwareInfo/BackupManifest?path=Upload");
        // Exactly one backup besides the older one must exist, holding the v1 text.
        string backup = Assert.Single(Directory.GetFiles(folder, "Manifest_*.json"), f => f != older);
        Assert.Equal("v1", File.ReadAllText(backup));
        Assert.True((bool)await agent.Post("/SoftwareInfo/UploadManifest", new { AppPath = "Upload", ArtifactManifest = "v2" }));
        Assert.Equal("v2", File.ReadAllText(Path.Combine(folder, "Manifest.json")));

        // FileShare.None locks Manifest.json for the block, so the v3 upload fails.
        using (File.Open(Path.Combine(folder, "Manifest.json"), FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.False((bool)await agent.Post("/SoftwareInfo/UploadManifest", new { AppPath = "Upload", ArtifactManifest = "v3" }));

        Assert.Equal("v1", File.ReadAllText(Path.Combine(folder, "Manifest.json")));
        Assert.Equal([older], Directory.GetFiles(folder, "Manifest_*.json"));
    }

    [Fact]
    public async Task TrackingIniFolderIsCreatedAndItsTrimmedTextHashed()
    {
        // Both Engine and IniGame exist under WindowsNoEditor, and the expected path lies under
        // IniGame.
        Build("Ini/1.0/WindowsNoEditor/Engine");
        Build("Ini/1.0/WindowsNoEditor/IniGame");

        // The returned folder already exists, since the test writes Tracking.ini into it right
        // away.
        string config = (string)await agent.Get("/SoftwareInfo/TrackingIniPath?gamePath=Ini&build=1.0");
        File.WriteAllText(Path.Combine(config, "Tracking.ini"), "  [Tracking]\r\nOffset=1 \n");

        Assert.Equal(Path.Combine(agent.Builds, "Ini/1.0/WindowsNoEditor/IniGame/Saved/Config/WindowsNoEditor"), config);
        // The leading spaces and the trailing " \n" are trimmed before hashing, while the inner
        // "\r\n" stays. The hash is MD5 over ASCII bytes in uppercase hex.
        Assert.Equal(Convert.ToHexString(MD5.HashData(Encoding.ASCII.GetBytes("[Tracking]\r\nOffset=1"))),
            (string)await agent.Get("/SoftwareInfo/TrackingIniMd5?gamePath=Ini&build=1.0"));
    }

    [Fact]
    public async Task IpIsAnIPv4Address()
    {
        Assert.Equal(AddressFamily.InterNetwork, IPAddress.Parse((string)await agent.Get("/SoftwareInfo/Ip")).AddressFamily);
    }

    [Fact]
    public async Task PlayerDescriptorIsTheRegisteredOneOrBuiltFromItsWatcher()
    {
        // Named BhapticsPlayer.exe so its process name is the one the agent looks for.
        string player = agent.Script("BhapticsPlayer.exe", "sleep 30");
        Assert.Null(await agent.Get("/SoftwareInfo/BhapticsPlayer"));
        Assert.Null(await agent.Get("/SoftwareInfo/VirtualDesktop"));

        using var unregistered = Process.Start(player);
        // A process found only by watching gets a descriptor with its pid and Guid.Empty.
        Assert.True(AgentFixture.Eventually(() => agent.Get("/SoftwareInfo/BhapticsPlayer").Result is JObject));
        JToken watched = await agent.Get("/SoftwareInfo/BhapticsPlayer");
        Assert.Equal((unregistered.Id, Guid.Empty), ((int)watched["pid"], (Guid)watched["guid"]));

        // Once started through the agent, the registered descriptor and its guid win over the
        // watched one.
        JToken registered = await agent.Post("/Processes/Start", new { Name = "BhapticsPlayer", Path = player });
        Assert.Equal(registered["processDescriptor"]["guid"], (await agent.Get("/SoftwareInfo/BhapticsPlayer"))["guid"]);
        unregistered.Kill();
        await agent.Post("/Processes/KillById?id=" + registered["processDescriptor"]["pid"]);
        // With both processes killed, the endpoint goes back to null.
        Assert.True(AgentFixture.Eventually(() => agent.Get("/SoftwareInfo/BhapticsPlayer").Result == null));
    }

    [Fact]
    public async Task OpenVrInfoHasTheDevicesTheUniverseAndSteamVrProcess()
    {
        using var steamVr = Process.Start(Path.Combine(AgentFixture.Repo, "stubs/host/SteamVR/bin/win64/vrmonitor.exe"));
        Assert.True(AgentFixture.Eventually(() => agent.Get("/SoftwareInfo/SteamVr").Result != null));

        JToken info = await agent.Get("/SoftwareInfo/OpenVrInfo");

        // Tracked devices keep this order, so index 1 is the tracker.
        Assert.Equal(["LHR-HMD", "LHR-TRACKER1", "LHR-LEFT", "LHR-RIGHT"], info["trackedDevices"].Select(d => (string)d["serialNumber"]));
        JToken tracker = info["trackedDevices"][1];
        // The device class arrives as an integer and is cast to ETrackedDeviceClass.
        Assert.Equal((1u, ETrackedDeviceClass.GenericTracker, "D-LHR-TRACKER1", 0.5f, true), ((uint)tracker["index"], (ETrackedDeviceClass)(int)tracker["type"],
            (string)tracker["dongleSerialNumber"], (float)tracker["batteryValue"], (bool)tracker["isTracked"]));
        Assert.Equal(42ul, (ulong)info["currentUniverseId"]);
        Assert.Equal((steamVr.Id, "SteamVR"), ((int)info["steamVrProcess"]["pid"], (string)info["steamVrProcess"]["name"]));
        steamVr.Kill();
        // steamVrProcess becomes a JSON null, not an absent key; an absent key would give a C#
        // null and .Type would throw.
        Assert.True(AgentFixture.Eventually(() => agent.Get("/SoftwareInfo/OpenVrInfo").Result["steamVrProcess"].Type == JTokenType.Null));
    }
}
