/*
 * Maps floors, walls and ramps onto a 4 m grid. Target turns a builder's feet, heading and pitch
 * into a PieceSlot. From a slot, Pose gives the world placement, Box gives a collider box built on
 * that pose, and Segments gives the piece's edges in whole centimetres. Segment stores its
 * endpoints in a fixed order, so an edge shared by two pieces yields equal values.
 */
using System;
using System.Collections.Generic;
using Squall.Simulation;
using UnityEngine;

namespace Squall.Building
{
    public readonly struct PieceSlot : IEquatable<PieceSlot>
    {
        public readonly BuildPieceKind Kind;
        public readonly int X;
        public readonly int Z;
        public readonly int Level;
        /// <summary>
        /// Floors store 0, walls store 0 (running along x) or 1 (running along z), and ramps store
        /// 0 to 3 quarter turns. The constructor masks the argument, so a ramp given 5 stores 1.
        /// </summary>
        public readonly byte Facing;

        public PieceSlot(BuildPieceKind kind, int x, int z, int level, int facing)
        {
            Kind = kind;
            X = x;
            Z = z;
            Level = level;
            Facing = (byte)(kind == BuildPieceKind.Floor ? 0 : kind == BuildPieceKind.Wall ? facing & 1 : facing & 3);
        }

        public float Bottom => Level / 100f;

        /// <summary>
        /// Facing counts only for walls: two floors or two ramps on the same cell and level are
        /// equal whatever their facing. GetHashCode leaves facing out in the same way.
        /// </summary>
        public bool Equals(PieceSlot other) => Kind == other.Kind &&
                                               X == other.X && Z == other.Z && Level == other.Level &&
                                               (Kind != BuildPieceKind.Wall || Facing == other.Facing);

        public override bool Equals(object obj) => obj is PieceSlot other && Equals(other);
        public override int GetHashCode() => HashCode.Combine((int)Kind, X, Z, Level,
                                                              Kind == BuildPieceKind.Wall ? Facing : 0);
        public override string ToString() => $"{Kind} ({X}, {Z}) at {Bottom:0.00} m, facing {Facing}";
    }

    /// <summary>An undirected edge between two whole-centimetre points, kept with its
    /// endpoints in a fixed order so both directions compare equal.</summary>
    public readonly struct Segment : IEquatable<Segment>
    {
        readonly int _ax;
        readonly int _ay;
        readonly int _az;
        readonly int _bx;
        readonly int _by;
        readonly int _bz;

        /// <summary>
        /// Orders the endpoints by x, then y, then z, so (400,0,0)-(0,0,0) is stored as
        /// (0,0,0)-(400,0,0).
        /// </summary>
        public Segment(int ax, int ay, int az, int bx, int by, int bz)
        {
            bool swap = ax > bx || ax == bx && (ay > by || ay == by && az > bz);
            if (swap)
            {
                _ax = bx;
                _ay = by;
                _az = bz;
                _bx = ax;
                _by = ay;
                _bz = az;
            }
            else
            {
                _ax = ax;
                _ay = ay;
                _az = az;
                _bx = bx;
                _by = by;
                _bz = bz;
            }
        }

        public bool Equals(Segment other) => _ax == other._ax && _ay == other._ay && _az == other._az &&
                                             _bx == other._bx && _by == other._by && _bz == other._bz;

        public override bool Equals(object obj) => obj is Segment other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(_ax, _ay, _az, _bx, _by, _bz);
    }

    /// <summary>Grid placement, geometry and build targeting.</summary>
    public static class BuildGrid
    {
        /// <summary>
        /// Pose and Box work in metres, while slot levels and Segments work in centimetres, so Cell
        /// and CellCm must describe the same size.
        /// </summary>
        public const float Cell = 4f;
        public const int CellCm = 400; // grid cell in centimetres

        /// <summary>The surface thickness.</summary>
        public const float Thickness = 0.2f;

        /// <summary>The rise used for the ramp's collider.</summary>
        public const float RampCollisionRise = 3.93f;

        /// <summary>
        /// Index 0 is +z, 1 is +x, 2 is -z and 3 is -x; each vector's y stands for world z.
        /// </summary>
        static readonly Vector2Int[] s_directions =
        {
            new Vector2Int(0, 1), new Vector2Int(1, 0),
            new Vector2Int(0, -1), new Vector2Int(-1, 0)
        };

        public struct Aim
        {
            public Vector3 Feet;
            public float Yaw;
            public float Pitch;
            public int Rotation;
            public float LatticeOffset;
        }

        /// <summary>
        /// Snaps yaw to the nearest quarter turn: 350° gives 3.89, which rounds to 4 and masks to
        /// 0. Mathf.Round sends exact halves to the even integer, so 45° gives 0 and 135° gives 2.
        /// </summary>
        public static int Direction(float yaw) => (int)Mathf.Round(Mathf.Repeat(yaw, 360f) / 90f) & 3;

