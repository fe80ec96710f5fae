#region

using System.Net;
using System.Net.Mail;

#endregion

namespace TeamsUpdated.Utils;

/// <summary>
///     Sends e-mail through the SMTP server of the Smtp settings.
/// </summary>
internal static class EmailerUtil
{
    /// <summary>
    ///     Sends the test mail, or the manual-intervention mail whose text is the notice file that
    ///     was just written to DataPath. False, logged, when there are no Smtp settings or sending fails.
    /// </summary>
    public static bool Send(bool testMail)
    {
        var smtp = ConfigUtil.Smtp;

        if (smtp == null)
        {
            LogUtil.Error("No Smtp settings in the configuration, so no e-mail is sent.");
            return false;
        }

        try
        {
            using var message = new MailMessage
            {
                From = new MailAddress(smtp.Email),
                Subject = testMail
                    ? $"Teams update checks on {smtp.HostMachine}: test e-mail"
                    : $"Teams update checks on {smtp.HostMachine}: MANUAL INTERVENTION NEEDED",
                Body = testMail
                    ? $"This test e-mail from {smtp.HostMachine} shows that notices of the Teams update checks reach you."
                    : File.ReadAllText(Path.Combine(ConfigUtil.DataPath, "MANUAL INTERVENTION NEEDED.txt"))
            };

            foreach (var recipient in smtp.Recipients)
                message.To.Add(recipient);

            using var client = new SmtpClient(smtp.Host, smtp.Port)
            {
                EnableSsl = smtp.EnableSsl,
                Credentials = new NetworkCredential(smtp.Email, smtp.Password)
            };

            client.Send(message);
            LogUtil.Debug($"E-mail \"{message.Subject}\" sent through {smtp.Host}:{smtp.Port}.");
            return true;
        }
        catch (Exception ex)
        {
            LogUtil.Error($"Sending e-mail through {smtp.Host}:{smtp.Port} failed: {ex.Message}");
            return false;
        }
    }
}
