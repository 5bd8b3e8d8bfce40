using Agent.Modules.Settings;
using HTTPProtocol.Models.Settings;

namespace Agent.Tests;

[Collection("agent")]
public class SettingsTests(AgentFixture agent)
{
    [Fact]
    public void UpdatedSettingsAreReadBackFromTheSameFolder()
    {
        string root = Path.Combine(agent.Root, "settings-" + Guid.NewGuid());
        var settings = new SettingsService { ConfigRoot = root };
        settings.UpdateSettings(new AgentSettings { BuildsPath = "/games", VNCPort = 5901 });

        AgentSettings read = new SettingsService { ConfigRoot = root }.Settings.Item();

        Assert.Equal("/games", read.BuildsPath);
        Assert.Equal(5901, read.VNCPort);
        Assert.NotNull(read.LocalSurfaceSettings);
    }
}
