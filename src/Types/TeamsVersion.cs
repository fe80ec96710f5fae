namespace TeamsUpdated.Types;

/// <summary>
///     Represents the type of teams version.
/// </summary>
public enum TeamsVersion
{
    /// <summary>
    /// Member order fixes the underlying values, so append new versions at the end.
    /// </summary>
    V1_0,
    V2_0,
    V2_1
}
