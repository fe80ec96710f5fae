/*
 * Runs the update checks end to end. Some tests call the build lookup, the experimental scan, the
 * update and the uninstall step in-process, after Harness.Load has given each one a fresh config
 * folder and DataPath. Others start the built program through Harness and assert on its console
 * output and on the files it leaves behind. The program runs see only the config file they are
 * given and the state the test sets up beforehand.
 */
#region

using System.Text;
using Newtonsoft.Json;
using TeamsUpdated.Types;
using TeamsUpdated.Utils;

#endregion

namespace TeamsUpdated.Tests;

public class CheckAndUpdateTests
{
    private const string Statics = "https://statics.teams.cdn.office.net/production-windows-x64/";
    private const string StaticsInt = "https://staticsint.teams.cdn.office.net/production-windows-x64/";

    [Theory]
    [InlineData("prod", "general", Statics + "1.7.00.1111/Teams_windows_x64.exe")]
    [InlineData("life", "ring0", StaticsInt + "1.8.00.1550/Teams_windows_x64.exe")]
    public async Task ConfigLookup_TakesTheVersionFromBuildSettings_AndReturnsTheFilesThatAnswer(string environment, string ring, string url)
    {
        // 16:00 UTC on 1 July is 12:00 in New York (daylight time).
        File.SetLastWriteTimeUtc(Path.Combine(Harness.StubData, new Uri(url).Host + new Uri(url).AbsolutePath),
            new DateTime(2026, 7, 1, 16, 0, 0, DateTimeKind.Utc));

        // The installer's write time is set first because the test expects the UTC time set above
        // to come back as Published 12:00.
        var builds = await DownloadUrl.GetTeamsBuildInfoAsync(environment, ring, "win-x64", "Desktop", "1.0");

        var build = Assert.Single(builds);
        Assert.Equal(url, build.Url);
        // BuildVersion is the second-to-last URL segment: for
        // .../1.7.00.1111/Teams_windows_x64.exe that is 1.7.00.1111.
        Assert.Equal(url.Split('/')[^2], build.BuildVersion);
        Assert.Equal(new DateTime(2026, 7, 1, 12, 0, 0), build.Published);
    }

    [Fact]
    public async Task ConfigLookup_WithoutBuildSettings_IsNull()
    {
        // gcc has no build settings here, so the lookup gives null rather than an empty list.
        Assert.Null(await DownloadUrl.GetTeamsBuildInfoAsync("gcc", "general", "win-x64", "Desktop", "1.0"));
    }

    [Fact]
    public void StandardCheck_InstallsAndUninstallsEachNewBuild_RecordsIt_AndSkipsItNextRun()
    {
        var folder = Harness.NewFolder();
        // Narrowing to prod and general leaves one build to check, and the Verbose console level
        // lets every asserted log line reach the captured output.
        var config = Harness.WriteConfig(folder, new
        {
            OnlyEnvironments = new[] { "prod" }, OnlyRings = new[] { "general" }, ConsoleLogLevel = "Verbose", Smtp = Harness.Smtp()
        });
        const string url = Statics + "1.7.00.1111/Teams_windows_x64.exe";

        var first = Harness.Run(folder, "--config", config);

        Assert.Contains($"BuildVersion = 1.7.00.1111, Published = ", first);
        Assert.Contains("Found package Microsoft.Teams.Classic. Attempting uninstall.", first);
        Assert.Contains("Teams 1.0 update complete!", first);
        // data.json records each checked installer URL, and after one run it holds exactly this
        // one.
        Assert.Equal([url], JsonConvert.DeserializeObject<List<string>>(File.ReadAllText(Path.Combine(folder, "data", "data.json"))));
        // The package state file named by WINGET_STATE must list no such package once the run
        // ends.
        Assert.DoesNotContain("Microsoft.Teams", File.ReadAllText(Environment.GetEnvironmentVariable("WINGET_STATE")!));

        // The second run reads the same data.json, so the build counts as checked and no update
        // starts.
        var second = Harness.Run(folder, "--config", config);

        Assert.Contains("has already been check before", second);
        Assert.DoesNotContain("Starting update", second);
    }

