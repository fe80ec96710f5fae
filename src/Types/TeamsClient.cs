namespace TeamsUpdated.Types;

/// <summary>
///     Represents the type of teams client.
/// </summary>
public enum TeamsClient
{
    /// <summary>
    /// Member order fixes the underlying values, so append new clients rather than inserting.
    /// </summary>
    Desktop,
    Rooms,
    Xbox
}
