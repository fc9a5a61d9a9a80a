namespace Squall.Net
{
    /// <summary>
    /// Which channel each message may travel on.
    /// </summary>
    public static class MessageTypes
    {
        /// <summary>Message types from here on are the game's own.</summary>
        private const byte FirstGameMessage = (byte)MessageType.FirstGame;

        public static bool AllowedOn(MessageType type, Channel channel)
        {
            // Anything may travel reliably.
            if (channel == Channel.Reliable)
                return true;

            switch (type)
            {
                // Ping and Pong are timed, so they travel unreliably.
                case MessageType.Ping:
                case MessageType.Pong:
                    return true;
            }

            // Game messages: the game picks the channel itself.
            return (byte)type >= FirstGameMessage;
        }
    }
}
