/// <summary>
/// The numeric values are explicit, which suggests they are stored or compared as integers.
/// </summary>
internal enum BalloonAnchorMode
{
    Stowed = 0,
    Dropping = 1,
    Latched = 2,
    Retracting = 3
}
