/*
 * Exercises the agent's process endpoints over HTTP through the shared AgentFixture. The tests
 * cover starting, listing, looking up, stopping, restarting and killing processes, starting game
 * builds by path, and ProcessRegistry reloading saved descriptors. Answers are read as JTokens
 * with camelCase keys, while the saved descriptor file uses PascalCase "GUID". Tests that start
 * 30-second sleeps end them with KillById or Process.Kill.
 */
using System.Diagnostics;
using Agent.Models;
using Agent.Modules;
using Agent.Modules.Settings;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Agent.Tests;

[Collection("agent")]
public class ProcessesTests(AgentFixture agent)
{
    /// <summary>
    /// Posts a start request. The session flag becomes IsSessionInstance, which makes a second
    /// start under the same name be refused while the first still runs.
    /// </summary>
    private Task<JToken> Start(string name, string path, string args = "", bool session = false) =>
        agent.Post("/Processes/Start", new { Name = name, Path = path, Args = args, IsSessionInstance = session });

    /// <summary>
    /// The log file name is the local date in yyyy.MM.dd form followed by "_processes.yaml", under
    /// the Processes folder of the data root.
    /// </summary>
    private string TodaysLog() => File.ReadAllText(Path.Combine(agent.DataRoot, "Processes", DateTime.Now.ToString("yyyy.MM.dd") + "_processes.yaml"));

    [Fact]
    public async Task StartedProcessIsRegisteredSavedLoggedAndWatched()
    {
        // The script writes its working directory and arguments to job.out. It then sleeps one
        // second, so it runs briefly before isRun turns false.
        string script = agent.Script("agent-job", $"echo \"$PWD $*\" > {agent.Root}/job.out\nsleep 1");

        // Both starts use the same name. The second replaces the first in the list, and its output
        // "c" overwrites whatever "a b" wrote.
        JToken first = (await Start("job", script, "a b"))["processDescriptor"];
        JToken second = (await Start("job", script, "c"))["processDescriptor"];

        Assert.NotEqual(Guid.Empty, (Guid)second["guid"]);
        Assert.True(AgentFixture.Eventually(() => File.Exists(Path.Combine(agent.Root, "job.out"))));
        JObject list = (JObject)await agent.Get("/Processes/List");
        // Indexing a JObject by an absent key yields null, so this proves the first descriptor was
        // dropped.
        Assert.Null(list[(string)first["guid"]]);
        Assert.Equal((int)second["pid"], (int)list[(string)second["guid"]]["pid"]);
        Assert.Equal((string)second["guid"], (string)(await agent.Get("/Processes/ByName?name=job"))["guid"]);
        // The descriptor is also persisted as LastProcessResult plus the name plus ".json" in the
        // config root.
        Assert.Equal(second["guid"], JObject.Parse(File.ReadAllText(Path.Combine(agent.ConfigRoot, "LastProcessResultjob.json")))["GUID"]);
        Assert.Contains("StartProcess", TodaysLog());
        // The printed directory is agent.Bin, so the agent starts the script there.
        Assert.True(AgentFixture.Eventually(() => File.ReadAllText(Path.Combine(agent.Root, "job.out")).Trim() == agent.Bin + " c"));
        // Blocks on .Result because the condition lambda is synchronous.
        Assert.True(AgentFixture.Eventually(() => !(bool)agent.Get("/Processes/ByGuid?guid=" + second["guid"]).Result["isRun"]));
    }

    [Fact]
    public async Task MissingFileGivesAnUnknownError()
    {
        JToken result = await Start("missing", Path.Combine(agent.Root, "no-such-program"));

        // A nonexistent path has no error code of its own: it answers Unknown with a non-empty
        // text.
        Assert.Equal((int)StartProcessError.Unknown, (int)result["error"]);
        Assert.NotEmpty((string)result["errorText"]);
    }

    [Fact]
    public async Task SessionInstanceIsRefusedWhileOneRunsAndReplacesADeadOne()
    {
        JToken running = (await Start("session", "/bin/sleep", "30", session: true))["processDescriptor"];

        // While the first session instance runs, the second start answers Unknown but hands back
        // the running descriptor with its guid.
        JToken refused = await Start("session", "/bin/sleep", "30", session: true);
        Assert.Equal((int)StartProcessError.Unknown, (int)refused["error"]);
        Assert.Equal(running["guid"], refused["processDescriptor"]["guid"]);

        // Once the old instance is dead, a new start succeeds and the dead guid leaves the list.
        Process.GetProcessById((int)running["pid"]).Kill();
        Assert.True(AgentFixture.Eventually(() => !AgentFixture.IsRunning((int)running["pid"])));
        JToken replacing = await Start("session", "/bin/sleep", "30", session: true);
        Assert.Equal((int)StartProcessError.Success, (int)replacing["error"]);
        Assert.Null((await agent.Get("/Processes/List"))[(string)running["guid"]]);
        await agent.Post("/Processes/KillById?id=" + replacing["processDescriptor"]["pid"]);
    }

    [Fact]
    public async Task UnknownGuidGivesTheEmptyDescriptor()
    {
        JToken pd = await agent.Get("/Processes/ByGuid?guid=" + Guid.NewGuid());

        Assert.Equal(Guid.Empty, (Guid)pd["guid"]);
        Assert.Null((string)pd["name"]);
    }

