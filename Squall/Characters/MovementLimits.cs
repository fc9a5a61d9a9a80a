namespace Squall.Characters
{
    /// <summary>
    /// Layers of movement bans from the outside – engaged agents, cells that do not support
    /// them.
    /// </summary>
    public struct MovementLimits
    {
        /// <summary>Nothing runs.</summary>
        public bool ForceWalk;

        /// <summary>Sprint is off, jogging remains.</summary>
        public bool NoSprint;

        /// <summary>Knocked across the ground: nothing but the crawl remains.</summary>
        public bool Knocked;

        /// <summary>
        /// Speed of the crawl left while Knocked.
        /// </summary>
        public float CrawlSpeed;
    }
}
