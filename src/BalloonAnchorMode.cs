/// <summary>
/// The numeric values are explicit because the mode is stored in the ZDO as an integer.
/// </summary>
internal enum BalloonAnchorMode
{
    Stowed = 0,
    Dropping = 1,
    Latched = 2,
    Retracting = 3
}
