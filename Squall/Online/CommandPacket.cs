/*
 * Defines a command message header, which pairs an acknowledged sequence and 32-bit mask with a
 * tick and a count, and the byte codes naming each game message kind.
 */
using Squall.Simulation;

namespace Squall.Online
{
    public struct CommandHeader
    {
        public int AckedSequence;
        public uint AckMask;
        public long NewestTick;
        public int Count;
    }

    /// <summary>
    /// Codes run from 16 to 52 with explicit values, so editing one changes which message an
    /// existing byte value names.
    /// </summary>
    public enum GameMessage : byte
    {
        StartMatch = 16,
        Ready = 17,
        Spawn = 18,
        Despawn = 19,
        Command = 20,
        Snapshot = 21,
        Shot = 22,
        Damage = 23,
        Elimination = 24,
        Respawn = 25,
        Explosion = 26,
        PickupSpawn = 27,
        PickupCount = 28,
        Removed = 29,
        ContainerOpened = 30,
        PickedUp = 31,
        PickupMoved = 32,
        PiecePlaced = 33,
        PieceDamaged = 34,
        PieceRemoved = 35,
        Harvested = 36,
        MatchStarted = 37,
        StormPhase = 38,
        DropSpawned = 39,
        VehicleSeat = 40,
        Watch = 41,
        Spectate = 42,
        Downs = 43,
        LobbyChoice = 44,
        LobbyState = 45,
        TeamPing = 46,
        Knock = 47,
        Revive = 48,
        TeamSpot = 49,
        BackToLobby = 50,
        ArenaState = 51,
        Riding = 52,
    }
}
