namespace Squall.Net
{
    /// <summary>
    /// The host's own choices, for the connect screen's host side.
    /// </summary>
    public sealed class HostSettings
    {
        public int Seed;
        public string Name = "Player";
        public string Password = "";
        public int MaxPlayers = 100;
        public bool HostPlays = true;
        /// <summary>
        /// A byte, so the tick rate cannot go past 255.
        /// </summary>
        public byte TickRate = 30;
    }
}
