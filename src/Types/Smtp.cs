#region

using System.Collections.Generic;
using Newtonsoft.Json;

#endregion

namespace TeamsUpdated.Types;

/// <summary>
///     Represents SMTP info used for email notifications.
/// </summary>
/// <param name="Host">The hostname address of the SMTP server.</param>
/// <param name="Port">The port number of the SMTP server.</param>
/// <param name="EnableSsl">Indicates whether SMTP over SSL (Secure Sockets Layer) is enabled.</param>
/// <param name="Email">Email address to send test email from.</param>
/// <param name="Password">Password that corresponds to the email address.</param>
/// <param name="Recipients">Email addresses to send test emails to.</param>
/// <param name="HostMachine">The host machine that this application is running on.</param>
public record Smtp(
    [property: JsonProperty("Host")]
    string Host,
    [property: JsonProperty("Port")]
    int Port,
    [property: JsonProperty("EnableSsl")]
    bool EnableSsl,
    [property: JsonProperty("Email")]
    string Email,
    [property: JsonProperty("Password")]
    string Password,
    [property: JsonProperty("Recipients")]
    IReadOnlyList<string> Recipients,
    [property: JsonProperty("HostMachine")]
    string HostMachine);
