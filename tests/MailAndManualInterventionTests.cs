/*
 * Checks e-mail and the manual-intervention notice: the mail from a --test-email run, Send failing
 * without settings or without a server, the exception writing and mailing its notice, and a start
 * that stops while the notice file is still in DataPath. Delivery is verified by reading the SMTP
 * server's log through Harness.SmtpLog.
 */
#region

using TeamsUpdated.Types;
using TeamsUpdated.Utils;

#endregion

namespace TeamsUpdated.Tests;

public class MailAndManualInterventionTests
{
    [Fact]
    public void TestEmailStart_DeliversOneMailToTheSmtpServer()
    {
        var folder = Harness.NewFolder();
        // A random host name makes the subject unique, so mail from earlier runs in the shared
        // SMTP log is not counted.
        var hostMachine = $"host-{Random.Shared.Next(100000)}";
        var subject = $"Subject: Teams update checks on {hostMachine}: test e-mail\n";

        var output = Harness.Run(folder, "--config", Harness.WriteConfig(folder, new { Smtp = Harness.Smtp(hostMachine: hostMachine) }), "--test-email");

        Assert.Contains("Test email sent successfully!", output);
        var log = Harness.SmtpLog(subject);
        // Splitting the log on MESSAGE FOLLOWS gives one piece per message, and exactly one of
        // them must carry this subject and the admin recipient.
        Assert.Single(log.Split("MESSAGE FOLLOWS").Where(message => message.Contains(subject) && message.Contains("To: admin@localhost")));
    }

    [Fact]
    public void Send_IsFalseWithoutSmtpSettingsOrAReachableServer()
    {
        Harness.Load(new { });
        Assert.False(EmailerUtil.Send(true));

        // The test expects no server on port 9, so sending fails inside Send and it returns false.
        Harness.Load(new { Smtp = Harness.Smtp(port: 9) });
        Assert.False(EmailerUtil.Send(true));
    }

    [Fact]
    public void Exception_WritesTheNoticeFileAndMailsIt()
    {
        var dataPath = Harness.Load(new { Smtp = Harness.Smtp() });
        var message = $"Notice {Random.Shared.Next(100000)}";

        // Constructing the exception is the action under test: it writes the notice and mails it,
        // so the object itself is discarded.
        _ = new ManualInterventionNeededException(message);

        // The notice is the fixed header line followed by the message. The random number lets
        // SmtpLog find this mail and not an earlier one.
        Assert.Equal("MANUAL INTERVENTION IS NEEDED\n" + message,
            File.ReadAllText(Path.Combine(dataPath, "MANUAL INTERVENTION NEEDED.txt")));
        Assert.Contains(message, Harness.SmtpLog(message));
    }

    [Fact]
    public void Start_WithTheNoticeFilePresent_StopsBeforeAnyCheck()
    {
        var output = RunWithNoticeFile("win-x64");

        Assert.Contains("Last manual intervention message was never deleted", output);
        Assert.DoesNotContain("STARTING NEW CHECKS", output);
    }

    [Theory]
    [InlineData("win-arm64", "WARNING: Windows arm systems are untested")]
    [InlineData("osx-x64 + osx-arm64", "WARNING: This script was not made to work with osx")]
    public void Start_OnArmOrMac_WarnsOfIt(string platform, string warning)
    {
        Assert.Contains(warning, RunWithNoticeFile(platform));
    }

    private static string RunWithNoticeFile(string platform)
    {
        var folder = Harness.NewFolder();
        // DataPath is left to WriteConfig's folder/data default, which is where the notice file is
        // written next.
        var config = Harness.WriteConfig(folder, new { Platform = platform, AvoidEnvironments = new[] { "dod", "gcchigh" } });
        Directory.CreateDirectory(Path.Combine(folder, "data"));
        File.WriteAllText(Path.Combine(folder, "data", "MANUAL INTERVENTION NEEDED.txt"), "MANUAL INTERVENTION IS NEEDED\n");

        return Harness.Run(folder, "--config", config);
    }
}
