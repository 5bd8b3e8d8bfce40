/*
 * Checks the mpv, OBS, websockify and Virtual Desktop routes of the shared agent through the
 * fixture's scripts, which log each launch to a .args file under Root. The mpv and OBS tests start
 * a copy of the program first to see the agent close it. They then read the launch line and the
 * running process ids.
 */
using System.Diagnostics;
using System.Net;

namespace Agent.Tests;

[Collection("agent")]
public class MediaTests(AgentFixture agent)
{
    /// <summary>
    /// One line per launch, in launch order; the result is empty before the program's first run.
    /// </summary>
    private string[] Args(string program) => File.Exists(Path.Combine(agent.Root, program + ".args"))
        ? File.ReadAllLines(Path.Combine(agent.Root, program + ".args")) : [];

    private static int[] Running(string name) => Process.GetProcessesByName(name).Select(p => p.Id).Order().ToArray();

    [Fact]
    public async Task PlaylistIsWrittenAndPlayedAloneThenClosed()
    {
        using var old = Process.Start(Path.Combine(agent.Bin, "mpv"));
        string videos = Path.Combine(agent.Root, "my videos");

        Assert.Equal("Started", (string)await agent.Post("/LocalVideoSurface/Init"));

        Assert.Equal(["a.mp4", "b.mp4"], File.ReadAllLines(Path.Combine(videos, "playlist.txt")).Select(Path.GetFileName).Order());
        Assert.True(AgentFixture.Eventually(() => old.HasExited && Args("mpv").Length == 2));
        // The 4 is the argument count: the playlist, loop-playlist, shuffle and --fs.
        Assert.EndsWith($" 4 -playlist={videos}/playlist.txt -loop-playlist=inf -shuffle --fs", Args("mpv")[1]);
        Assert.Single(Running("mpv"));
        Assert.Equal("Mpv was closed", (string)await agent.Post("/LocalVideoSurface/Stop"));
        Assert.True(AgentFixture.Eventually(() => Running("mpv").Length == 0));
    }

    [Fact]
    public async Task ObsIsLaunchedAloneInItsFolderWithTheSceneThenClosed()
    {
        using var old = Process.Start(Path.Combine(agent.Bin, "obs"));

        Assert.Equal("OBS started", (string)await agent.Post("/Obs/Launch"));

        Assert.True(AgentFixture.Eventually(() => old.HasExited && Args("obs").Length == 2));
        Assert.Equal($"{agent.Bin} 3 --minimize-to-tray --scene WithoutName", Args("obs")[1]);
        Assert.Equal("OBS stopped", (string)await agent.Post("/Obs/Close"));
        Assert.True(AgentFixture.Eventually(() => Running("obs").Length == 0));
    }

    [Fact]
    public void ProxiesRunFromTheStartAndBothRestartWhenOneStops()
    {
        // Split(" ", 3)[2] drops the working folder and the argument count, leaving each proxy's
        // port and target.
        Assert.Equal(["16080 127.0.0.1:15900", "16081 127.0.0.1:15900"], Args("websockify").Take(2).Select(a => a.Split(" ", 3)[2]).Order());
        int[] proxies = Running("websockify");
        Assert.Equal(2, proxies.Length);

        Process.GetProcessById(proxies[0]).Kill();

        // Success needs two proxies whose ids are all new, so the surviving proxy must have been
        // restarted as well.
        Assert.True(AgentFixture.Eventually(() => Running("websockify") is { Length: 2 } now && !now.Intersect(proxies).Any(), 20));
    }

    /// <summary>
    /// The streamer's install path is read from Windows' registry, which throws here.
    /// </summary>
    [Fact]
    public async Task VirtualDesktopStartFailsOnTheRegistryAndTheAgentGoesOn()
    {
        Assert.Equal(HttpStatusCode.InternalServerError, (await agent.Client.PostAsync("/VirtualDesktop/Start", null)).StatusCode);
        Assert.Equal(HttpStatusCode.InternalServerError, (await agent.Client.PostAsync("/VirtualDesktop/Restart", null)).StatusCode);
        // Stop answers with an empty body, which Post turns into null.
        Assert.Null(await agent.Post("/VirtualDesktop/Stop"));
        Assert.NotNull(await agent.Get("/Processes/List"));
    }
}
