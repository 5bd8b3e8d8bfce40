/*
 * Drives HealthCheckService and HealthCheckAnalyzer directly or through the agent's HTTP routes.
 * Most tests give the service a fresh reports folder and backdate files with Save. Report choice,
 * the 14-day cleanup and the daily-report rule can then be checked by file age. The collection and
 * registry steps fail on this platform, so the tests check for their logged failures instead.
 */
using Agent.Modules.HealthCheck;
using Agent.Modules.Settings;
using HTTPProtocol.Models.HealthCheck;
using Newtonsoft.Json;

namespace Agent.Tests;

[Collection("agent")]
public class HealthCheckTests(AgentFixture agent)
{
    /// <summary>
    /// A Guid-named folder per call keeps each test's reports apart from the other tests' reports
    /// and from the agent's own.
    /// </summary>
    private string NewReportsFolder() => Directory.CreateDirectory(Path.Combine(agent.Root, "reports-" + Guid.NewGuid())).FullName;

    private HealthCheckService Service(string reports) => new(agent.Service<SettingsService>(), reports);

    private static string Save(string folder, string name, string content, int daysOld)
    {
        string path = Path.Combine(folder, name);
        File.WriteAllText(path, content);
        // Both timestamps are backdated, so the file is daysOld days old by either one.
        File.SetCreationTime(path, DateTime.Now.AddDays(-daysOld));
        File.SetLastWriteTime(path, DateTime.Now.AddDays(-daysOld));
        return path;
    }

    [Fact]
    public void NewestReportIsLoadedAndAnEmptyOrUnreadableOneGivesAnEmptyReport()
    {
        string reports = NewReportsFolder();
        // An empty folder still gives a report object, only with its fields unset.
        Assert.Null(Service(reports).GetHealthCheckReport().CPUModel);

        Save(reports, "old.json", JsonConvert.SerializeObject(new SystemComponents { CPUModel = "old" }), 2);
        Save(reports, "new.json", JsonConvert.SerializeObject(new SystemComponents { CPUModel = "new" }), 1);
        Assert.Equal("new", Service(reports).GetHealthCheckReport().CPUModel);

        Save(reports, "broken.json", "{ not json", 0);
        // broken.json is now the newest file, and its failed parse gives an empty report rather
        // than falling back to new.json.
        Assert.Null(Service(reports).GetHealthCheckReport().CPUModel);
    }

    [Fact]
    public void ReportsOlderThanFourteenDaysAreDeletedAtStart()
    {
        string reports = NewReportsFolder();
        string old = Save(reports, "old.json", "{}", 15);
        string kept = Save(reports, "kept.json", "{}", 13);

        // Constructing the service is enough to run the cleanup, and 15 and 13 days lie on either
        // side of the 14-day limit.
        Service(reports);

        Assert.False(File.Exists(old));
        Assert.True(File.Exists(kept));
    }

    /// <summary>
    /// Collecting needs WMI, which throws here: the failure is logged and nothing is saved.
    /// </summary>
    [Fact]
    public async Task CreatedReportFailsToCollectHereAndIsLogged()
    {
        string reports = Path.Combine(agent.DataRoot, "HealthCheck");

        string log = await AgentFixture.Logged(() => agent.Post("/HealthCheck/Create?role=Default"));

        Assert.Contains("Cannot create healthCheck", log);
        // GetFiles throws if the folder is missing, so this also needs the agent to have created
        // it.
        Assert.Empty(Directory.GetFiles(reports));
        Assert.Null((string)(await agent.Get("/HealthCheck/Report"))["cpuModel"]);
    }

    [Fact]
    public async Task DailyReportIsSkippedWhileAFileIsYoungerThanADay()
    {
        string reports = NewReportsFolder();
        HealthCheckService service = Service(reports);
        Save(reports, "yesterday.json", "{}", 1);

        // With only a one-day-old file, a daily report is attempted and fails; once a file from
        // today exists, none is attempted.
        Assert.Contains("Cannot create healthCheck", await AgentFixture.Logged(async () => service.CheckAndGenerateDailyReport("Default")));
        Save(reports, "today.json", "{}", 0);
        Assert.DoesNotContain("Cannot create healthCheck", await AgentFixture.Logged(async () => service.CheckAndGenerateDailyReport("Default")));
    }

    [Fact]
    public void AnalyzerFlagsLowDiskSpaceBadSmartAndRam()
    {
        var report = new SystemComponents
        {
            RAMqty = 12,
            Disks = [new DiskInfo { Name = "C:", TotalSpace = 500, FreeSpace = 45.3, SMARTStatus = true },
                new DiskInfo { Name = "D:", TotalSpace = 500, FreeSpace = 400, SMARTStatus = false }]
        };

        new HealthCheckAnalyzer().Analyze(report, "Unknown role");

        Assert.Equal(2, report.Warnings.Count);
        // C: has 45.3 of 500 free, which is 9.06%, shown as 9%; the disk warning comes before the
        // RAM one.
        Assert.Contains("drive C:, only 9% remaining", report.Warnings[0]);
        Assert.StartsWith("Not enough RAM for optimal", report.Warnings[1]);
        Assert.Contains("disk's D: S.M.A.R.T status", Assert.Single(report.Errors));
        var small = new SystemComponents { RAMqty = 7.9, Disks = [] };
        new HealthCheckAnalyzer().Analyze(small, "Unknown role");
        // At 7.9 the RAM shortfall becomes an error instead of a warning, and an empty disk list
        // adds nothing.
        Assert.Equal(["Not enough RAM for minimal perfomance. Consider upgrading for better results."], small.Errors);
        Assert.Empty(small.Warnings);
    }

    /// <summary>
    /// Whether software is installed is read from Windows' registry, which throws here: the analyser
    /// logs it and adds no software error.
    /// </summary>
    [Fact]
    public async Task AnalyzerFlagsTheFirewallAndLogsWhatItCannotCheck()
    {
        var report = new SystemComponents { RAMqty = 32, Disks = [], FirewallStatus = true };

        string log = await AgentFixture.Logged(async () => new HealthCheckAnalyzer().Analyze(report, "Default"));

        Assert.Equal(["To enable full functionality of the applications, it is necessary to disable the firewall."], report.Errors);
        Assert.Contains("PlatformNotSupportedException", log);
        // For the Kiosk role the analyzer's lookup fails and logs KeyNotFoundException instead of
        // throwing.
        Assert.Contains("KeyNotFoundException", await AgentFixture.Logged(async () => new HealthCheckAnalyzer().Analyze(report, "Kiosk")));
    }
}
