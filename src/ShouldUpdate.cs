/*
 * Installs a single Teams build, removes it again through winget, and records its download URL so
 * later runs skip it. Check and Update share data.json in DataPath, a JSON array of URL strings.
 * Check only reads it, and Update appends a URL only after download, install and uninstall have
 * all succeeded, so a failed build is never recorded. Update calls GetTeamsVariants to find the
 * installed package Id in winget list output, then TryUninstall to remove it, falling back to
 * fixed Teams Ids. Unrecoverable problems are raised as ManualInterventionNeededException.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using TeamsUpdated.Types;
using TeamsUpdated.Utils;

namespace TeamsUpdated
{
    internal class ShouldUpdate
    {
        /// <summary>
        /// Returns true when the build was never recorded; a missing data.json counts as nothing
        /// recorded, while a file that parses to null, such as the text null, raises a plain
        /// Exception. The file is read again on every call.
        /// </summary>
        public static bool Check(BuildInfo info)
        {
            var prevData = Path.Combine(ConfigUtil.DataPath, "data.json");

            if (!File.Exists(prevData))
                return true;

            var urls = JsonConvert.DeserializeObject<List<string>>(File.ReadAllText(prevData));

            if (urls == null)
                throw new Exception("Null data for path: " + prevData);

            if (urls.Contains(info.Url))
            {
                LogUtil.Verbose($"The URL provided with {info.TeamsVersion} {info.BuildVersion} has already been check before.");
                return false;
            }

            return true;
        }

        internal static async Task Update(BuildInfo version)
        {
            // The name is the last URL segment, so a URL ending in /dl/Teams.msix gives
            // Teams.msix.
            var fileName = version.Url.Split("/").Last();

            string? filePath = null;

            // Up to five download attempts with no pause between them: each exception spends one,
            // and success sets the counter to zero to leave the loop. If all five throw, filePath
            // stays null and the next check stops the update.
            var retry = 5;

            do
            {
                try
                {
                    filePath = await DownloadUrl.DownloadUpdate(version.Url, fileName);
                    retry = 0;
                }
                catch (Exception)
                {
                    retry -= 1; //Retry
                }
            }
            while (retry > 0);

            if (filePath == null)
                throw new ManualInterventionNeededException("Failed to download the update file after multiple attempts.");

            // The text after the last dot picks the installer; the switch below matches exactly
            // and case-sensitively, so only lowercase exe, msi and msix are handled and anything
            // else, including a path with no dot, reaches the null case.
            var downladedFileExtension = filePath.Split(".").Last();

            LogUtil.Verbose($"Updating with fileName: {fileName}; filePath: {filePath}; installType: {downladedFileExtension}");

            LogUtil.Info($"Installing {filePath}...");

            // An exe runs directly without a shell; an msi goes through msiexec with /norestart;
            // an msix is added by PowerShell Add-AppxPackage, with each single quote in the path
            // doubled so the single-quoted string stays intact, turning a'b into a''b.
            using var process = downladedFileExtension switch
            {
                "exe" => new Process
                {
                    StartInfo = new ProcessStartInfo()
                    {
                        FileName = filePath,
                        UseShellExecute = false,
                        RedirectStandardInput = true,
                        CreateNoWindow = true,
                        Verb = "runas"
                    }
                },
                "msi" => new Process
                {
                    StartInfo = new ProcessStartInfo()
                    {
                        FileName = "msiexec.exe",
                        Arguments = $"/i \"{filePath}\" /norestart",
                        UseShellExecute = true,
                        Verb = "runas"
                    }
                },
                "msix" => new Process
                {
                    StartInfo = new ProcessStartInfo()
                    {
                        FileName = "powershell.exe",
                        Arguments = $"-ExecutionPolicy Bypass -NoProfile -Command \"Add-AppxPackage -Path '{filePath.Replace("'", "''")}'\" -ForceApplicationShutdown",
                        UseShellExecute = true,
                        Verb = "runas"
                    }
                },
                _ => null
            };

            if (process == null)
                throw new ManualInterventionNeededException("Some mystery file type showed up? Shouldn't even be possible.");

            if (!process.Start())
                throw new ManualInterventionNeededException("The install process did not start!");

            // 180000 ms is three minutes; a timeout or a non-zero exit code stops the update
            // before anything is recorded.
            if (!process.WaitForExit(180000))
                throw new ManualInterventionNeededException("The installer has failed to finish installation after 3 minutes!");

            if (process.ExitCode != 0)
                throw new ManualInterventionNeededException($"Installation failed." +
                    $"\n\tTeams Version: {version.TeamsVersion}" +
                    $"\n\tBuild: {version.BuildVersion}" +
                    $"\n\tURL: {version.Url}" +
                    $"\n\tFile Path: {filePath}" +
                    $"\n\tFile Name: {fileName}");

            LogUtil.Info($"Install complete!");

            LogUtil.Info($"Waiting an extra 10 seconds ");

            // Teams 1.0 exe installs wait 60 seconds on top of the common 10, so 70 in all, before
            // winget is queried.
            if (version.TeamsVersion == "1.0" && downladedFileExtension == "exe")
            {
                LogUtil.Info($"Detected V1.0 exe installation. No way to tell when installation is complete. Adding 1 minute to wait time.");
                await Task.Delay(TimeSpan.FromSeconds(60));
            }
            await Task.Delay(TimeSpan.FromSeconds(10));

            LogUtil.Info($"Checking winget package!");
            var package = GetTeamsVariants();

            // No package adds another minute of waiting, and the uninstall below then goes
            // straight to the fallback chain.
            if (package == null)
            {
                LogUtil.Warn($"No package found. Either regex failure or install didn't finish. Waiting 1 minute for safety.");
                await Task.Delay(TimeSpan.FromSeconds(60));
            }

            LogUtil.Info($"Moving to uninstall!");

            var success = false;

            var output = "";

            // Uninstall order: the detected Id, then after a further 60 second wait
            // Microsoft.Teams, Microsoft.Teams.Free and Microsoft.Teams.classic, stopping at the
            // first success. A TryUninstall timeout throws instead of returning false, so it ends
            // the chain at once.
            if (!string.IsNullOrEmpty(package))
            {
                LogUtil.Debug("Found package " + package + ". Attempting uninstall.");
                success = TryUninstall(package, out output);
            }

            if (!success)
            {
                LogUtil.Error($"Failure finding package or uninstalling. Waiting 60 seconds then trying all uninstalls instead.");

                if(package != null)
                    LogUtil.Verbose($"Attempt {package} failed: {output}");

                await Task.Delay(TimeSpan.FromSeconds(60));

                success = TryUninstall("Microsoft.Teams", out output);
            }

            if (!success)
            {
                LogUtil.Verbose($"Attempt Microsoft.Teams failed: {output}");

                success = TryUninstall("Microsoft.Teams.Free", out output);
            }

            if (!success)
            {
                LogUtil.Verbose($"Attempt Microsoft.Teams.Free failed: {output}");

                success = TryUninstall("Microsoft.Teams.classic", out output);
            }

            if (!success)
            {
                LogUtil.Verbose($"Attempt Microsoft.Teams.classic failed: {output}");

                throw new ManualInterventionNeededException("All attempts at uninstalling Teams has failed. Manual intervention needed.");
            }

            LogUtil.Info($"Uninstall complete!");

            var prevData = Path.Combine(ConfigUtil.DataPath, "data.json");

            // The file is read afresh here, and a missing file starts an empty list.
            var urls = File.Exists(prevData) ? JsonConvert.DeserializeObject<List<string>>(await File.ReadAllTextAsync(prevData)) : new List<string>();

            if (urls == null)
                throw new ManualInterventionNeededException("Could not parse " + prevData + " file for past URL checks.");

            // No duplicate test here; in the flow through RunUpdates, Check has already removed
            // recorded URLs.
            urls.Add(version.Url);

            await File.WriteAllTextAsync(prevData, JsonConvert.SerializeObject(urls));

            LogUtil.Info($"Teams {version.TeamsVersion} update complete!");
        }

        /// <summary>
        /// Returns the Id column of the first winget list line that mentions Microsoft.Teams in any
        /// letter case, or null when winget cannot start, exits non-zero, lists no such line, or
        /// the line does not parse.
        /// </summary>
        public static string? GetTeamsVariants()
        {
            var info = new ProcessStartInfo
            {
                FileName = "winget",
                Arguments = "list",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var process = Process.Start(info);

            if (process == null)
            {
                LogUtil.Warn("Failed to start process for `winget list` command.");
                return null;
            }

            string output = process.StandardOutput.ReadToEnd();
            string error = process.StandardError.ReadToEnd();
            process.WaitForExit();

            if (process.ExitCode != 0)
            {
                LogUtil.Error($"Error running `winget list`: {error}");
                return null;
            }

            // Parse output for the first line that includes "Microsoft.Teams" (case-insensitive)
            // Typically, `winget list` output will look like:
            // Name           Id                  Version         Source
            // -----------------------------------------------------------
            // Microsoft Teams  Microsoft.Teams     14.0.0.0       winget
            // or similar...
            var lines = output.Split('\n');
            var teamsLine = lines.FirstOrDefault(line => line.Contains("Microsoft.Teams", StringComparison.OrdinalIgnoreCase));

            if (teamsLine == null)
            {
                LogUtil.Warn("No Teams variants found in Winget output.");
                return null;
            }

            // Regex approach:
            //   Example line might be:
            //   "Microsoft Teams    Microsoft.Teams    14.0.0.0    winget"
            // We'll capture the 'Id' column
            var pattern = """^\s*.+?\s{2,}(.+?)\s{2,}""";
            // The name is matched lazily up to the first run of two or more spaces and the Id up
            // to the next such run, so the single space inside Microsoft Teams does not split it,
            // while a line with only single-space gaps fails. Trim also strips a trailing \r left
            // by splitting on \n.
            var match = Regex.Match(teamsLine.Trim(), pattern);

            LogUtil.Verbose($"Using Regex \\{pattern} on line: \n{teamsLine}");

            if (!match.Success)
            {
                LogUtil.Warn($"A line from Winget output matched with Teams but could not be Regexed: ");
                LogUtil.Warn($"\t{teamsLine}");
                return null;
            }

            var packageName = match.Groups[1].Value.Trim();

            LogUtil.Verbose($"Regex matches: ");

            // Group 0 is the whole matched prefix, logged beside the Id for diagnosis.
            for (int i = 0; i < match.Groups.Count; i++)
                LogUtil.Verbose($"\t{match.Groups[i]}");

            return packageName;
        }

        /// <summary>
        /// Try to uninstall the given package name via Winget. 
        /// Waits up to 3 minutes before throwing an exception if still not exited.
        /// </summary>
        /// <param name="packageName">The exact package name used by Winget list/uninstall.</param>
        /// <param name="message">Out variable containing any output or error messages.</param>
        /// <returns>True if uninstall succeeded, otherwise false.</returns>
        /// <exception cref="ManualInterventionNeededException">Thrown when the process fails to exit in time.</exception>
        public static bool TryUninstall(string packageName, out string message)
        {
            LogUtil.Debug($"Running command: winget uninstall {packageName}");

            // Set up the process
            var info = new ProcessStartInfo
            {
                FileName = "winget",
                ArgumentList = { "uninstall", packageName },
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                Verb = "runas"
            };

            // ArgumentList hands the package name over as a single argument, so a name containing
            // spaces is not split.
            using var process = new Process { StartInfo = info };
            process.Start();

            // Read both outputs in the background, so a full pipe can't block the wait below
            var stdOutputTask = process.StandardOutput.ReadToEndAsync();
            var stdErrorTask = process.StandardError.ReadToEndAsync();

            // Wait up to 3 minutes
            if (!process.WaitForExit(180000))
            {
                // If it didn't exit within 3 minutes, throw exception
                throw new ManualInterventionNeededException($"{packageName} has not finished uninstalling after 3 minutes!");
            }

            string stdOutput = stdOutputTask.Result;
            string stdError = stdErrorTask.Result;

            LogUtil.Verbose("STANDARD OUTPUT");
            LogUtil.Verbose(stdOutput);

            LogUtil.Verbose("STANDARD ERROR");
            LogUtil.Verbose(stdError);

            // If we reach here, the process exited.
            if (process.ExitCode == 0)
            {
                // Send any output to message
                message = stdOutput + "\n" + stdError;
                // Success joins stdout and stderr with a newline; Update only logs the message
                // when an attempt fails.
                return true;
            }

            LogUtil.Debug("Winget returned an error.");
            LogUtil.Debug(stdError);

            // The typical known message is "No installed package found matching input criteria."
            if (stdOutput.Contains("No installed package found matching input criteria", StringComparison.OrdinalIgnoreCase))
            {
                // The not-found text is looked for in standard output, not standard error, and
                // yields a short fixed message that Update logs before trying the next Id.
                message = "Package not found.";
                return false;
            }

            // Otherwise, treat it as a more general failure
            message = $"Winget failed with exit code {process.ExitCode}.\nOutput:\n{stdOutput}\nError:\n{stdError}";
            // Every other non-zero exit carries the code and both streams for the verbose log.
            return false;
        }
    }
}
