namespace TeamsUpdated.Types;

/// <summary>
///     Represents one Teams installer found for a build, as listed in the log and handed to the update.
/// </summary>
public record BuildInfo
{
    public string TeamsVersion { get; init; } = "";

    public string BuildVersion { get; init; } = "";

    public DateTime Published { get; init; }

    public string Url { get; init; } = "";
}