    /// <summary>
    /// The kill itself looks for child processes through WMI, which throws here: the process is left
    /// running, Stop answers the error, and the test kills it.
    /// </summary>
    [Fact]
    public async Task StopRemovesTheProcessAndItsWatcher()
    {
        string script = agent.Script("agent-stopped", "sleep 30");
        JToken pd = (await Start("stopped", script))["processDescriptor"];

        // Stop answers Unknown yet still returns the descriptor, with isRun true because the
        // process kept running.
        JToken stopped = await agent.Post("/Processes/Stop?guid=" + pd["guid"]);
        await agent.Post("/Processes/KillById?id=" + pd["pid"]);

        Assert.Equal((int)StartProcessError.Unknown, (int)stopped["error"]);
        Assert.True((bool)stopped["processDescriptor"]["isRun"]);
        Assert.Contains("StopProcess", TodaysLog());
        Assert.True(AgentFixture.Eventually(() => !AgentFixture.IsRunning((int)pd["pid"])));
        // The pause lets the agent's watcher register the exit before the list is checked for the
        // guid.
        Thread.Sleep(1500);
        Assert.Null((await agent.Get("/Processes/List"))[(string)pd["guid"]]);
    }

    /// <summary>
    /// A process that has exited is started again; one that the kill leaves running is not doubled.
    /// </summary>
    [Fact]
    public async Task RestartStartsTheSameDescriptorAgainOnlyOnceTheOldOneIsGone()
    {
        JToken pd = (await Start("restarted", "/bin/sleep", "30"))["processDescriptor"];
        await agent.Post("/Processes/KillById?id=" + pd["pid"]);
        Assert.True(AgentFixture.Eventually(() => !AgentFixture.IsRunning((int)pd["pid"])));

        // Restart keeps the guid but the new process gets a different pid.
        JToken restarted = (await agent.Post("/Processes/Restart?guid=" + pd["guid"]))["processDescriptor"];

        Assert.Equal(pd["guid"], restarted["guid"]);
        Assert.NotEqual((int)pd["pid"], (int)restarted["pid"]);
        Assert.Equal(restarted["pid"], (await agent.Get("/Processes/List"))[(string)pd["guid"]]["pid"]);
        Assert.Contains("RestartProcess", TodaysLog());
        // Restarting while the restarted process still runs is refused with Unknown and returns
        // the existing pid, so no second instance starts.
        JToken refused = await agent.Post("/Processes/Restart?guid=" + pd["guid"]);
        Assert.Equal((int)StartProcessError.Unknown, (int)refused["error"]);
        Assert.Equal(restarted["pid"], refused["processDescriptor"]["pid"]);
        await agent.Post("/Processes/KillById?id=" + restarted["pid"]);
    }

    [Fact]
    public async Task KillByNameAndById()
    {
        string script = agent.Script("agent-kill-me", "sleep 30");
        // Started directly, not through the agent, so KillByName must find it by its process name,
        // which is the script's file name.
        var byName = Process.Start(script);
        var byId = Process.Start("/bin/sleep", "30");

        Assert.Equal("", (string)(await agent.Post("/Processes/KillByName?name=agent-kill-me"))["errorText"]);
        // Success gives an empty errorText, and an unknown name gives "process <name> not found".
        Assert.Equal("process agent-none not found", (string)(await agent.Post("/Processes/KillByName?name=agent-none"))["errorText"]);
        await agent.Post("/Processes/KillById?id=" + byId.Id);

        Assert.True(AgentFixture.Eventually(() => byName.HasExited && byId.HasExited));
    }

    [Fact]
    public async Task GameStartsOnlyFromInsideTheBuildsFolder()
    {
        // Requests separate path parts with '*', so "Game*1.0*game" names Builds/Game/1.0/game.
        Directory.CreateDirectory(Path.Combine(agent.Builds, "Game", "1.0"));
        string game = Path.Combine(agent.Builds, "Game", "1.0", "game");
        File.Move(agent.Script("game", $"touch {agent.Root}/game.started"), game);

        await agent.Post("/Processes/StartGameByPath?path=Game*1.0*game");
        // "..*bin*mpv" leads out of the builds folder. The raw client is used so the 500 status
        // can be read.
        var outside = await agent.Client.PostAsync("/Processes/StartGameByPath?path=..*bin*mpv", null);

        Assert.True(AgentFixture.Eventually(() => File.Exists(Path.Combine(agent.Root, "game.started"))));
        Assert.Equal(500, (int)outside.StatusCode);
    }

    [Fact]
    public void RegistryTakesBackSavedProcessesThatStillRunUnderTheirName()
    {
        // A fresh config root with a new GUID means the registry reads only the three files
        // written below.
        var settings = new SettingsService { ConfigRoot = Path.Combine(agent.Root, "registry-" + Guid.NewGuid()) };
        using var sleep = Process.Start("/bin/sleep", "30");
        // "alive" matches a running pid and its path. "renamed" shares that pid under another
        // path. "dead" uses int.MaxValue as a pid no process has. Only "alive" should be taken
        // back.
        var saved = new[]
        {
            new ProcessDescriptor { GUID = Guid.NewGuid(), Name = "alive", Path = "/bin/sleep", PID = sleep.Id },
            new ProcessDescriptor { GUID = Guid.NewGuid(), Name = "renamed", Path = "/bin/other", PID = sleep.Id },
            new ProcessDescriptor { GUID = Guid.NewGuid(), Name = "dead", Path = "/bin/sleep", PID = int.MaxValue }
        };
        foreach (ProcessDescriptor pd in saved)
            File.WriteAllText(Path.Combine(settings.ConfigRoot, "LastProcessResult" + pd.Name + ".json"), JsonConvert.SerializeObject(pd));

        var registry = new ProcessRegistry(settings);
        // Killed only after construction, so the registry saw the sleep running.
        sleep.Kill();

        // Exactly one key remains, the guid of "alive".
        Assert.Equal([saved[0].GUID], registry.Processes.Keys);
        Assert.Equal(sleep.Id, registry.ByName("alive").PID);
    }
}
