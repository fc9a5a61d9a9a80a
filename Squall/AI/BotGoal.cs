namespace Squall.AI
{
    /// <summary> What a bot is currently trying to do. </summary>
    public enum BotGoal
    {
        /// <summary>
        /// Explore is the first member, so an unset or default BotGoal reads as Explore. Reordering
        /// the members changes that default and any stored numeric values.
        /// </summary>
        Explore,
        Loot,
        Fight,
        Heal,
        Flee,
        Cover,
        Rotate,
        Drive,
        Zipline,
        Follow,
        Revive,
        /// <summary> Being carried by another character. </summary>
        Ride,
    }

    /// <summary>
    /// Fidelity tier for the big-match scaling path.
    /// </summary>
    public enum BotDetail
    {
        /// <summary> Full pipeline. Default for solo and small matches. </summary>
        Full,
        /// <summary> No pathfinding: straight-line move toward the destination. </summary>
        Reduced,
        /// <summary> Dead-reckoned presence only. No AI compute. </summary>
        Minimal,
    }
}
