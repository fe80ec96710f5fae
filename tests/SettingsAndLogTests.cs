/*
 * Checks how settings and logging are loaded. The tests cover each config key read from a file
 * named on the command line, the defaults for keys left out, failure on a broken file, a missing
 * file or a bad argument, and the separate level filters of the console and the file log. Most run
 * ConfigUtil and LogUtil in-process, and the missing-config case starts the program through
 * Harness.
 */
#region

using TeamsUpdated.Utils;

#endregion

namespace TeamsUpdated.Tests;

public class SettingsAndLogTests
{
    [Fact]
    public void Settings_ComeFromTheFileNamedOnTheCommandLine()
    {
        var folder = Harness.NewFolder();
        // Every key gets a non-default value, so each assertion proves that key was read. DataPath
        // is given, so WriteConfig keeps elsewhere instead of its folder/data default.
        var path = Harness.WriteConfig(folder, new
        {
            Platform = "win-x86", IsClassic = true, IsExperimental = true, DataPath = "elsewhere",
            AvoidRings = new[] { "ring3" }, AvoidEnvironments = new[] { "dod" }, OnlyRings = new[] { "general" },
            OnlyEnvironments = new[] { "prod" }, ConsoleLog = false, FileLog = false, ConsoleLogLevel = "warn",
            FileLogLevel = "Error", Loop = true, MinutesInterval = 0.5, TenantId = "T", ObjectId = "O", Smtp = Harness.Smtp(25)
        });

        Assert.True(ConfigUtil.LoadFromArgs(["--config", path, "--test-email"]));
        Assert.True(ConfigUtil.LoadConfig());

        Assert.Equal(("win-x86", true, true, "elsewhere"), (ConfigUtil.Platform, ConfigUtil.IsClassic, ConfigUtil.IsExperimental, ConfigUtil.DataPath));
        Assert.Equal(["ring3"], ConfigUtil.AvoidRings);
        Assert.Equal(["dod"], ConfigUtil.AvoidEnvironments);
        Assert.Equal(["general"], ConfigUtil.OnlyRings!);
        Assert.Equal(["prod"], ConfigUtil.OnlyEnvironments!);
        // The file says lower-case warn, and it still parses to Warn because LoadConfig parses
        // levels ignoring case.
        Assert.Equal((false, false, LogLevel.Warn, LogLevel.Error), (ConfigUtil.ConsoleLog, ConfigUtil.FileLog, ConfigUtil.ConsoleLogLevel, ConfigUtil.FileLogLevel));
        // TestEmail comes from the --test-email argument, not from the file.
        Assert.Equal((true, 0.5, "T", "O", true), (ConfigUtil.Loop, ConfigUtil.MinutesInterval, ConfigUtil.TenantId, ConfigUtil.ObjectId, ConfigUtil.TestEmail));
        Assert.Equal(("127.0.0.1", 25, "admin@localhost"), (ConfigUtil.Smtp!.Host, ConfigUtil.Smtp.Port, ConfigUtil.Smtp.Recipients.Single()));
    }

    [Fact]
    public void KeysLeftOut_LeaveOnlyListsNullAndAvoidListsEmpty()
    {
        Harness.Load(new { });

        // The Only lists have no default, so leaving them out gives null, while the Avoid lists
        // default to empty. TestEmail is false because LoadFromArgs resets it on each call.
        Assert.Null(ConfigUtil.OnlyRings);
        Assert.Null(ConfigUtil.OnlyEnvironments);
        Assert.Empty(ConfigUtil.AvoidRings);
        Assert.Empty(ConfigUtil.AvoidEnvironments);
        Assert.Null(ConfigUtil.Smtp);
        Assert.False(ConfigUtil.TestEmail);
    }

    [Theory]
    [InlineData("{ \"Platform\": ")]
    [InlineData("{ \"ConsoleLogLevel\": \"Loud\" }")]
    public void BrokenFile_FailsTheLoad(string content)
    {
        // The first content is cut-off JSON that fails to parse. The second parses, but Loud is no
        // LogLevel, so Enum.Parse throws. LoadConfig catches either and returns false.
        var path = Path.Combine(Harness.NewFolder(), "config.json");
        File.WriteAllText(path, content);

        Assert.True(ConfigUtil.LoadFromArgs(["-c", path]));
        Assert.False(ConfigUtil.LoadConfig());
    }

    [Fact]
    public void Start_WithAMissingConfig_FailsToLoad()
    {
        // The program runs in a new, empty folder, so the relative missing.json cannot be found
        // there.
        var output = Harness.Run(Harness.NewFolder(), "--config", "missing.json");

        Assert.Contains("Failed to load configuration", output);
        Assert.DoesNotContain("STARTING NEW CHECKS", output);
    }

    [Theory]
    [InlineData("--unknown")]
    [InlineData("--config")]
    public async Task AnUnknownOrIncompleteArgument_PrintsUsageAndStops(string argument)
    {
        var output = await Harness.CaptureConsole(() =>
        {
            // A --config with nothing after it fails the i + 1 < args.Length guard and falls to
            // the default case, just as an unknown argument does.
            Assert.False(ConfigUtil.LoadFromArgs([argument]));
            return Task.CompletedTask;
        });

        Assert.Contains("Usage:", output);
    }

    [Fact]
    public async Task LogLevels_FilterTheConsoleAndTheFileEachOnItsOwn()
    {
        var file = Path.Combine(Harness.NewFolder(), "logs", "log.txt");

        var output = await Harness.CaptureConsole(() =>
        {
            // With the console at Warn and the file at Debug, the Verbose entry goes nowhere,
            // Debug goes only to the file and Critical goes to both. After the second Init the
            // console is off and the file needs Error, so the Warn entry goes nowhere.
            LogUtil.Init(true, true, file, LogLevel.Warn, LogLevel.Debug);
            LogUtil.Verbose("verbose entry");
            LogUtil.Debug("debug entry");
            LogUtil.Critical("critical entry");
            LogUtil.Init(false, true, file, LogLevel.Verbose, LogLevel.Error);
            LogUtil.Warn("warning entry");
            return Task.CompletedTask;
        });

        Assert.Equal(["critical entry"], Messages(output));
        Assert.Equal(["debug entry", "critical entry"], Messages(File.ReadAllText(file)));
    }

    /// <summary>
    /// Keeps the text after the last "] ": a line "[time] [Critical] critical entry" gives
    /// "critical entry".
    /// </summary>
    private static string[] Messages(string log) =>
        log.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => line.Split("] ").Last().Trim()).ToArray();
}
