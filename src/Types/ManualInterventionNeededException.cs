/*
 * Constructing this exception records its message in a text file under the data directory, logs it
 * as critical and then sends an email, so these side effects happen even if the exception is never
 * thrown.
 */
#region

using System;
using System.IO;
using TeamsUpdated.Utils;

#endregion

namespace TeamsUpdated.Types;

internal class ManualInterventionNeededException : Exception
{
    /// <summary>
    /// WriteAllText replaces the file each time, so it holds only the latest message; if that write
    /// throws, the logging and email steps are skipped.
    /// </summary>
    public ManualInterventionNeededException(string message = "No details provided.")
        : base(message)
    {
        // write manual intervention needed message to a file.
        File.WriteAllText(Path.Combine(ConfigUtil.DataPath, "MANUAL INTERVENTION NEEDED.txt"),
            "MANUAL INTERVENTION IS NEEDED\n" + message);

        // log it
        LogUtil.Critical("MANUAL INTERVENTION IS NEEDED!!!\n" + message);

        // send email notification
        if (EmailerUtil.Send(false))
            LogUtil.Info("Test email sent successfully!");
        else
            LogUtil.Error("Failed to send test email.");
    }
}
