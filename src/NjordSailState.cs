namespace Njord
{
    /// <summary>
    /// The sail setting Njord drives a ship by. The game's Slow and Stop both map to Forward, and
    /// Back maps to Backward.
    /// </summary>
    public enum NjordSailState
    {
        Backward,
        Forward,
        Half,
        Full
    }
}
