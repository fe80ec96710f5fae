namespace TeamsUpdated.Types;

/// <summary>
///     Represents the type of operating system platform.
/// </summary>
public enum TeamsPlatform
{
    /// <summary>
    /// Combined names cover one entry spanning both architectures; member order fixes the
    /// underlying values.
    /// </summary>
    Win_x64,
    Win_x86,
    Win_x64_Win_x86,
    Win_arm64,
    OSX_x64_OSX_arm64
}