    [Fact]
    public async Task Update_WhenTheInstallerFails_NeedsManualInterventionWithItsNotice()
    {
        // Empty settings load every default, with DataPath in a fresh folder, so the notice file
        // read below belongs to this test.
        var dataPath = Harness.Load(new { });

        // The test expects the installer for build 1.7.00.1112 to fail, which must surface as the
        // manual-intervention exception.
        await Assert.ThrowsAsync<ManualInterventionNeededException>(() => ShouldUpdate.Update(new BuildInfo
        {
            TeamsVersion = "1.0", BuildVersion = "1.7.00.1112", Url = Statics + "1.7.00.1112/Teams_windows_x64.exe"
        }));

        Assert.Contains("Installation failed.", File.ReadAllText(Path.Combine(dataPath, "MANUAL INTERVENTION NEEDED.txt")));
    }

    [Fact]
    public void TryUninstall_OfAPackageNotInstalled_IsFalse()
    {
        // With the package absent, TryUninstall returns false and gives its reason through the out
        // message.
        Assert.False(ShouldUpdate.TryUninstall("Microsoft.Teams.Free", out var message));
        Assert.Equal("Package not found.", message);
    }

    [Fact]
    public async Task ExperimentalScan_FindsABuildAboveTheSavedOne_SavesIt_AndStartsFromItNextTime()
    {
        var dataPath = Harness.Load(new { });
        var buildFile = Path.Combine(dataPath, "win-x64.txt");
        // The saved build 1500 is where the scan starts. It finds 1523 and writes that back, so
        // the next scan starts there.
        File.WriteAllText(buildFile, "1500");

        var builds = await DownloadUrl.GetExperimental("win-x64");

        Assert.Equal([StaticsInt + "1.8.00.1523/Teams_windows_x64.exe"], builds.Select(build => build.Url));
        Assert.Equal("1523", File.ReadAllText(buildFile));

        // The second scan logs at Debug so its startBuild line is captured. CaptureConsole then
        // resets console logging to Info.
        var output = await Harness.CaptureConsole(() =>
        {
            LogUtil.Init(true, false, "log.txt", LogLevel.Debug, LogLevel.Debug);
            return DownloadUrl.GetExperimental("win-x64");
        });

        Assert.Contains($"Read startBuild=1523 from {buildFile}", output);
    }

    [Fact]
    public async Task ExperimentalScan_OfAnUnsupportedPlatform_NeedsManualIntervention()
    {
        Harness.Load(new { });

        // win-arm64 is expected to be refused with ManualInterventionNeededException rather than
        // scanned.
        await Assert.ThrowsAsync<ManualInterventionNeededException>(() => DownloadUrl.GetExperimental("win-arm64"));
    }

    [Fact]
    public void Loop_RepeatsTheChecksAtItsInterval()
    {
        var folder = Harness.NewFolder();
        // gcc with general finds no build, so each run ends quickly. An interval of 0.005 minutes
        // is 0.3 seconds between runs.
        var config = Harness.WriteConfig(folder, new
        {
            OnlyEnvironments = new[] { "gcc" }, OnlyRings = new[] { "general" }, Loop = true, MinutesInterval = 0.005
        });
        var output = new StringBuilder();

        using var program = Harness.Start(folder, output, "--config", config);
        // Polls every 100 ms for up to 300 tries, about 30 seconds, and stops once the header has
        // appeared twice. A looping program does not exit, so it is killed.
        for (var i = 0; i < 300 && Count(output, "STARTING NEW CHECKS") < 2; i++)
            Thread.Sleep(100);
        program.Kill();

        Assert.Equal(2, Count(output, "STARTING NEW CHECKS"));
        Assert.Contains("Waiting 0.005 minutes before doing the next run...", output.ToString());
    }

    private static int Count(StringBuilder output, string text)
    {
        // The lock matches the one Harness.Start takes while appending lines from another thread.
        // Splitting yields one more piece than there are matches: "a X b X" gives three pieces, so
        // the count is two.
        lock (output)
            return output.ToString().Split(text).Length - 1;
    }
}
