/*
 * Drives one or more runs that collect Teams installer builds and hand them to ShouldUpdate for
 * installation. Main loads arguments, config and logging in that order, handles a test-email mode,
 * prints platform and environment warnings, and will not start while a manual-intervention file
 * sits in the data folder. Each run gathers BuildInfo entries in one of two ways: from the
 * experimental source per Windows architecture, or by walking every version, environment and ring
 * combination. RunUpdates then drops URLs already recorded and installs the rest in order. Any
 * update failure reaches Main as ManualInterventionNeededException and propagates out of it.
 */
using Newtonsoft.Json;
using System.Diagnostics;
using System.IO;
using TeamsUpdated.Types;
using TeamsUpdated.Utils;

namespace TeamsUpdated;

internal class Program
{
    /// <summary>
    /// Order matters: arguments, then config, then logging, since LogUtil.Init takes its sinks,
    /// levels and the log.txt path under DataPath from ConfigUtil.
    /// </summary>
    private static async Task Main(string[] args)
    {
        const string MANUAL_INTERVENTION_FILE_NAME = "MANUAL INTERVENTION NEEDED.txt";

        // A false result ends the program without any message from this method.
        if (!ConfigUtil.LoadFromArgs(args))
            return;

        if (!ConfigUtil.LoadConfig())
        {
            LogUtil.Error($"Failed to load configuration. Please check the config.json file.");
            return;
        }



        LogUtil.Init(
            ConfigUtil.ConsoleLog,
            ConfigUtil.FileLog,
            Path.Combine(ConfigUtil.DataPath, "log.txt"),
            ConfigUtil.ConsoleLogLevel,
            ConfigUtil.FileLogLevel
            );

        LogUtil.Verbose($"Started with: ");
        LogUtil.Verbose($"\tPlatform: {ConfigUtil.Platform}");
        LogUtil.Verbose($"\tClassic checks only: {ConfigUtil.IsClassic}");
        LogUtil.Verbose($"\tExperimental checks only: {ConfigUtil.IsExperimental}");
        LogUtil.Verbose($"\tDataPath: {ConfigUtil.DataPath}");
        // Joins entries with ", ", so a list holding a and b prints "a, b"; the Count guard is
        // needed because Aggregate without a seed throws on an empty list.
        LogUtil.Verbose($"\tAvoid rings: {(ConfigUtil.AvoidRings.Count == 0 ? "" : ConfigUtil.AvoidRings.Aggregate((c, n) => c + ", " + n))}");
        LogUtil.Verbose($"\tAvoid environments: {(ConfigUtil.AvoidEnvironments.Count == 0 ? "" : ConfigUtil.AvoidEnvironments.Aggregate((c, n) => c + ", " + n))}");
        LogUtil.Verbose($"\tOnly rings: {(ConfigUtil.OnlyRings == null ? "" : ConfigUtil.OnlyRings.Aggregate((c, n) => c + ", " + n))}");
        LogUtil.Verbose($"\tOnly environments: {(ConfigUtil.OnlyEnvironments == null ? "" : ConfigUtil.OnlyEnvironments.Aggregate((c, n) => c + ", " + n))}");
        LogUtil.Verbose($"\tConsole Log ({ConfigUtil.ConsoleLog}) Level: {ConfigUtil.ConsoleLogLevel}");
        LogUtil.Verbose($"\tFile Log ({ConfigUtil.FileLog}) Level: {ConfigUtil.FileLogLevel}");
        LogUtil.Verbose($"\tLoop: {ConfigUtil.Loop}");
        LogUtil.Verbose($"\tMinutes Interval: {ConfigUtil.MinutesInterval}");
        LogUtil.Verbose($"\tMinutes Interval: {ConfigUtil.MinutesInterval}");
        LogUtil.Verbose($"\tTenant ID: {ConfigUtil.TenantId}");
        LogUtil.Verbose($"\tObject ID: {ConfigUtil.ObjectId}");
        LogUtil.Verbose($"\tTest email: {ConfigUtil.TestEmail}");

        // Test-email mode sends one message and exits before any warnings, data-folder setup or
        // checks run.
        if (ConfigUtil.TestEmail)
        {
            if (EmailerUtil.Send(testMail: true))
                LogUtil.Info("Test email sent successfully!");
            else
                LogUtil.Error("Failed to send test email.");

            return; //End
        }

        // Only these two platform strings get a warning, each followed by a three second pause so
        // it can be read; any other value passes straight on.
        switch (ConfigUtil.Platform)
        {
            case "win-arm64":
                LogUtil.Warn("WARNING: Windows arm systems are untested with this script. Take caution.");
                await Task.Delay(TimeSpan.FromSeconds(3));
                break;
            case "osx-x64 + osx-arm64":
                LogUtil.Warn("WARNING: This script was not made to work with osx. This will very likely break.");
                await Task.Delay(TimeSpan.FromSeconds(3));
                break;
        }

        // Warns when dod or gcchigh would be checked, meaning not in AvoidEnvironments and either
        // in OnlyEnvironments or OnlyEnvironments is null, which Start treats as every
        // environment.
        if ((!ConfigUtil.AvoidEnvironments.Contains("dod") && (ConfigUtil.OnlyEnvironments?.Contains("dod") ?? true)) || 
            (!ConfigUtil.AvoidEnvironments.Contains("gcchigh") && (ConfigUtil.OnlyEnvironments?.Contains("gcchigh") ?? true)))
        {
            LogUtil.Warn("WARNING: dod and gcc_high URLs typically time out with this script." +
                " Avoiding those environments is " + $" strongly recommended.");
            await Task.Delay(TimeSpan.FromSeconds(3));
        }

        if (!Directory.Exists(ConfigUtil.DataPath))
        {
            Directory.CreateDirectory(ConfigUtil.DataPath);
        }

        // While this file exists in DataPath no checks run at all; it has to be removed by hand
        // after resolving the problem.
        if (File.Exists(Path.Combine(ConfigUtil.DataPath, MANUAL_INTERVENTION_FILE_NAME)))
        {
            Console.WriteLine($"Last manual intervention message was never deleted. Please resolve the issue and delete the manual intervention file before running again.");
            await Task.Delay(TimeSpan.FromSeconds(5));
            return;
        }

        if (ConfigUtil.Loop)
            LogUtil.Info($"Repeating runs every {ConfigUtil.MinutesInterval} minutes!");

        // The body runs at least once; with Loop off the break below ends it after one run,
        // otherwise it sleeps MinutesInterval minutes between runs.
        do
        {
            LogUtil.Info($"---------------------------------------------------");

            LogUtil.Info($"STARTING NEW CHECKS ({DateTime.Now})");

            LogUtil.Info($"---------------------------------------------------");

            // Experimental mode replaces the ring and environment walk rather than adding to it.
            if (ConfigUtil.IsExperimental)
            {
                await StartExperimental();
            }
            else
            {
                await Start();
            }

            LogUtil.Info($"---------------------------------------------");

            LogUtil.Info($"END OF CHECKS ({DateTime.Now}).");

            // Adds the interval as ticks: 30 minutes gives 30 × 60 × 10,000,000 = 18,000,000,000
            // ticks, so a run ending at 10:00 reports 10:30.
            if (ConfigUtil.Loop)
                LogUtil.Info($" Next checks at {new DateTime(DateTime.Now.Ticks + (long)(ConfigUtil.MinutesInterval * 60.0 * TimeSpan.TicksPerSecond))}.");

            LogUtil.Info($"---------------------------------------------");

            if (!ConfigUtil.Loop)
                break;

            LogUtil.Info($"Waiting {ConfigUtil.MinutesInterval} minutes before doing the next run...");

            await Task.Delay(TimeSpan.FromMinutes(ConfigUtil.MinutesInterval));

        } while (ConfigUtil.Loop);

        LogUtil.Info($"----------------");

        LogUtil.Info($"Execution ended!");

        LogUtil.Info($"----------------");

        await Task.Delay(TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// Platform is tested by substring, so a value naming both win-x64 and win-x86 fetches both
    /// lists, and any other platform yields an empty list that RunUpdates still processes.
    /// </summary>
    private static async Task StartExperimental()
    {
        List<BuildInfo> updates = [];

        if (ConfigUtil.Platform.Contains("win-x64"))
        {
            updates.AddRange(await DownloadUrl.GetExperimental("win-x64"));
        }

        if (ConfigUtil.Platform.Contains("win-x86"))
        {
            updates.AddRange(await DownloadUrl.GetExperimental("win-x86"));
        }

        await RunUpdates(updates);
    }

    private static async Task Start()
    {
        List<BuildInfo> updates = [];

        // A null Only list means every enum member, lowercased to match the strings sent to
        // DownloadUrl and compared with the Avoid lists.
        var rings = ConfigUtil.OnlyRings ?? Enum.GetNames(typeof(TeamsRing)).Select(x => x.ToLower()).ToList();

        var envs = ConfigUtil.OnlyEnvironments ?? Enum.GetNames(typeof(TeamsEnvironment)).Select(x => x.ToLower()).ToList();

        // Turns each TeamsVersion name into a version string by lowercasing, turning underscores
        // into dots and dropping the first character, so a name shaped like V1_0 becomes 1.0, the
        // only value IsClassic keeps.
        var versions = Enum.GetNames(typeof(TeamsVersion)).Select(x => x.ToLower().Replace('_', '.').Remove(0, 1));

        if (ConfigUtil.IsClassic)
            versions = versions.Where(x => x == "1.0");

        foreach (var version in versions)
        {
            foreach (var environment in envs)
            {
                // Avoid lists win over Only lists: an environment or ring listed in both is
                // skipped.
                if (ConfigUtil.AvoidEnvironments.Contains(environment))
                {
                    LogUtil.Info($"Avoiding environment check {environment}.");
                    continue; //Skip this environment
                }

                foreach (var ring in rings)
                {

                    if (ConfigUtil.AvoidRings.Contains(ring))
                    {
                        LogUtil.Info($"Avoiding ring check {ring}.");
                        continue; //Skip this ring
                    }

                    LogUtil.Debug($"Running check for Teams {version} on environment: {environment}; ring: {ring}");

                    var updateInfo = await DownloadUrl.GetTeamsBuildInfoAsync(environment, ring,
                        ConfigUtil.Platform, "Desktop", version, ConfigUtil.IsClassic,
                        ConfigUtil.TenantId, ConfigUtil.ObjectId);

                    if (updateInfo == null) continue;
                    // Keeps only entries whose URL is not yet collected, so an installer returned
                    // for several rings or environments is added once and logged only when
                    // something new appears.
                    var newUpdate = updateInfo.Where(x => updates.All(y => y.Url != x.Url)).ToArray();

                    if (newUpdate.Length == 0)
                        continue;

                    LogUtil.Info($"Adding {newUpdate.Length} new check(s) for Teams {version} on environment: {environment}; ring: {ring}.");

                    updates.AddRange(newUpdate);
                }
            }
        }

        // The earlier filter does not compare entries of one response with each other, so
        // DistinctBy removes duplicates that arrived together.
        updates = updates.DistinctBy(x => x.Url).ToList();

        await RunUpdates(updates);
    }

    /// <summary>
    /// Logs the full list, drops URLs already in data.json through ShouldUpdate.Check, then
    /// installs the rest one by one; the first failure leaves the loop and the remaining builds are
    /// not attempted in this run.
    /// </summary>
    private static async Task RunUpdates(List<BuildInfo> updates)
    {
        LogUtil.Info($"----------");
        LogUtil.Info($"Will now perform checks on the following list: ");

        foreach (var update in updates)
            LogUtil.Info($"\t{update}");

        LogUtil.Info($"----------");

        LogUtil.Info($"Filtering for previously completed checks...");
        updates = updates.Where(ShouldUpdate.Check).ToList();
        LogUtil.Info($"----------");

        LogUtil.Info($"Running updates for: ");
        foreach (var update in updates)
            LogUtil.Info($"\t{update}");
        LogUtil.Info($"----------");

        foreach (var version in updates)
        {
            try
            {
                LogUtil.Info($"Starting update for Teams V{version.TeamsVersion} {version.BuildVersion}");
                await ShouldUpdate.Update(version);
            } catch (ManualInterventionNeededException)
            {
                throw;
            } catch(Exception ex)
            {
                LogUtil.Verbose(ex.ToString());
                LogUtil.Verbose(version.ToString());
                throw new ManualInterventionNeededException("An unexpected error occured during an update!\n" + ex.Message);
            }
        }
    }
}
