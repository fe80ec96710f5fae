/*
 * Finds downloadable Microsoft Teams installers by asking a Teams configuration service for the
 * latest version number and then probing CDN URLs with HEAD requests. GetTeamsBuildInfoAsync picks
 * a config host from the environment and asks GetFileMetadata for the config id and the candidate
 * CDN folders and file names. It then reads the version out of the BuildSettings JSON and passes
 * each folder and file pair to CheckUrl, which returns a BuildInfo only when the URL answers with
 * success. GetExperimental skips the config service and probes a window of build numbers instead,
 * keeping its starting point in a per-platform text file under ConfigUtil.DataPath. All HTTP
 * traffic goes through one shared static HttpClient, which DownloadUpdate also uses to save a
 * found installer into the temp directory.
 */
using Newtonsoft.Json;
using TeamsUpdated.Types;
using TeamsUpdated.Utils;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace TeamsUpdated
{
    /// <summary>
    /// Utility class for retrieving Microsoft Teams installer download URLs and versions.
    /// </summary>
    public class DownloadUrl
    {
        /// <summary>
        /// Shared by every request in this class so connections are reused; a request that exceeds
        /// its timeout surfaces as TaskCanceledException, which the retry loop in
        /// GetTeamsBuildInfoAsync catches and counts as a failed attempt.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();


        //This method is old. It always downloads the latest build, but is the last build that looks like it's still available.
        public static async Task<List<BuildInfo>> GetExperimental(
            string platform)
        {
            //Variables
            int startBuild;
            // Text file holding the last build number found for this platform; it is both where
            // the scan starts and where each hit is written back.
            string buildFile;
            string versionPrefix;

            string ring;
            string[] fileNames;
            // Only this statics host is probed by the scan, never the public one used by
            // GetTeamsBuildInfoAsync for general rings.
            string staticsUrl = "https://staticsint.teams.cdn.office.net";

            // Gets one entry per URL that answered a HEAD with success, so a single build can
            // appear up to three times, once per file name.
            List<BuildInfo> results = new List<BuildInfo>();


            // Any platform other than win-x64 or win-x86 throws here, before the build file is
            // created or read.
            switch (platform)
            {
                case "win-x64":
                    ring = "production-windows-x64";
                    //Format of successful URL: https://staticsint.teams.cdn.office.net/production-windows-x64/1.8.00.<build-number>/Teams_windows_x64.<exe/msi/msix>
                    versionPrefix = "1.8.00.";
                    buildFile = Path.Combine(ConfigUtil.DataPath, platform + ".txt");
                    fileNames = new[] { "Teams_windows_x64.exe", "Teams_windows_x64.msi", "Teams_windows_x64.msix" };
                    break;

                case "win-x86":
                    ring = "production-windows";
                    versionPrefix = "1.8.00.";
                    buildFile = Path.Combine(ConfigUtil.DataPath, platform + ".txt");
                    fileNames = new[] { "Teams_windows.exe", "Teams_windows.msi", "Teams_windows.msix" };
                    break;

                default:
                    throw new ManualInterventionNeededException($"Unsupported platform: {platform}. Please check the platform name.");
            }

            // Creating an empty file lets the read below succeed; the empty content then makes
            // TryParse fail, which leaves startBuild at 0.
            if (!File.Exists(buildFile))
            {
                //Create file if it doesn't exist
                File.CreateText(buildFile).Dispose();
            }


            // A failed parse is not treated as an error: startBuild becomes 0, so a new or
            // unreadable file starts the scan at build 0.
            int.TryParse((await File.ReadAllTextAsync(buildFile)).Trim(), out startBuild);
            LogUtil.Debug($"Read startBuild={startBuild} from {buildFile}");

            // Scan a fixed window above startBuild.
            int endBuild = startBuild + 384;


            // The bounds are inclusive, giving 385 candidates; with startBuild 1200 the loop runs
            // from 1200 through 1584.
            for (int build = startBuild; build <= endBuild; build++)
            {
                string buildStr = build.ToString();

                // Keeps only numbers of three or more digits whose tens digit is 0 to 4 and that
                // do not end in 00. For example 1234 is probed, 1256 is skipped (tens digit 5),
                // 1300 is skipped (ends in 00) and 45 is skipped (too short), so builds 0 to 99
                // are never probed.
                if (!Regex.IsMatch(buildStr, @"^\d+[0-4][0-9]$") || Regex.IsMatch(buildStr, @"^\d+00$"))
                    continue;

                // Every file name is tried for each kept build, one request at a time, so a full
                // window costs three sequential HEAD requests per kept number.
                foreach (string file in fileNames)
                {
                    // Example: build 1234 on win-x64 gives
                    // .../production-windows-x64/1.8.00.1234/Teams_windows_x64.exe under the
                    // statics host.
                    string url = $"{staticsUrl}/{ring}/{versionPrefix}{build}/{file}";

                    // HEAD checks that the file exists and returns its headers without downloading
                    // the installer body.
                    using var req = new HttpRequestMessage(HttpMethod.Head, url);

                    // A network error on one URL is logged and the scan moves on to the next file
                    // instead of ending the whole window.
                    try
                    {
                        LogUtil.Verbose($"Checking URL: {url}");
                        using var resp = await Client.SendAsync(req);

                        // The scan ascends, so after the loop the build file holds the highest
                        // build that answered; the write runs on every hit, so a build found under
                        // several file names is written several times.
                        if (resp.IsSuccessStatusCode)
                        {
                            //Save the found build so the next run starts from it
                            await File.WriteAllTextAsync(buildFile, buildStr);
                            LogUtil.Info($"Found valid build: {buildStr} at {url}");
                            // Last-Modified is formatted to text and parsed back; when the header
                            // is missing or does not parse, the published time stays at the
                            // current UTC time.
                            string modifiedDate = resp.Content.Headers.LastModified?.ToString();
                            DateTime publishedDateValue = DateTime.UtcNow;

                            if (!string.IsNullOrEmpty(modifiedDate) && DateTime.TryParse(modifiedDate, out var parsedDate))
                            {
                                try
                                {
                                    // Interpret the Microsoft date as UTC
                                    DateTime utcTime = parsedDate.ToUniversalTime();
                                    // Eastern Standard Time is a Windows time zone id; if the
                                    // lookup or conversion throws, the catch below falls back to
                                    // the parsed value in local time.
                                    TimeZoneInfo etZone = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
                                    publishedDateValue = TimeZoneInfo.ConvertTimeFromUtc(utcTime, etZone);
                                }
                                catch
                                {
                                    // fallback: set as local
                                    publishedDateValue = parsedDate.ToLocalTime();
                                }
                            }

                            // TeamsVersion is fixed at "1.0" for both platforms, and Url is the
                            // exact URL that answered the HEAD request.
                            results.Add(new BuildInfo
                            {
                                TeamsVersion = "1.0",
                                BuildVersion = buildStr,
                                Published = publishedDateValue,
                                Url = url
                            });
                        }
                        else
                        {
                            LogUtil.Verbose($"HEAD request to {url} returned {resp.StatusCode}");
                        }
                    }
                    catch (Exception ex)
                    {
                        LogUtil.Warn($"Error checking {url}: {ex.Message}");
                    }
                }
            }

            LogUtil.Info($"GetExperimental completed for platform: {platform}, found {results.Count} builds.");
            return results;
        }

        // Queries the Teams configuration endpoint to resolve download URLs and version info for various client/platform combinations.
        public static async Task<List<BuildInfo>> GetTeamsBuildInfoAsync(string environment, string ring, string platform, string clientType, string version, bool isClassic = false, string tenantId = null, string objectId = null)
        {
            // Returns null when the inputs map to no config id, when the response lacks
            // BuildSettings, when no version is found, or after every attempt fails; otherwise it
            // returns a list, which is empty if no candidate URL answered.
            List<BuildInfo> results = new List<BuildInfo>();

            //Changed these to lower case just in case. The values from the VBS script were all lower case. Just in case there is a case difference in the future.
            tenantId = tenantId?.ToLowerInvariant();
            objectId = objectId?.ToLowerInvariant();

            string configUrl;

            // The host is chosen from the environment as passed in, before the rewrites below
            // change the environment and ring sent in the query; dev, gcc, prod and life share one
            // host, and any other value throws ArgumentException.
            switch (environment)
            {
                case "dev":
                case "gcc":
                case "prod":
                case "life":
                    configUrl ="https://config.teams.microsoft.com";
                    break;
                case "gcchigh":
                    configUrl = "https://config.ecs.gov.teams.microsoft.us";
                    break;
                case "dod":
                    configUrl = "https://config.ecs.dod.teams.microsoft.us";
                    break;
                case "gallatin":
                    configUrl = "https://mooncake.config.teams.microsoft.com";
                    break;
                default:
                    throw new ArgumentException("Invalid environment");
            }


            // True only for the life environment on ring0 or ring0_s.
            bool isDev = environment == "life" && (ring == "ring0" || ring == "ring0_s");

            //For desktop version 2.0 with environnment "life" only use prod
            if (isDev && version == "2.0" && clientType == "Desktop")
            {
                // Only the environment value sent in the query changes; the host picked above
                // stays as it was, and for life it is already the shared host.
                environment = "prod";
            }

            // For this Gallatin classic Mac desktop query, the environment and ring sent become
            // prod and general_gcc, but the request still goes to the Gallatin host chosen above.
            if (environment == "gallatin" && ring == "general" && platform == "osx-x64 + osx-arm64" && version == "1.0" && clientType == "Desktop")
            {
                environment = "prod";
                ring = "general_gcc";
            }

            // Insider rings use the internal statics endpoint
            string staticsUrl = (ring == "ring0" || ring == "ring0_s" || ring == "ring1") && clientType != "Xbox"
                ? "https://staticsint.teams.cdn.office.net"
                : "https://statics.teams.cdn.office.net";


            // Runs after the statics host is chosen, and Xbox always gets the public host, so this
            // rewrite only affects GetFileMetadata and the config query; with ring0 a 2.0 query
            // uses config id 49 instead of 48.
            if (clientType == "Xbox" && ring == "ring0_s")
            {
                ring = "ring0";
            }


            // Determine file metadata based on parameters
            var (filePath, possiblePaths) = GetFileMetadata(platform, clientType, version, ring, isClassic);

            // GetFileMetadata leaves the id null for combinations it does not handle, such as
            // version 1.0 with a non-Desktop client; these return null without any network call.
            if (string.IsNullOrWhiteSpace(filePath))
            {
                LogUtil.Info("Could not resolve build information for input parameters.");
                return null;
            }


            string buildVersion = null;

            configUrl += $"/config/v1/MicrosoftTeams/{filePath}_1.0.0.0" +
                         $"?environment={environment}&audienceGroup={ring}&teamsRing={ring}&agent=TeamsBuilds";

            //Add tenantId and objectId if provided
            if (!string.IsNullOrEmpty(tenantId) && !string.IsNullOrEmpty(objectId))
            {
                configUrl += $"&id={objectId}&tenantId={tenantId}";
            }


            // The loop allows eleven attempts, counted 0 through 10. Timeouts and other exceptions
            // both count an attempt and loop again without delay, while the null returns inside
            // the try (missing BuildSettings or version) end the method at once without retrying.
            int attempts = 0;
            dynamic builds = null;


            while (attempts <= 10) // try up to 11 times
            {
                try
                {
                    // Cleared at the start of each attempt so URLs added before an earlier attempt
                    // failed are not returned twice.
                    results.Clear();
                    LogUtil.Verbose("Attempting get from " + configUrl);

                    using var response = await Client.GetAsync(configUrl);
                    // A non-success status throws here and reaches the general catch below, so it
                    // is retried like any other error.
                    response.EnsureSuccessStatusCode();

                    // Parse response
                    dynamic json = JsonConvert.DeserializeObject(await response.Content.ReadAsStringAsync());
                    if (json == null)
                    {
                        throw new Exception("Null response from:\n" + configUrl);
                    }

                    // Kept outside the loop so the error handler can log whatever BuildSettings
                    // held on the failed attempt.
                    builds = json.BuildSettings;

                    if (builds == null)
                    {
                        LogUtil.Warn($"Could not get BuildSettings from a request to {configUrl}.");
                        LogUtil.Verbose($"\tResponse content form config url: {json}");
                        LogUtil.Verbose($"\tResponse code: {response.StatusCode}");
                        return null;
                    }

                    // The version comes from a different BuildSettings branch per Teams version
                    // and client. Every Windows platform of 1.0 Desktop reads the windows64 entry,
                    // and 2.0 reads the x64 entry of WebView2 or GamebarWidget whatever the
                    // platform. Version 2.1 reads WebView2Canary, and any combination not listed
                    // leaves buildVersion null.
                    LogUtil.Verbose("Version: " + version);
                    LogUtil.Verbose("Client type: " + clientType);
                    // Determine version based on platform and other attributes


                    if (version == "1.0" && clientType == "Desktop")
                    {
                        // Teams 1.0 - Classic
                        buildVersion = platform switch
                        {
                            //Windows and MacOS
                            "win-x64-win-x86" or "win-x86" or "win-arm64" or "win-x64" => builds.Desktop?.windows64?.latestVersion,
                            "osx-x64 + osx-arm64" => builds.Desktop?.osx?.latestVersion,

                            _ => null
                        };
                    }
                    else if (version == "2.0")
                    {
                        if (clientType == "Desktop")
                        {
                            // Teams 2.0 - New Teams
                            buildVersion = builds.WebView2?.x64?.latestVersion;
                        }
                        else if (clientType == "Xbox")
                        {
                            buildVersion = builds.GamebarWidget?.x64?.latestVersion;
                        }
                    }
                    else if (version == "2.1")
                    {
                        if (clientType == "Desktop")
                        {
                            buildVersion = platform switch
                            {
                                "osx-x64 + osx-arm64" => builds.WebView2Canary?.macOS?.latestVersion,
                                _ => builds.WebView2Canary?.x64?.latestVersion
                            };
                        }
                        else if (clientType == "Rooms")
                        {
                            // Prefers the MTRW entry and falls back to the plain x64
                            // WebView2Canary entry when MTRW or its version is missing.
                            buildVersion = builds.WebView2Canary?.MTRW?.x64?.latestVersion ?? builds.WebView2Canary?.x64?.latestVersion;
                        }
                    }

                    // A missing version is not retried: the method returns null immediately.
                    if (string.IsNullOrWhiteSpace(buildVersion))
                    {
                        LogUtil.Warn($"No version found for Teams {version} {clientType} {platform} on {ring} {environment}.");
                        return null;
                    }

                    // Each folder and file name pair is probed in turn, and every one that answers
                    // is added, so several URLs sharing one build version can be returned; an
                    // exception from CheckUrl abandons this attempt and the loop starts over with
                    // cleared results.
                    LogUtil.Debug($"Checking {possiblePaths.Sum(x => x.Value.Count)} possible paths.");
                    foreach ((string file_path, List<string> file_names) in possiblePaths)
                    {
                        foreach (string file_name in file_names)
                        {
                            BuildInfo found = await CheckUrl(version, staticsUrl, file_path, buildVersion, file_name);
                            if (found != null)
                            {
                                results.Add(found);
                            }
                        }
                    }

                    return results;
                }
                catch (TaskCanceledException)
                {
                    LogUtil.Verbose("Attempting to get url from config route failed due to time out. Trying again.");
                    attempts++;
                    continue;
                }

                catch (Exception e)
                {
                    // Logged at error level, then the attempt is counted and the loop tries again
                    // immediately.
                    LogUtil.Error($"An unexpected error occured. Please contact an admin for support to make sure checks aren't being skipped.");
                    LogUtil.Error($"\tError string: {e}");
                    LogUtil.Error($"\tConfig URL: {configUrl}");
                    LogUtil.Error($"\tBuilds response data: {builds}");
                    attempts++;
                }
            }

            LogUtil.Warn("Failed to retrieve Teams build information after multiple attempts.");
            return null;
        }


        /// <summary>
        /// Probes one URL made of statics host, folder, version and file name with a HEAD request.
        /// Returns null for a non-success status, and otherwise a BuildInfo whose Published time is
        /// the Last-Modified header converted to Eastern time. Network errors and time zone
        /// failures are not caught here and reach the caller's retry loop.
        /// </summary>
        private static async Task<BuildInfo> CheckUrl(string version, string staticsUrl,
                string filePath, string buildVersion, string fileName)
        {
            LogUtil.Verbose($"Attempting: {staticsUrl}/{filePath}/{buildVersion}/{fileName}");
            // Example: version 1.2.3, folder production-windows-x64 and file MSTeams-x64.msix give
            // .../production-windows-x64/1.2.3/MSTeams-x64.msix under the statics host.
            string finalUrl = $"{staticsUrl}/{filePath}/{buildVersion}/{fileName}";

            using (var headRequest = new HttpRequestMessage(HttpMethod.Head, finalUrl))
            {

                using var headResponse = await Client.SendAsync(headRequest);
                if (!headResponse.IsSuccessStatusCode)
                {
                    LogUtil.Verbose("URL check failed with " + headResponse.StatusCode + ".");
                    return null; // Build not exist. Try next possible filename/build
                }

                LogUtil.Verbose("Got a response from the URL.");
                // With no Last-Modified header, an empty string is parsed and throws a
                // FormatException, which is handled by the caller's retry loop.
                DateTime publishedDate = DateTime.Parse(headResponse.Content.Headers.LastModified?.ToString() ?? "", null,
                    System.Globalization.DateTimeStyles.AdjustToUniversal);
                // Unlike GetExperimental there is no fallback here, so a failed lookup of this
                // Windows time zone id throws to the caller.
                TimeZoneInfo etZone = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
                publishedDate = TimeZoneInfo.ConvertTimeFromUtc(publishedDate, etZone);

                // Try get enough useful information
                return new BuildInfo
                {
                    TeamsVersion = version,
                    BuildVersion = buildVersion,
                    Published = publishedDate,
                    Url = finalUrl
                };
            }

        }

        /// <summary>
        /// Starts PowerShell with a fixed script path and fixed arguments and returns at once; it
        /// neither waits for the process nor reads its output, and nothing comes back to the
        /// caller.
        /// </summary>
        public static void CheckFromPowershell()
        {
            string scriptPath = @"C:\Users\Zenravex\source\repos\TeamsUpdated\TeamsUpdated\Get-MicrosoftTeams.ps1";
            string args = "-Environment \"prod\" -Ring \"general\" -Platform \"win-x64\" -Client \"Desktop\" -Version \"1.0\" -type \"exe\"";

            Process.Start(new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoProfile -ExecutionPolicy ByPass -File \"{scriptPath}\" {args}",
                UseShellExecute = false
            });
        }

        /// <summary>
        /// Determines the config file id and the candidate folders with installer file names for a given platform/version/client combination.
        /// </summary>
        private static (string filePath, Dictionary<string, List<string>> possiblePaths) GetFileMetadata(string platform, string client, string version, string ring, bool isClassic = false)
        {
            // Returns the config id placed in the config URL and a map from CDN folder to the file
            // names to probe there. The id depends on version, client and sometimes ring or
            // platform, while the folders depend on platform; an unhandled platform leaves the map
            // empty with the id still set, so the caller probes nothing.
            string file_path = null;
            var possiblePaths = new Dictionary<string, List<string>>();
            if (version == "1.0" && client == "Desktop")
            {
                // Teams 1.0 - Classic
                file_path = isClassic ? "27" : "1415";

                // The combined win-x64-win-x86 value adds the folders of both architectures, and
                // the Mac case overrides the id to 28 whatever isClassic is.
                switch (platform)
                {
                    case "win-x64-win-x86":
                        possiblePaths.Add("production-windows-x64", [
                            "Teams_windows_x64.exe",
                            "Teams_windows_x64.msi"
                        ]);
                        possiblePaths.Add("production-windows-msix-x64", [
                            "Teams_windows_x64.msix"
                        ]);
                        possiblePaths.Add("production-windows-msix", [
                            "Teams_windows.msix"
                        ]);
                        possiblePaths.Add("production-windows", [
                            "Teams_windows.exe",
                            "Teams_windows.msi",
                            "Teams_windows.msix"
                        ]);

                        break;
                    case "win-x64":
                        possiblePaths.Add("production-windows-x64", [
                            "Teams_windows_x64.exe",
                            "Teams_windows_x64.msi"
                        ]);
                        possiblePaths.Add("production-windows-msix-x64", [
                            "Teams_windows_x64.msix"
                        ]);
                        break;
                    case "win-x86":
                        possiblePaths.Add("production-windows-msix", [
                            "Teams_windows.msix"
                        ]);
                        possiblePaths.Add("production-windows", [
                            "Teams_windows.exe",
                            "Teams_windows.msi",
                            "Teams_windows.msix"
                        ]);
                        break;

                    case "win-arm64":
                        possiblePaths.Add("production-windows-msix-arm64", [
                            "Teams_windows_arm64.msix"
                        ]);
                        possiblePaths.Add("production-windows-arm64", [
                            "Teams_windows_arm64.exe",
                            "Teams_windows_arm64.msi",
                            "Teams_windows_arm64.msix"
                        ]);
                        break;

                    case "osx-x64 + osx-arm64":
                        file_path = "28";
                        possiblePaths.Add("production-osx", [
                            "Teams_osx.pkg"
                        ]);
                        break;
                }
            }

            //Teams 2.0 - New Teams
            if (version == "2.0")
            {
                // The 2.0 id depends only on the ring: ring0 gives 49 and every other ring,
                // including ring0_s, gives 48. Clients other than Desktop and Xbox get this id but
                // no folders.
                file_path = ring == "ring0"
                    ? "49"
                    : "48";

                if (client == "Desktop")
                {
                    switch (platform)
                    {
                        case "win-x64-win-x86":
                            possiblePaths.Add("production-windows-x64", [
                                "MicrosoftTeams-x64.msix"
                            ]);
                            possiblePaths.Add("production-windows-x86", [
                                "MicrosoftTeams-x86.msix"
                            ]);
                            break;
                        case "win-x64":
                            possiblePaths.Add("production-windows-x64", [
                                "MicrosoftTeams-x64.msix"
                            ]);
                            break;
                        case "win-x86":
                            possiblePaths.Add("production-windows-x86", [
                                "MicrosoftTeams-x86.msix"
                            ]);
                            break;
                        case "win-arm64":
                            possiblePaths.Add("production-windows-arm64", [
                                "MicrosoftTeams-arm64.msix"
                            ]);
                            break;
                    }

                }
                else if (client == "Xbox")
                {
                    // Xbox has no arm64 case, so win-arm64 yields no folders.
                    switch (platform)
                    {
                        case "win-x64-win-x86":
                            possiblePaths.Add("production-windows-xbox-x64", ["MSTeamsPlayTogether_x64.msixbundle"]);
                            possiblePaths.Add("production-windows-xbox-x86", ["MSTeamsPlayTogether_x86.msixbundle"]);
                            break;
                        case "win-x64":
                            possiblePaths.Add("production-windows-xbox-x64", ["MSTeamsPlayTogether_x64.msixbundle"]);
                            break;
                        case "win-x86":
                            possiblePaths.Add("production-windows-xbox-x86", ["MSTeamsPlayTogether_x86.msixbundle"]);
                            break;
                    }
                }
            }

            // Teams Work or School

            else if (version == "2.1")
            {
                if (client == "Desktop")
                {
                    // 2.1 Desktop uses id 49, overridden to 50 for Mac below, and Rooms uses 51;
                    // because the version tests compare distinct strings, at most one of the three
                    // version blocks runs for any input.
                    file_path = "49";
                    switch (platform)
                    {
                        case "win-x64-win-x86":
                            possiblePaths.Add("production-windows-x64", [
                                "MSTeams-x64.msix"
                            ]);
                            possiblePaths.Add("production-windows-x86", [
                                "MSTeams-x86.msix"
                            ]);
                            break;
                        case "win-x64":
                            possiblePaths.Add("production-windows-x64", [
                                "MSTeams-x64.msix"
                            ]);
                            break;
                        case "win-x86":
                            possiblePaths.Add("production-windows-x86", [
                                "MSTeams-x86.msix"
                            ]);
                            break;
                        case "win-arm64":
                            possiblePaths.Add("production-windows-arm64", [
                                "MSTeams-arm64.msix"
                            ]);
                            break;
                        case "osx-x64 + osx-arm64":
                            possiblePaths.Add("production-osx", [
                                "MicrosoftTeams.pkg"
                            ]);
                            break;
                    }
                    // MacOS
                    if (platform == "osx-x64 + osx-arm64")
                    {
                        file_path = "50";
                    }
                }
                else if (client == "Rooms")
                {
                    // Teams Room
                    file_path = "51";
                    // Rooms has no Mac case, so osx-x64 + osx-arm64 leaves the map empty.
                    switch (platform)
                    {
                        case "win-x64-win-x86":
                            possiblePaths.Add("production-windows-x64", [
                                "MSTeams-Rooms-x64.msix"
                            ]);
                            possiblePaths.Add("production-windows-x86", [
                                "MSTeams-Rooms-x86.msix"
                            ]);
                            break;
                        case "win-x64":
                            possiblePaths.Add("production-windows-x64", [
                                "MSTeams-Rooms-x64.msix"
                            ]);
                            break;
                        case "win-x86":
                            possiblePaths.Add("production-windows-x86", [
                                "MSTeams-Rooms-x86.msix"
                            ]);
                            break;
                        case "win-arm64":
                            possiblePaths.Add("production-windows-arm64", [
                                "MSTeams-Rooms-arm64.msix"
                            ]);
                            break;
                    }
                }
            }
            return (file_path, possiblePaths);
        }

        /// <summary>
        /// Reads the whole response into memory, then writes it under the given file name in the
        /// system temp directory, replacing any file already there, and returns that full path.
        /// GetByteArrayAsync throws on a non-success status, so nothing is written in that case.
        /// </summary>
        public static async Task<string> DownloadUpdate(string url, string localFileName)
        {
            string tempPath = Path.Combine(Path.GetTempPath(), localFileName);
            LogUtil.Verbose("Downloading from " + url + "...");
            var data = await Client.GetByteArrayAsync(url);
            await File.WriteAllBytesAsync(tempPath, data);
            LogUtil.Verbose("Saved to " + tempPath);
            return tempPath;
        }
    }
}
