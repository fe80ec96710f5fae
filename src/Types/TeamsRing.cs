namespace TeamsUpdated.Types;

/// <summary>
///     Represents the type of teams ring.
/// </summary>
public enum TeamsRing
{
    /// <summary>
    /// Member order fixes the underlying values, so append new rings rather than inserting.
    /// </summary>
    Ring0,
    Ring0_S,
    Ring1,
    Ring1_5,
    Ring1_6,
    Ring2,
    Ring3,
    Ring3_6,
    Ring3_9,
    General,
    General_Gcc
}
