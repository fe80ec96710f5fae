namespace TeamsUpdated.Types;

/// <summary>
///     Represents the type of teams installer.
/// </summary>
public enum TeamsInstallerType
{
    /// <summary>
    /// Member order fixes the underlying values, so append new installer kinds at the end.
    /// </summary>
    Exe,
    Msi,
    Msix
}
