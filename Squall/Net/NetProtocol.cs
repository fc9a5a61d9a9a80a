using System.Text;

namespace Squall.Net
{
    /// <summary>
    /// Protocol constants, and the checks both sides share.
    /// </summary>
    public static class NetProtocol
    {
        /// <summary>
        /// Joins are refused unless this matches exactly, so both sides must be built with the same
        /// value.
        /// </summary>
        public const ushort Version = 22;

        /// <summary>The host's own peer id.</summary>
        public const int HostPeer = 0;

        /// <summary>
        /// The most players one match can hold.
        /// </summary>
        public const int MatchPlaces = 100;

        public const int MaxNameLength = 16;
        /// <summary>
        /// Byte limits on the wire, four per character: a name at MaxNameLength characters fits in
        /// MaxNameBytes of UTF-8.
        /// </summary>
        public const int MaxNameBytes = 64;

        public const int MaxPasswordLength = 32;
        public const int MaxPasswordBytes = 128;

        /// <summary>
        /// The largest reliable message a peer may send before it has joined.
        /// </summary>
        public const int MaxJoinMessage = 512;

        /// <summary>The largest reliable message a joined player may send.</summary>
        public const int MaxClientMessage = 16384;

        /// <summary>The name a player gets when theirs is empty.</summary>
        public const string DefaultName = "Player";

        /// <summary>
        /// Clips a room password to what the wire carries.
        ///
        /// Both sides go through here before anything is compared: the host
        /// clips what it was given and the clients clip what they send, so a
        /// host typing more than 32 can still enter its own match.
        /// </summary>
        public static string ClipPassword(string password)
        {
            if (password == null)
                password = "";
            // Length counts UTF-16 units, so a surrogate pair counts as two of the 32.
            if (password.Length <= MaxPasswordLength)
                return password;

            // Never splits a surrogate pair: half an emoji is exactly what
            // the reader on the host would reject the join for.
            int keep = char.IsHighSurrogate(password[MaxPasswordLength - 1])
                ? MaxPasswordLength - 1
                : MaxPasswordLength;
            return password.Substring(0, keep);
        }

        public static string CleanName(string name) { return CleanText(name, MaxNameLength, DefaultName); }

        /// <summary>
        /// A visible label, and never a way to draw on someone else's screen:
        /// control characters and angle brackets are dropped, so the text
        /// cannot open a rich text tag. Clipped to maxLength without splitting
        /// a surrogate pair, and trimmed at both ends; otherwise is used when
        /// nothing is left.
        /// </summary>
        public static string CleanText(string text, int maxLength, string otherwise)
        {
            var builder = new StringBuilder();
            // Null is treated as empty and comes back as otherwise.
            string trimmed = text ?? "";
            for (int i = 0; i < trimmed.Length; i++)
            {
                char character = trimmed[i];
                if (char.IsControl(character)
                    || character == '<' || character == '>')
                    continue;

                // A high surrogate is only appended when its pair fits too. Example: at 15 of 16
                // units an emoji stops the name there.
                if (builder.Length >= maxLength || (char.IsHighSurrogate(character) && builder.Length + 1 >= maxLength))
                    break;

                builder.Append(character);
            }

            // Trimmed after clipping, so a clipped name can end up shorter than maxLength.
            string result = builder.ToString().Trim();
            return result.Length > 0 ? result : otherwise;
        }

        public static string Describe(DisconnectReason reason, bool toHost)
        {
            switch (reason)
            {
                case DisconnectReason.Left: return "Left";
                case DisconnectReason.HostLeft: return "The host closed the match";
                case DisconnectReason.Timeout: return toHost ? "Lost the connection to the host" : "Stopped answering";
                case DisconnectReason.Version: return "The host runs a different version of the game: update both";
                case DisconnectReason.Password: return "Wrong password";
                case DisconnectReason.Full: return "The match is full";
                case DisconnectReason.Kicked: return "Removed by the host";
                case DisconnectReason.Protocol: return "Sent something the other side did not understand";
                case DisconnectReason.Lost: return toHost ? "Lost the connection to the host" : "Lost the connection";
                default: return "Not connected";
            }
        }
    }

    /// <summary>
    /// The client's introduction.
    /// </summary>
    public struct JoinMessage
    {
        public ushort Protocol;
        public string Name;
        public string Password;

        /// <summary>
        /// Nonzero: the token this player was given before (see
        /// WelcomeMessage.Rejoin), to get their spot back.
        /// </summary>
        public ulong Rejoin;

        public void Write(NetWriter writer)
        {
            writer.WriteByte((byte)MessageType.Join);
            writer.WriteUShort(Protocol);
            writer.WriteString(Name);
            writer.WriteString(Password);
            writer.WriteULong(Rejoin);
        }

        public static JoinMessage Read(NetReader reader)
        {
            // The version is read first and alone, so a newer client's layout never has to be
            // understood to be refused.
            var message = new JoinMessage { Protocol = reader.ReadUShort() };
            if (message.Protocol != NetProtocol.Version)
                return message;

            message.Name = reader.ReadString(NetProtocol.MaxNameBytes);
            message.Password = reader.ReadString(NetProtocol.MaxPasswordBytes);
            message.Rejoin = reader.ReadULong();
            return message;
        }
    }

    /// <summary>
    /// The host's answer to a join: who you are, and what the match is running.
    /// </summary>
    public struct WelcomeMessage
    {
        /// <summary>
        /// 0 is the host.
        /// </summary>
        public int PlayerId;

        public string Name;

        /// <summary>The host's match clock, so the new player starts on it.</summary>
        public double HostClock;

        public byte TickRate;
        public int Seed;
        public ushort MaxPlayers;

        /// <summary>
        /// Nonzero: what to present if this connection is lost, to get this
        /// spot back instead of a new one (see <see cref="NetHost"/>).
        /// </summary>
        public ulong Rejoin;

        public void Write(NetWriter writer)
        {
            writer.WriteByte((byte)MessageType.Welcome);
            writer.WriteVarUInt((uint)PlayerId);
            writer.WriteString(Name);
            writer.WriteDouble(HostClock);
            writer.WriteByte(TickRate);
            writer.WriteInt(Seed);
            writer.WriteVarUInt(MaxPlayers);
            writer.WriteULong(Rejoin);
        }

        public static WelcomeMessage Read(NetReader reader)
        {
            return new WelcomeMessage
            {
                PlayerId = (int)System.Math.Min(reader.ReadVarUInt(), int.MaxValue),
                Name = reader.ReadString(NetProtocol.MaxNameBytes),
                HostClock = reader.ReadDouble(),
                TickRate = reader.ReadByte(),
                Seed = reader.ReadInt(),
                MaxPlayers = (ushort)reader.ReadVarUInt(),
                Rejoin = reader.ReadULong(),
            };
        }
    }
}
