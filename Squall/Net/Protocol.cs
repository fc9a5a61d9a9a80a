/*
 * Byte-sized codes for message kinds, disconnect reasons and game modes; MessageType leaves 6 to
 * 15 unassigned below FirstGame.
 */
namespace Squall.Net
{
    public enum MessageType : byte
    {
        Join = 1,
        Welcome = 2,
        Disconnect = 3,
        Ping = 4,
        Pong = 5,
        FirstGame = 16,
    }

    public enum DisconnectReason : byte
    {
        None = 0,
        Left = 1,
        HostLeft = 2,
        Timeout = 3,
        Version = 4,
        Password = 5,
        Full = 6,
        Kicked = 7,
        Protocol = 8,
        Lost = 9,
    }

    public enum GameMode : byte
    {
        BattleRoyale = 0,
        Arena = 1,
    }
}
