/*
 * Declares plain data structs for online payloads. They cover a snapshot header with tick,
 * sequence and command timing; owner and teammate vitals; spawns and respawns; lobby choices;
 * vehicle seating; pickups; and building pieces.
 */
using UnityEngine;
using Squall.Characters;
using Squall.Characters.Presentation;
using Squall.Simulation;

namespace Squall.Online
{
    public struct SnapshotHeader
    {
        public long Tick;
        public int Sequence;
        public float CommandMargin;
        public long NewestCommand;
        public float CommandAge;
        public bool HasOwner;
        public bool HasWatched;
    }

    /// <summary>
    /// Unlike MateState, this carries a full motor state in place of revive progress.
    /// </summary>
    public struct OwnerState
    {
        public int NetId;
        public CharacterMotor.State Motor;
        public bool Alive;
        public bool Knocked;
        public int Health;
        public int Shield;
    }

    public struct MateState
    {
        public int NetId;
        public int Health;
        public int Shield;
        public bool Knocked;
        public bool Alive;
        public float ReviveProgress;
    }

    public struct SpawnInfo
    {
        public int NetId;
        public int Owner;
        /// <summary>
        /// Because Name is a string, it is null in a default SpawnInfo.
        /// </summary>
        public string Name;
        public int Body;
        public CharacterLook Look;
        public bool HasLook;
        public Vector3 Position;
        public float Yaw;
        public bool Alive;
        public bool Knocked;
    }

    public struct RespawnInfo
    {
        public int NetId;
        public long Tick;
        public Vector3 Position;
        public float Yaw;
        public Vitals Vitals;
    }

    public struct LobbyChoice
    {
        public CharacterLook Look;
        public bool Ready;
        public int Wants;
        public int Team;
    }

    /// <summary>
    /// Tick is a long, like the other tick fields in these payloads.
    /// </summary>
    public struct VehicleSeatInfo
    {
        public int VehicleId;
        public int Seat;
        public long Tick;
        public float Along;
    }

    public struct PickupInfo
    {
        public int NetId;
        public ItemStack Stack;
        public Vector3 Position;
    }

    public struct PieceInfo
    {
        public Squall.Building.PieceSlot Slot;
        public int Health;
        public int BuilderId;
    }
}
