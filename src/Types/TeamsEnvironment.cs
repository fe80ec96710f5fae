namespace TeamsUpdated.Types;

/// <summary>
///     Represents teams cloud environment.
/// </summary>
public enum TeamsEnvironment
{
    /// <summary>
    /// Member order fixes the underlying values, so append new environments rather than reordering.
    /// </summary>
    Dev,
    Prod,
    Life,
    Gcc,
    Gcchigh,
    Dod,
    Gallatin
}