        public static Vector2Int Step(int direction) => s_directions[direction & 3];

        /// <summary>The lattice level of the highest lattice plane at or below a height.</summary>
        public static float LevelBottom(float height, float offset) =>
            offset + Cell * Mathf.Floor((height + 0.5f - offset) / Cell);

        public static int ToCm(float metres) => Mathf.RoundToInt(metres * 100f);

        /// <summary>World pose of a piece's centre-floor.
        /// Floors and ramps sit on their cell; walls sit on their edge.</summary>
        public static void Pose(in PieceSlot slot, out Vector3 position, out Quaternion rotation)
        {
            // Walls sit at the middle of a grid edge. Facing 0 lies on the line z = Z·4, centred
            // at x = X·4 + 2. Facing 1 lies on x = X·4, centred at z = Z·4 + 2, and is turned 90°.
            float bottom = slot.Bottom;
            switch (slot.Kind)
            {
                case BuildPieceKind.Wall:
                    if (slot.Facing == 0)
                    {
                        position = new Vector3(slot.X * Cell + Cell * 0.5f, bottom, slot.Z * Cell);
                        rotation = Quaternion.identity;
                    }
                    else
                    {
                        position = new Vector3(slot.X * Cell, bottom, slot.Z * Cell + Cell * 0.5f);
                        rotation = Quaternion.Euler(0f, 90f, 0f);
                    }
                    break;
                case BuildPieceKind.Ramp:
                    position = new Vector3(slot.X * Cell + Cell * 0.5f, bottom, slot.Z * Cell + Cell * 0.5f);
                    rotation = Quaternion.Euler(0f, slot.Facing * 90f, 0f);
                    break;
                default:
                    position = new Vector3(slot.X * Cell + Cell * 0.5f, bottom, slot.Z * Cell + Cell * 0.5f);
                    rotation = Quaternion.identity;
                    break;
            }
        }

        /// <summary>The collider box of a piece, in world space.</summary>
        public static void Box(in PieceSlot slot, out Vector3 center, out Vector3 size, out Quaternion rotation)
        {
            Pose(slot, out Vector3 position, out Quaternion tilt);
            switch (slot.Kind)
            {
                case BuildPieceKind.Wall:
                    center = position + Vector3.up * (Cell * 0.5f);
                    size = new Vector3(Cell, Cell, Thickness);
                    rotation = tilt;
                    break;
                case BuildPieceKind.Ramp:
                    // A 4 m run and a 3.93 m rise give a box about 5.61 m long, tilted about
                    // 44.5°. The negative x rotation lifts local +z, so the ramp climbs toward its
                    // facing.
                    float run = Cell;
                    float rise = RampCollisionRise;
                    float length = Mathf.Sqrt(run * run + rise * rise);
                    float angle = Mathf.Atan2(rise, run) * Mathf.Rad2Deg;
                    rotation = tilt * Quaternion.Euler(-angle, 0f, 0f);
                    var centre = position + Vector3.up * (rise * 0.5f);
                    // Shifts the box half a thickness down along its tilted normal, so its top
                    // face, not its middle, follows the slope.
                    center = centre - rotation * Vector3.up * (Thickness * 0.5f);
                    size = new Vector3(Cell, Thickness, length);
                    break;
                default:
                    // Floors hang half a thickness below Bottom, so their top face sits exactly at
                    // the slot level.
                    center = position - Vector3.up * (Thickness * 0.5f);
                    size = new Vector3(Cell, Thickness, Cell);
                    rotation = Quaternion.identity;
                    break;
            }
        }

        /// <summary>The cell edges a piece occupies, as whole-centimetre coordinates.</summary>
        public static void Segments(in PieceSlot slot, List<Segment> results)
        {
            // Clears and refills the caller's list. The cell corner and Level are both in
            // centimetres, so every coordinate is whole. For example, a floor's first edge equals
            // the bottom edge of a facing-0 wall with the same X, Z and Level.
            results.Clear();
            int x = slot.X * CellCm, z = slot.Z * CellCm;
            int bottom = slot.Level, top = slot.Level + CellCm, w = CellCm;
            switch (slot.Kind)
            {
                case BuildPieceKind.Floor:
                    results.Add(new Segment(x, bottom, z, x + w, bottom, z));
                    results.Add(new Segment(x + w, bottom, z, x + w, bottom, z + w));
                    results.Add(new Segment(x, bottom, z + w, x + w, bottom, z + w));
                    results.Add(new Segment(x, bottom, z, x, bottom, z + w));
                    break;
                case BuildPieceKind.Wall:
                    if (slot.Facing == 0)
                    {
                        results.Add(new Segment(x, bottom, z, x + w, bottom, z));
                        results.Add(new Segment(x, top, z, x + w, top, z));
                        results.Add(new Segment(x, bottom, z, x, top, z));
                        results.Add(new Segment(x + w, bottom, z, x + w, top, z));
                    }
                    else
                    {
                        results.Add(new Segment(x, bottom, z, x, bottom, z + w));
                        results.Add(new Segment(x, top, z, x, top, z + w));
                        results.Add(new Segment(x, bottom, z, x, top, z));
                        results.Add(new Segment(x, bottom, z + w, x, top, z + w));
                    }
                    break;
                // A ramp gives only two edges: its low edge at Level and its high edge 400 cm up
                // on the far side. Facing 0 climbs from line z to line z + 1, matching the uphill
                // direction in Box.
                case BuildPieceKind.Ramp:
                    switch (slot.Facing)
                    {
                        case 0:
                            results.Add(new Segment(x, bottom, z, x + w, bottom, z));
                            results.Add(new Segment(x, top, z + w, x + w, top, z + w));
                            break;
                        case 1:
                            results.Add(new Segment(x, bottom, z, x, bottom, z + w));
                            results.Add(new Segment(x + w, top, z, x + w, top, z + w));
                            break;
                        case 2:
                            results.Add(new Segment(x, bottom, z + w, x + w, bottom, z + w));
                            results.Add(new Segment(x, top, z, x + w, top, z));
                            break;
                        default:
                            results.Add(new Segment(x + w, bottom, z, x + w, bottom, z + w));
                            results.Add(new Segment(x, top, z, x, top, z + w));
                            break;
                    }
                    break;
            }
        }

        /// <summary>Decides which slot a builder aims at for a piece type,
        /// from the feet position, heading and pitch.</summary>
        public static PieceSlot Target(BuildPieceKind kind, in Aim aim, BuildingSettings settings)
        {
            Vector3 feet = aim.Feet;
            int direction = Direction(aim.Yaw);
            Vector2Int step = Step(direction);
            // LevelBottom treats feet up to 0.5 m below a plane as standing on it. With offset 0,
            // feet at 3.7 m give floor(4.2 / 4) = 1 and a 4 m bottom, while feet at 3.4 m give 0.
            float bottom = LevelBottom(feet.y, aim.LatticeOffset);
            // Feet more than 1 m above that plane lift floors and ramps aimed ahead by one cell.
            bool onSurface = feet.y - bottom > 1f;
            int x = Mathf.FloorToInt(feet.x / Cell), z = Mathf.FloorToInt(feet.z / Cell);

            if (kind == BuildPieceKind.Wall)
            {
                float level = bottom + (aim.Pitch > settings.WallUpPitch ? Cell : 0f);
                int line = direction switch
                {
                    0 => Mathf.FloorToInt((feet.z + 0.5f) / Cell) + 1,
                    2 => Mathf.CeilToInt((feet.z - 0.5f) / Cell) - 1,
                    1 => Mathf.FloorToInt((feet.x + 0.5f) / Cell) + 1,
                    _ => Mathf.CeilToInt((feet.x - 0.5f) / Cell) - 1
                };
                // Headings along x make a facing-1 wall, with X as the line and Z as the current
                // cell. Headings along z make a facing-0 wall, with Z as the line.
                return (direction & 1) != 0
                    ? new PieceSlot(kind, line, z, ToCm(level), 1)
                    : new PieceSlot(kind, x, line, ToCm(level), 0);
            }

            if (kind == BuildPieceKind.Floor)
            {
                // Pitch below FloorDownPitch builds in the cell under the feet, on the current
                // plane.
                if (aim.Pitch < settings.FloorDownPitch)
                    return new PieceSlot(kind, x, z, ToCm(bottom), 0);

                Vector3 ahead = feet + new Vector3(step.x, 0f, step.y) * settings.AheadDistance;
                float height = bottom + (onSurface || aim.Pitch > settings.FloorUpPitch ? Cell : 0f);
                return new PieceSlot(kind, Mathf.FloorToInt(ahead.x / Cell), Mathf.FloorToInt(ahead.z / Cell),
                                     ToCm(height), 0);
            }

            // Any kind other than Wall or Floor yields a Ramp in the cell AheadDistance ahead. It
            // faces the heading plus aim.Rotation: heading 3 with Rotation 2 gives 5 & 3 = 1.
            Vector3 forward = feet + new Vector3(step.x, 0f, step.y) * settings.AheadDistance;
            float rampBottom = bottom + (onSurface ? Cell : 0f);
            return new PieceSlot(BuildPieceKind.Ramp, Mathf.FloorToInt(forward.x / Cell), Mathf.FloorToInt(forward.z / Cell),
                                 ToCm(rampBottom), direction + aim.Rotation);
        }
    }
}
