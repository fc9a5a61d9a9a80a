/*
 * Encodes and decodes the game's network messages over NetWriter and NetReader. Each message
 * writer clears the writer and puts a GameMessage type byte before appending its fields in a fixed
 * order. The matching reader runs after that type byte has been consumed and must take the same
 * fields in the same order, so a change to one side is a change to both. Record writers such as
 * WriteCommand, WriteOwner, WriteCharacter, WriteCar and WriteStack add no type byte and append to
 * a message begun by a header or message writer. Readers bound what the wire can deliver: ids are
 * capped at int.MaxValue, counts and amounts are clamped, non-finite floats become zero, unknown
 * enum values fall back to a default, and list loops stop once the reader reports failure.
 */
using UnityEngine;
using Squall.Building;
using Squall.Characters;
using Squall.Characters.Presentation;
using Squall.Core;
using Squall.Items;
using Squall.Net;
using Squall.Simulation;
using Squall.World;

namespace Squall.Online
{
    /// <summary>
    /// The wire format. Every message starts with its own type byte; the row is authored here
    /// rather than scattered across the code that sends or receives it.
    /// </summary>
    public static class OnlineMessages
    {
        /// <summary>
        /// Byte cap handed to every ReadString here, not only the scene name: spawn names, lobby
        /// member names and all five look strings are read with the same 64-byte cap.
        /// </summary>
        public const int MaxSceneBytes = 64;

        public const int CommandsPerMessage = 3;

        /// <summary>
        /// Caps both the fighter list and the side list of the arena state on both ends; a state
        /// holding 40 fighters writes a count of 32 and only the first 32 entries, and a reader
        /// seeing a larger count stops at 32.
        /// </summary>
        public const int MaxArenaFighters = 32;

        /// <summary>
        /// Ceiling for stack counts, charges, ammo, pickup counts and written material: writers
        /// clamp into 0..10000 and readers take the minimum with 10000, so a count of 12000 leaves
        /// as 10000.
        /// </summary>
        private const int MaxStackCount = 10000;

        public const int MaxLookBytes = 64;

        /// <summary>
        /// Caps the member list of the lobby state. It also bounds each team entry's team read
        /// from MatchStarted.
        /// </summary>
        public const int MaxLobbyMembers = 128;

        public const int MaxTeams = 128;

        #region Shared vectors

        /// <summary>
        /// Three raw floats in x, y, z order with no rounding; ReadVector is its pair, and reading
        /// it with ReadPosition instead would misread the values because the two encodings are not
        /// the same.
        /// </summary>
        public static void WriteVector(this NetWriter writer, Vector3 value)
        {
            writer.WriteFloat(value.x);
            writer.WriteFloat(value.y);
            writer.WriteFloat(value.z);
        }

        public static Vector3 ReadVector(this NetReader reader)
        {
            Vector3 value = new(reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat());

            // One bad component discards the whole vector: (1, NaN, 3) comes back as (0, 0, 0), so
            // no non-finite value leaves this reader.
            return float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z)
                ? value
                : Vector3.zero;
        }

        /// <summary>Metres to a centimetre.</summary>
        public static void WritePosition(this NetWriter writer, Vector3 value)
        {
            // Each axis goes through WriteCentimetres, so the position is rounded to the
            // centimetre; ReadPosition reads it back and adds no finiteness check of its own.
            writer.WriteCentimetres(value.x);
            writer.WriteCentimetres(value.y);
            writer.WriteCentimetres(value.z);
        }

        public static Vector3 ReadPosition(this NetReader reader) =>
            new(reader.ReadCentimetres(), reader.ReadCentimetres(), reader.ReadCentimetres());

        /// <summary>A unit vector in a byte a component.</summary>
        public static void WriteDirection(this NetWriter writer, Vector3 value)
        {
            // Each axis is clamped to -1..1, scaled by 127 and rounded, then stored as a signed
            // byte: 0.6 gives 76, and -1 gives -127, stored as 129. The input is not normalised
            // first, so a vector longer than one is clipped per axis rather than scaled.
            writer.WriteByte((byte)(sbyte)Mathf.RoundToInt(Mathf.Clamp(value.x, -1f, 1f) * 127f));
            writer.WriteByte((byte)(sbyte)Mathf.RoundToInt(Mathf.Clamp(value.y, -1f, 1f) * 127f));
            writer.WriteByte((byte)(sbyte)Mathf.RoundToInt(Mathf.Clamp(value.z, -1f, 1f) * 127f));
        }

        public static Vector3 ReadDirection(this NetReader reader)
        {
            // Each byte is reinterpreted as signed before dividing, so 129 becomes -127 and reads
            // as -1, and 76 reads as about 0.598; normalising afterwards restores unit length lost
            // to the rounding.
            Vector3 value = new Vector3(
                (sbyte)reader.ReadByte(),
                (sbyte)reader.ReadByte(),
                (sbyte)reader.ReadByte()) / 127f;

            // A vector shorter than 0.01 collapses to zero instead of being normalised: a lone
            // component of 1/127, about 0.0079, has a squared length near 0.000062, below the
            // 0.0001 threshold. All-zero bytes therefore mean no direction.
            return value.sqrMagnitude > 0.0001f ? value.normalized : Vector3.zero;
        }

        /// <summary>
        /// Folds the decoded angle into -180..180 so that pitch is signed: 350 becomes -10 and 30
        /// stays 30.
        /// </summary>
        public static float ReadPitch(this NetReader reader) => Mathf.DeltaAngle(0f, reader.ReadAngle());

        /// <summary>
        /// Ids travel unsigned; anything above int.MaxValue, such as 3,000,000,000, is capped to
        /// 2,147,483,647 so the int cast cannot wrap to a negative id.
        /// </summary>
        private static int ReadId(NetReader reader) => (int)System.Math.Min(reader.ReadVarUInt(), (uint)int.MaxValue);

        /// <summary>
        /// Starts a message by clearing the writer and then writing the type byte. Each Write
        /// method that sends its own message type calls this first, so anything already in the
        /// writer is discarded; record writers that skip this call append to whatever message is
        /// already there.
        /// </summary>
        private static void Type(NetWriter writer, GameMessage type)
        {
            writer.Clear();
            writer.WriteByte((byte)type);
        }

        #endregion

        #region Match control

        /// <summary>
        /// Convenience overload: a bare team size is wrapped in battle royale rules, so passing 2
        /// sends MatchRules.BattleRoyale(2); the bytes are laid out exactly as in the rules
        /// overload.
        /// </summary>
        public static void WriteStartMatch(NetWriter writer, string scene, in MatchStart start, uint sceneFingerprint,
            int teamSize = 1)
        {
            WriteStartMatch(writer, scene, start, sceneFingerprint, MatchRules.BattleRoyale(teamSize));
        }

        public static void WriteStartMatch(NetWriter writer, string scene, in MatchStart start, uint sceneFingerprint,
            MatchRules rules)
        {
            // Order is scene, seed, fingerprint, time byte, weather byte, rules; the MatchRules
            // overload of ReadStartMatch reads in exactly this order, so a new field goes in the
            // same place on both sides.
            Type(writer, GameMessage.StartMatch);
            writer.WriteString(scene);
            writer.WriteInt(start.Seed);
            writer.WriteUInt(sceneFingerprint);
            writer.WriteByte((byte)start.Conditions.Time);
            writer.WriteByte((byte)start.Conditions.Weather);
            rules.Write(writer);
        }

        /// <summary>
        /// The rules are still read in full and then dropped, so the reader ends past the whole
        /// message.
        /// </summary>
        public static string ReadStartMatch(NetReader reader, out MatchStart start, out uint sceneFingerprint)
            => ReadStartMatch(reader, out start, out sceneFingerprint, out MatchRules _);

        /// <summary>
        /// Every client builds its own copy of the board from these two and expects those copies to
        /// be identical -- so the scene travels with the seed. A server that loaded Square while
        /// the client loaded Grove would accept commands either way and produce a game that is
        /// about itself and nobody else.
        /// </summary>
        public static string ReadStartMatch(NetReader reader, out MatchStart start, out uint sceneFingerprint,
            out int teamSize)
        {
            // Reads everything through the rules overload and keeps only the rules' team size.
            string scene = ReadStartMatch(reader, out start, out sceneFingerprint, out MatchRules rules);
            teamSize = rules.TeamSize;
            return scene;
        }

        /// <summary>
        /// Every client builds its own copy of the BOARD and expects those copies to be identical,
        /// which is why the scene and the fingerprint travel here: a server that loaded Square
        /// while a client loaded Grove would accept commands either way and produce a game that is
        /// about itself and nobody else. The rules ride the same way, for the same reason.
        /// </summary>
        public static string ReadStartMatch(NetReader reader, out MatchStart start, out uint sceneFingerprint,
            out MatchRules rules)
        {
            // Seed and fingerprint are taken exactly as written; of the fields read here, only the
            // two condition bytes are checked against their enums.
            string scene = reader.ReadString(MaxSceneBytes);
            int seed = reader.ReadInt();
            sceneFingerprint = reader.ReadUInt();

            int time = reader.ReadByte();
            int weather = reader.ReadByte();
            rules = MatchRules.Read(reader);
            // Unknown condition bytes fall back to Day and Clear, so an unrecognised value becomes
            // a valid setting instead of an out-of-range enum.
            start = new MatchStart(seed, new MatchConditions(
                System.Enum.IsDefined(typeof(TimeOfDay), time) ? (TimeOfDay)time : TimeOfDay.Day,
                System.Enum.IsDefined(typeof(Weather), weather) ? (Weather)weather : Weather.Clear));

            return scene;
        }

        /// <summary>
        /// A bare type byte; the receiver has nothing further to read.
        /// </summary>
        public static void WriteReady(NetWriter writer) => Type(writer, GameMessage.Ready);

        /// <summary>The lobby coming back -- after the victory screen, or by whoever is hosting's hand.</summary>
        public static void WriteBackToLobby(NetWriter writer) => Type(writer, GameMessage.BackToLobby);

        /// <summary>
        /// The arena's flow: the stage, the round, and every fighter's <i>team</i> (their kills
        /// and deaths too, but the team is what the rules decide a round by).
        /// </summary>
        public static void WriteArenaState(NetWriter writer, in ArenaFlow.State state)
        {
            // Written in this order: stage byte, round, round winner, match winner, end tick, then
            // the fighter list and the side list; ReadArenaState mirrors it field for field.
            Type(writer, GameMessage.ArenaState);
            writer.WriteByte((byte)state.Stage);
            // Round is floored at 0 before the unsigned cast; the two winners are signed varints,
            // so negative values travel as written.
            writer.WriteVarUInt((uint)Mathf.Max(0, state.Round));
            writer.WriteVarInt(state.RoundWinner);
            writer.WriteVarInt(state.MatchWinner);
            // EndTick is a long narrowed through a clamp to -1..int.MaxValue: -5 becomes -1 and
            // 5,000,000,000 becomes 2,147,483,647, so the int cast cannot wrap.
            writer.WriteVarInt((int)System.Math.Clamp(state.EndTick, -1L, (long)int.MaxValue));

            // A null list sends a count of zero rather than failing, and the count never exceeds
            // MaxArenaFighters.
            int fighters = Mathf.Min(state.Fighters?.Count ?? 0, MaxArenaFighters);
            writer.WriteVarUInt((uint)fighters);
            for (int i = 0; i < fighters; i++)
            {
                ArenaFlow.FighterState fighter = state.Fighters[i];
                writer.WriteVarUInt((uint)Mathf.Max(0, fighter.NetId));
                // Team is clamped into 0..2 before the byte cast, so 7 goes out as 2; kills and
                // deaths are floored at 0 so the unsigned cast cannot turn -1 into a huge count.
                writer.WriteByte((byte)Mathf.Clamp(fighter.Team, 0, 2));
                writer.WriteVarUInt((uint)Mathf.Max(0, fighter.Kills));
                writer.WriteVarUInt((uint)Mathf.Max(0, fighter.Deaths));
            }

            int sides = Mathf.Min(state.Sides?.Count ?? 0, MaxArenaFighters);
            writer.WriteVarUInt((uint)sides);
            for (int i = 0; i < sides; i++)
            {
                ArenaFlow.SideState side = state.Sides[i];
                writer.WriteVarInt(side.Side);
                writer.WriteVarUInt((uint)Mathf.Max(0, side.Wins));
                writer.WriteVarUInt((uint)Mathf.Max(0, side.Kills));
            }
        }

        public static ArenaFlow.State ReadArenaState(NetReader reader)
        {
            // An unknown stage byte becomes Fighting.
            int stage = reader.ReadByte();
            // Each numeric field has its own ceiling: round at 1000, kills and deaths at 100000,
            // side wins at 1000, while the end tick is taken as a plain signed varint. Both lists
            // start empty, so a reader that fails early still returns usable lists.
            ArenaFlow.State state = new()
            {
                Stage = System.Enum.IsDefined(typeof(ArenaStage), stage) ? (ArenaStage)stage : ArenaStage.Fighting,
                Round = (int)Mathf.Min(reader.ReadVarUInt(), 1000u),
                RoundWinner = reader.ReadVarInt(),
                MatchWinner = reader.ReadVarInt(),
                EndTick = reader.ReadVarInt(),
                Fighters = new System.Collections.Generic.List<ArenaFlow.FighterState>(),
                Sides = new System.Collections.Generic.List<ArenaFlow.SideState>(),
            };

            // The count is capped before the loop, and the loop also stops once the reader has
            // failed, so a message claiming millions of fighters costs at most 32 iterations.
            int fighters = (int)Mathf.Min(reader.ReadVarUInt(), MaxArenaFighters);
            for (int i = 0; i < fighters && !reader.Failed; i++)
            {
                state.Fighters.Add(new ArenaFlow.FighterState
                {
                    NetId = ReadId(reader),
                    Team = Mathf.Clamp((int)reader.ReadByte(), 0, 2),
                    Kills = (int)Mathf.Min(reader.ReadVarUInt(), 100000u),
                    Deaths = (int)Mathf.Min(reader.ReadVarUInt(), 100000u),
                });
            }

            // The same local is reused for the side count, capped again at MaxArenaFighters.
            fighters = (int)Mathf.Min(reader.ReadVarUInt(), MaxArenaFighters);
            for (int i = 0; i < fighters && !reader.Failed; i++)
            {
                state.Sides.Add(new ArenaFlow.SideState
                {
                    Side = reader.ReadVarInt(),
                    Wins = (int)Mathf.Min(reader.ReadVarUInt(), 1000u),
                    Kills = (int)Mathf.Min(reader.ReadVarUInt(), 100000u),
                });
            }

            return state;
        }

        #endregion

        #region Population

        public static void WriteSpawn(NetWriter writer, in SpawnInfo spawn)
        {
            // Spawn layout: id, owner, name, body, look flag with an optional look, full-float
            // position, yaw, alive, knocked. The look block is present only when the flag is true,
            // and ReadSpawn tests the same flag before reading it.
            Type(writer, GameMessage.Spawn);
            writer.WriteVarUInt((uint)spawn.NetId);
            writer.WriteVarInt(spawn.Owner);
            writer.WriteString(spawn.Name);
            writer.WriteVarUInt((uint)spawn.Body);
            writer.WriteBool(spawn.HasLook);
            if (spawn.HasLook) writer.WriteLook(spawn.Look);
            WriteVector(writer, spawn.Position);
            writer.WriteAngle(spawn.Yaw);
            writer.WriteBool(spawn.Alive);
            // Knocked is sent only together with alive, so a dead character never goes out
            // knocked; the reader applies the same rule.
            writer.WriteBool(spawn.Alive && spawn.Knocked);
        }

        public static SpawnInfo ReadSpawn(NetReader reader)
        {
            // Object initialisers run in textual order, so the order of these lines is the wire
            // order; reordering them would misread the message.
            SpawnInfo spawn = new()
            {
                NetId = ReadId(reader),
                Owner = reader.ReadVarInt(),
                Name = reader.ReadString(MaxSceneBytes),
                Body = ReadId(reader),
                HasLook = reader.ReadBool(),
            };
            if (spawn.HasLook) spawn.Look = reader.ReadLook();
            spawn.Position = ReadVector(reader);
            spawn.Yaw = reader.ReadAngle();
            spawn.Alive = reader.ReadBool();
            // The knocked byte is read before the alive test, so it is always consumed and then
            // dropped when the character is dead.
            spawn.Knocked = reader.ReadBool() && spawn.Alive;
            return spawn;
        }

        public static void WriteDespawn(NetWriter writer, int netId)
        {
            // Only the id follows the type byte.
            Type(writer, GameMessage.Despawn);
            writer.WriteVarUInt((uint)netId);
        }

        public static int ReadDespawn(NetReader reader) => ReadId(reader);

        #endregion

        #region Commands and snapshots

        public static void WriteCommandHeader(NetWriter writer, in CommandHeader header)
        {
            // Starts a command message: ack sequence, 32-bit ack mask, newest tick and a count
            // byte; the commands themselves are appended afterwards by WriteCommand, which writes
            // no type byte.
            Type(writer, GameMessage.Command);
            writer.WriteVarUInt((uint)Mathf.Max(0, header.AckedSequence));
            writer.WriteUInt(header.AckMask);
            // The ack sequence and newest tick are floored at 0 before their unsigned casts, so a
            // negative value goes out as 0.
            writer.WriteVarUInt((uint)System.Math.Max(0L, header.NewestTick));
            writer.WriteByte((byte)header.Count);
        }

        public static CommandHeader ReadCommandHeader(NetReader reader)
        {
            // Read in initialiser order, matching the writer. A count outside 1..4 is replaced by
            // 0 just below, so a caller that loops Count times reads no commands from such a
            // header.
            CommandHeader header = new()
            {
                AckedSequence = (int)System.Math.Min(reader.ReadVarUInt(), (uint)int.MaxValue),
                AckMask = reader.ReadUInt(),
                NewestTick = reader.ReadVarUInt(),
                Count = reader.ReadByte(),
            };

            // garbage that claims room for it otherwise -- which the bounds check cannot catch
            if (header.Count < 1 || header.Count > 4) header.Count = 0;
            return header;
        }

        /// <summary>
        /// The frame's tick is NOT written per command: a frame runs at one tick, so the receiver
        /// stamps every command in it the same.
        /// </summary>
        public static void WriteCommand(NetWriter writer, long tick, in CharacterCommand command)
        {
            // Move goes as two signed bytes, x then y, each clamped to -1..1 and scaled by 127:
            // 0.25 becomes 32 and reads back as about 0.252.
            writer.WriteByte((byte)(sbyte)Mathf.RoundToInt(Mathf.Clamp(command.Move.x, -1f, 1f) * 127f));
            writer.WriteByte((byte)(sbyte)Mathf.RoundToInt(Mathf.Clamp(command.Move.y, -1f, 1f) * 127f));
            writer.WriteAngle(command.LookYaw);
            writer.WriteAngle(command.LookPitch);
            // Held and pressed buttons travel as unsigned varints of their flag values.
            writer.WriteVarUInt((uint)command.Held);
            writer.WriteVarUInt((uint)command.Pressed);

            // An optional field sets its bit only when it carries something: HasAimOrigin, a
            // nonzero slot, cycle, piece, swap or drop, and a positive view tick or interact
            // target. Unflagged fields are left off the wire, and the reader leaves them at the
            // struct's default.
            CommandExtras extras = CommandExtras.None;
            if (command.HasAimOrigin) extras |= CommandExtras.AimOrigin;
            if (command.SelectSlot != 0) extras |= CommandExtras.SelectSlot;
            if (command.CycleSlot != 0) extras |= CommandExtras.CycleSlot;
            if (command.SelectPiece != 0) extras |= CommandExtras.SelectPiece;
            if (command.SwapSlotA != 0 || command.SwapSlotB != 0) extras |= CommandExtras.Swap;
            if (command.DropSlot != 0) extras |= CommandExtras.Drop;
            if (command.ViewTick > 0d) extras |= CommandExtras.ViewTick;
            if (command.InteractTarget > 0) extras |= CommandExtras.InteractTarget;
            // The extras byte comes first, then the flagged fields in ascending bit order;
            // ReadCommand tests the bits in the same order, so a new extra must take the same
            // position on both sides.
            writer.WriteByte((byte)extras);
            if ((extras & CommandExtras.AimOrigin) != 0) WritePosition(writer, command.AimOrigin);
            if ((extras & CommandExtras.SelectSlot) != 0) writer.WriteByte((byte)command.SelectSlot);
            if ((extras & CommandExtras.CycleSlot) != 0) writer.WriteVarInt(command.CycleSlot);
            if ((extras & CommandExtras.SelectPiece) != 0) writer.WriteByte((byte)command.SelectPiece);
            if ((extras & CommandExtras.Swap) != 0)
            {
                writer.WriteByte((byte)command.SwapSlotA);
                writer.WriteByte((byte)command.SwapSlotB);
            }
            if ((extras & CommandExtras.Drop) != 0) writer.WriteByte((byte)command.DropSlot);
            if ((extras & CommandExtras.ViewTick) != 0)
            {
                // The view tick is sent as hundredths of a tick behind the frame tick: tick 500
                // with ViewTick 497.25 writes 275, which reads back as 500 - 2.75 = 497.25. The
                // clamp keeps it within 0..100000, so at most 1000 ticks of lag survive and a
                // ViewTick ahead of the tick writes 0.
                writer.WriteVarUInt((uint)System.Math.Clamp(System.Math.Round((tick - command.ViewTick) * 100d),
                    0d, 100000d));
            }

            // Only positive targets set the bit, so the unsigned cast here never sees a negative
            // value.
            if ((extras & CommandExtras.InteractTarget) != 0) writer.WriteVarUInt((uint)command.InteractTarget);
        }

        public static CharacterCommand ReadCommand(NetReader reader, long tick)
        {
            // Move is clamped back to length one: bytes 127 and 127 give (1, 1), length about
            // 1.414, which becomes about (0.707, 0.707). Pitch is folded to -180..180 by ReadPitch
            // and then clamped to -90..90.
            CharacterCommand command = new()
            {
                Move = Vector2.ClampMagnitude(new Vector2((sbyte)reader.ReadByte(), (sbyte)reader.ReadByte()) / 127f, 1f),
                LookYaw = reader.ReadAngle(),
                LookPitch = Mathf.Clamp(reader.ReadPitch(), -90f, 90f),
                Held = (CommandButtons)reader.ReadVarUInt(),
                Pressed = (CommandButtons)reader.ReadVarUInt(),
            };

            // All eight bits of the extras byte are defined, so any byte is a valid mix; each
            // flagged field is then range-checked on its own.
            CommandExtras extras = (CommandExtras)reader.ReadByte();
            if ((extras & CommandExtras.AimOrigin) != 0)
            {
                command.HasAimOrigin = true;
                command.AimOrigin = ReadPosition(reader);
            }
            // A selected slot is clamped to 0..CharacterCommand.SelectPickaxe, cycle steps to
            // -5..5, a piece to 0..3, and swap and drop slots to 0..Inventory.SlotCount, so a bad
            // byte stays inside those ranges.
            if ((extras & CommandExtras.SelectSlot) != 0)
                command.SelectSlot = Mathf.Clamp((int)reader.ReadByte(), 0, CharacterCommand.SelectPickaxe);
            if ((extras & CommandExtras.CycleSlot) != 0)
                command.CycleSlot = Mathf.Clamp(reader.ReadVarInt(), -5, 5);
            if ((extras & CommandExtras.SelectPiece) != 0)
                command.SelectPiece = Mathf.Clamp((int)reader.ReadByte(), 0, 3);
            if ((extras & CommandExtras.Swap) != 0)
            {
                command.SwapSlotA = Mathf.Clamp((int)reader.ReadByte(), 0, Inventory.SlotCount);
                command.SwapSlotB = Mathf.Clamp((int)reader.ReadByte(), 0, Inventory.SlotCount);
            }
            if ((extras & CommandExtras.Drop) != 0)
                command.DropSlot = Mathf.Clamp((int)reader.ReadByte(), 0, Inventory.SlotCount);
            // Reverses the writer's hundredths by subtracting them from this message's tick; a
            // result below 0 is raised to 0, so tick 3 with 500 hundredths gives 0 rather than -2.
            if ((extras & CommandExtras.ViewTick) != 0)
                command.ViewTick = System.Math.Max(0d,
                    tick - reader.ReadVarUInt() / 100d);
            // The target goes through ReadId, so it is at most int.MaxValue.
            if ((extras & CommandExtras.InteractTarget) != 0)
                command.InteractTarget = ReadId(reader);

            return command;
        }

        public static void WriteSnapshotHeader(NetWriter writer, in SnapshotHeader header)
        {
            Type(writer, GameMessage.Snapshot);
            // Snapshot layout: tick, sequence, command margin, newest command, command age, then
            // two presence flags for the optional blocks appended to the same message.
            writer.WriteVarUInt((uint)header.Tick);
            // Sequence is floored at 0. The margin below goes as signed tenths clamped to ±1000,
            // so 2.34 becomes 23 and reads back as 2.3; the command age goes as whole milliseconds
            // clamped to one minute, so 0.0456 s becomes 46 and reads back as 0.046.
            writer.WriteVarUInt((uint)Mathf.Max(0, header.Sequence));
            // tenths: a frame or two of margin is most of the news that matters.
            writer.WriteVarInt(Mathf.RoundToInt(Mathf.Clamp(header.CommandMargin, -1000f, 1000f) * 10f));
            // the newest command the tick's column has, in the client's own clock (0 = none).
            writer.WriteVarUInt((uint)System.Math.Max(0L, header.NewestCommand));
            // in MILLISECONDS
            writer.WriteVarUInt((uint)Mathf.Clamp(Mathf.RoundToInt(header.CommandAge * 1000f), 0,
                60000));
            // These two bools are the only record of whether the owner and watched blocks follow,
            // so whatever appends those blocks must keep them in step with what it actually
            // writes.
            writer.WriteBool(header.HasOwner);
            writer.WriteBool(header.HasWatched);
        }

        /// <summary>
        /// Read in initialiser order; the margin's tenths and the age's milliseconds are divided
        /// back out, and of these fields only the sequence is capped.
        /// </summary>
        public static SnapshotHeader ReadSnapshotHeader(NetReader reader) => new()
        {
            Tick = reader.ReadVarUInt(),
            Sequence = (int)System.Math.Min(reader.ReadVarUInt(), (uint)int.MaxValue),
            CommandMargin = reader.ReadVarInt() / 10f,
            NewestCommand = reader.ReadVarUInt(),
            CommandAge = reader.ReadVarUInt() / 1000f,
            HasOwner = reader.ReadBool(),
            HasWatched = reader.ReadBool(),
        };

        public static void WriteOwner(NetWriter writer, in OwnerState owner)
        {
            // The owner's row carries the full motor state as raw floats, together with health and
            // shield. It writes no type byte and appends to the message already in the writer.
            CharacterMotor.State motor = owner.Motor;

            writer.WriteVarUInt((uint)owner.NetId);
            // Alive and knocked come from the owner record and the other four bits from the motor;
            // all six share one byte.
            OwnerFlags flags = OwnerFlags.None;
            if (owner.Alive) flags |= OwnerFlags.Alive;
            if (owner.Knocked) flags |= OwnerFlags.Knocked;
            if (motor.Crouched) flags |= OwnerFlags.Crouched;
            if (motor.Sprinting) flags |= OwnerFlags.Sprinting;
            if (motor.WantsCrouch) flags |= OwnerFlags.WantsCrouch;
            if (motor.JumpedThisAirPhase) flags |= OwnerFlags.JumpedThisAirPhase;
            writer.WriteByte((byte)flags);
            // Mode is the raw enum value in a byte; the reader falls back to Grounded for any
            // undefined value.
            writer.WriteByte((byte)motor.Mode);

            // Health and shield are floored at 0 before the unsigned cast.
            writer.WriteVarUInt((uint)Mathf.Max(0, owner.Health));
            writer.WriteVarUInt((uint)Mathf.Max(0, owner.Shield));

            // Position and velocity use WriteVector, so they arrive unrounded; the scalar timers
            // follow in a fixed order that ReadOwner's initialiser repeats.
            WriteVector(writer, motor.Position);
            WriteVector(writer, motor.Velocity);
            writer.WriteFloat(motor.JumpBuffer);
            writer.WriteFloat(motor.AirTime);
            writer.WriteFloat(motor.FallStartY);
            writer.WriteFloat(motor.WaterExitTimer);
            writer.WriteFloat(motor.AfloatTimer);
            writer.WriteFloat(motor.HeightAboveGround);
            // The ground normal is the one motor field sent quantised, a byte per axis.
            writer.WriteDirection(motor.GroundNormal);
        }

        public static OwnerState ReadOwner(NetReader reader)
        {
            OwnerState owner = new() { NetId = ReadId(reader) };

            // The id, the flag byte, the mode byte and then the vitals are read in write order,
            // even though the flags and mode are applied later inside the motor state.
            OwnerFlags flags = (OwnerFlags)reader.ReadByte();
            owner.Alive = (flags & OwnerFlags.Alive) != 0;
            owner.Knocked = (flags & OwnerFlags.Knocked) != 0;

            byte mode = reader.ReadByte();
            // Health and shield are capped at 100000 each.
            owner.Health = (int)Mathf.Min(reader.ReadVarUInt(), 100000u);
            owner.Shield = (int)Mathf.Min(reader.ReadVarUInt(), 100000u);
            // The initialiser's order from Position down to HeightAboveGround is the read order;
            // each timer passes through Finite, so NaN or infinity becomes 0.
            owner.Motor = new CharacterMotor.State
            {
                Mode = System.Enum.IsDefined(typeof(MoveMode), mode) ? (MoveMode)mode : MoveMode.Grounded,
                Crouched = (flags & OwnerFlags.Crouched) != 0,
                Sprinting = (flags & OwnerFlags.Sprinting) != 0,
                WantsCrouch = (flags & OwnerFlags.WantsCrouch) != 0,
                JumpedThisAirPhase = (flags & OwnerFlags.JumpedThisAirPhase) != 0,
                Position = ReadVector(reader),
                Velocity = ReadVector(reader),
                JumpBuffer = Finite(reader.ReadFloat()),
                AirTime = Finite(reader.ReadFloat()),
                FallStartY = Finite(reader.ReadFloat()),
                WaterExitTimer = Finite(reader.ReadFloat()),
                AfloatTimer = Finite(reader.ReadFloat()),
                HeightAboveGround = Finite(reader.ReadFloat()),
            };

            Vector3 normal = reader.ReadDirection();
            // A direction that reads as zero, from all-zero bytes or one below the length
            // threshold, is replaced by straight up, so the motor never gets a zero-length ground
            // normal from here.
            owner.Motor.GroundNormal = normal == Vector3.zero ? Vector3.up : normal;
            return owner;
        }

        /// <summary>
        /// A wire can deliver any bit pattern -- apply it and THIS machine's world turns to NaN
        /// permanently, since every read flows through the same floats.
        /// </summary>
        private static float Finite(float value) => float.IsFinite(value) ? value : 0f;

        /// <summary>Metres and angles to the wire.</summary>
        public static CharacterWire Quantise(in CharacterState state)
        {
            // Builds the compact row a snapshot carries for one character: posture bits, both
            // modes packed into one byte, centimetre integers for position and velocity, quantised
            // angles and the held item.
            CharacterSnapshot snapshot = state.Snapshot;

            StateFlags posture = StateFlags.None;
            if (snapshot.Alive) posture |= StateFlags.Alive;
            if (snapshot.Knocked) posture |= StateFlags.Knocked;
            if (snapshot.Crouched) posture |= StateFlags.Crouched;
            if (snapshot.Sprinting) posture |= StateFlags.Sprinting;
            // Holding is set from HeldItem alone, and the rarity below is forced to 0 when nothing
            // is held, so two empty hands compare equal in the delta writer.
            if (state.HeldItem != 0) posture |= StateFlags.Holding;

            // Mode takes the low four bits and UpperBody the high four: mode 2 with upper-body
            // action 3 packs to 0x32. Values above 15 lose their high bits.
            return new CharacterWire
            {
                NetId = state.NetId,
                Flags = (byte)posture,
                // ONE byte, four bits to each side
                Modes = (byte)(((int)snapshot.Mode & 0xF) | (((int)snapshot.UpperBody & 0xF) << 4)),
                X = Squall.Net.Quantise.Centimetres(snapshot.Position.x),
                Y = Squall.Net.Quantise.Centimetres(snapshot.Position.y),
                Z = Squall.Net.Quantise.Centimetres(snapshot.Position.z),
                VelocityX = Squall.Net.Quantise.Centimetres(snapshot.Velocity.x),
                VelocityY = Squall.Net.Quantise.Centimetres(snapshot.Velocity.y),
                VelocityZ = Squall.Net.Quantise.Centimetres(snapshot.Velocity.z),
                Yaw = Squall.Net.Quantise.Angle(snapshot.Yaw),
                Pitch = Squall.Net.Quantise.Angle(snapshot.Pitch),
                HeldItem = state.HeldItem,
                HeldRarity = state.HeldItem != 0 ? (byte)state.HeldRarity : (byte)0,
            };
        }

        /// <summary>
        /// Reverses Quantise and stamps the given tick onto the snapshot, since the wire row itself
        /// carries no tick.
        /// </summary>
        public static CharacterState StateOf(in CharacterWire wire, long tick)
        {
            StateFlags posture = (StateFlags)wire.Flags;
            // The low nibble is the mode and the high nibble the upper-body action, so 0x32 gives
            // mode 2 and action 3; undefined values fall back to the default mode and to None.
            int modes = wire.Modes & 0xF;
            int upperBody = wire.Modes >> 4;
            // The item counts as held only when the Holding bit and a nonzero id agree; otherwise
            // HeldItem is 0 and the rarity is Common.
            bool holding = (posture & StateFlags.Holding) != 0 && wire.HeldItem != 0;
            // Centimetre integers are divided by 100, so X = 1234 gives 12.34 metres; pitch is
            // folded to -180..180 while yaw is kept as it decodes.
            return new CharacterState
            {
                NetId = wire.NetId,
                Snapshot = new CharacterSnapshot
                {
                    Tick = tick,
                    Alive = (posture & StateFlags.Alive) != 0,
                    Knocked = (posture & StateFlags.Knocked) != 0,
                    Crouched = (posture & StateFlags.Crouched) != 0,
                    Sprinting = (posture & StateFlags.Sprinting) != 0,
                    Mode = System.Enum.IsDefined(typeof(MoveMode), (byte)modes) ? (MoveMode)modes : default(MoveMode),
                    UpperBody = System.Enum.IsDefined(typeof(UpperBodyAction), (byte)upperBody)
                        ? (UpperBodyAction)upperBody : UpperBodyAction.None,
                    Position = new Vector3(wire.X / 100f, wire.Y / 100f, wire.Z / 100f),
                    Velocity = new Vector3(wire.VelocityX / 100f, wire.VelocityY / 100f, wire.VelocityZ / 100f),
                    Yaw = Squall.Net.Quantise.Angle(wire.Yaw),
                    Pitch = Mathf.DeltaAngle(0f, Squall.Net.Quantise.Angle(wire.Pitch)),
                },
                HeldItem = holding ? wire.HeldItem : 0,
                HeldRarity = holding && System.Enum.IsDefined(typeof(Rarity), (int)wire.HeldRarity)
                    ? (Rarity)wire.HeldRarity : Rarity.Common,
            };
        }

        /// <summary>
        /// One character, ROUNDED ONTO THE WIRE and written as the delta from the receiver's
        /// copy of the resolved baseline this snapshot pairs with -- or, when the ack is stale,
        /// all of it: the two have to be BOUND together so whichever this produces, the client's
        /// overlay reads it against the very copy it will be applied onto.
        /// </summary>
        public static void WriteCharacter(NetWriter writer, in CharacterWire wire, int baselineAge,
            in CharacterWire baseline)
        {
            // Every character begins with the id and the baseline age; ReadCharacterHead reads
            // exactly these two, so the caller can pick the baseline before reading the body.
            writer.WriteVarUInt((uint)Mathf.Max(0, wire.NetId));
            writer.WriteVarUInt((uint)Mathf.Max(0, baselineAge));

            // An age of zero or less means no baseline: every field is written whole, and the held
            // pair only when the Holding flag is set.
            if (baselineAge <= 0)
            {
                writer.WriteByte(wire.Flags);
                writer.WriteByte(wire.Modes);
                writer.WriteVarInt(wire.X);
                writer.WriteVarInt(wire.Y);
                writer.WriteVarInt(wire.Z);
                writer.WriteVarInt(wire.VelocityX);
                writer.WriteVarInt(wire.VelocityY);
                writer.WriteVarInt(wire.VelocityZ);
                writer.WriteUShort(wire.Yaw);
                writer.WriteUShort(wire.Pitch);
                if ((wire.Flags & (byte)StateFlags.Holding) != 0)
                {
                    // VARINT, not a byte: this value IS an item id.
                    writer.WriteVarUInt((uint)Mathf.Max(0, wire.HeldItem));
                    writer.WriteByte(wire.HeldRarity);
                }

                return;
            }

            // Otherwise one change byte says which groups differ from the baseline, and only those
            // groups follow; a character identical to its baseline costs the id, the age and one
            // zero byte.
            WireChanges changes = WireChanges.None;
            if (wire.Flags != baseline.Flags || wire.Modes != baseline.Modes) changes |= WireChanges.FlagsAndModes;
            if (wire.X != baseline.X || wire.Y != baseline.Y || wire.Z != baseline.Z) changes |= WireChanges.Position;
            if (wire.VelocityX != baseline.VelocityX || wire.VelocityY != baseline.VelocityY
                || wire.VelocityZ != baseline.VelocityZ) changes |= WireChanges.Velocity;
            if (wire.Yaw != baseline.Yaw) changes |= WireChanges.Yaw;
            if (wire.Pitch != baseline.Pitch) changes |= WireChanges.Pitch;
            if (wire.HeldItem != baseline.HeldItem || wire.HeldRarity != baseline.HeldRarity)
                changes |= WireChanges.Held;

            writer.WriteByte((byte)changes);
            if ((changes & WireChanges.FlagsAndModes) != 0)
            {
                writer.WriteByte(wire.Flags);
                writer.WriteByte(wire.Modes);
            }
            if ((changes & WireChanges.Position) != 0)
            {
                // Position and velocity go as differences: baseline X 1000 and current X 1003
                // write 3, which the reader adds back onto its copy of 1000.
                writer.WriteVarInt(wire.X - baseline.X);
                writer.WriteVarInt(wire.Y - baseline.Y);
                writer.WriteVarInt(wire.Z - baseline.Z);
            }
            if ((changes & WireChanges.Velocity) != 0)
            {
                writer.WriteVarInt(wire.VelocityX - baseline.VelocityX);
                writer.WriteVarInt(wire.VelocityY - baseline.VelocityY);
                writer.WriteVarInt(wire.VelocityZ - baseline.VelocityZ);
            }
            // Yaw and pitch are sent whole, not as differences, whenever they change.
            if ((changes & WireChanges.Yaw) != 0) writer.WriteUShort(wire.Yaw);
            if ((changes & WireChanges.Pitch) != 0) writer.WriteUShort(wire.Pitch);
            // In the delta form the held pair is sent whenever it differs from the baseline,
            // whatever the Holding bit says; the full form decides by the bit instead.
            if ((changes & WireChanges.Held) != 0)
            {
                writer.WriteVarUInt((uint)Mathf.Max(0, wire.HeldItem));
                writer.WriteByte(wire.HeldRarity);
            }
        }

        /// <summary>
        /// Always the full form, age 0 with a default baseline, which is what ReadCharacter
        /// expects.
        /// </summary>
        public static void WriteCharacter(NetWriter writer, in CharacterState state)
            => WriteCharacter(writer, Quantise(state), 0, default);

        /// <summary>The id and the baseline age that lead every character.</summary>
        public static (int NetId, int BaselineAge) ReadCharacterHead(NetReader reader)
            => (ReadId(reader), (int)System.Math.Min(reader.ReadVarUInt(), (uint)int.MaxValue));

        /// <summary>
        /// The rest of one character: all of it when the age is zero, otherwise the changes
        /// applied onto <paramref name="baseline"/>.
        /// </summary>
        public static CharacterWire ReadCharacterBody(NetReader reader, int netId, int baselineAge,
            in CharacterWire baseline)
        {
            // The full form starts from an all-default row, so each += below amounts to an
            // assignment; the delta form starts from the baseline, which must be the same row the
            // writer compared against, or the difference is carried into every summed field.
            bool full = baselineAge <= 0;
            CharacterWire wire = full ? default : baseline;
            wire.NetId = netId;

            // In the full form the mask is fixed to every group except Held, which is decided by
            // the Holding bit below; in the delta form it comes from the wire.
            WireChanges changes = full
                ? WireChanges.FlagsAndModes | WireChanges.Position | WireChanges.Velocity | WireChanges.Yaw
                    | WireChanges.Pitch
                : (WireChanges)reader.ReadByte();
            if ((changes & WireChanges.FlagsAndModes) != 0)
            {
                wire.Flags = reader.ReadByte();
                wire.Modes = reader.ReadByte();
            }
            if ((changes & WireChanges.Position) != 0)
            {
                wire.X += reader.ReadVarInt();
                wire.Y += reader.ReadVarInt();
                wire.Z += reader.ReadVarInt();
            }
            if ((changes & WireChanges.Velocity) != 0)
            {
                wire.VelocityX += reader.ReadVarInt();
                wire.VelocityY += reader.ReadVarInt();
                wire.VelocityZ += reader.ReadVarInt();
            }
            if ((changes & WireChanges.Yaw) != 0) wire.Yaw = reader.ReadUShort();
            if ((changes & WireChanges.Pitch) != 0) wire.Pitch = reader.ReadUShort();
            // Mirrors the writer's two rules: full rows read the held pair only when the flags
            // just read carry Holding, and delta rows only when the Held bit is set.
            if (full ? (wire.Flags & (byte)StateFlags.Holding) != 0 : (changes & WireChanges.Held) != 0)
            {
                wire.HeldItem = ReadId(reader);
                wire.HeldRarity = reader.ReadByte();
            }

            return wire;
        }

        public static CharacterState ReadCharacter(NetReader reader, long tick)
        {
            (int netId, int baselineAge) = ReadCharacterHead(reader);
            // Passes a default baseline, so it suits full rows such as those from the single-state
            // WriteCharacter; a delta row read this way would be added onto zeros.
            return StateOf(ReadCharacterBody(reader, netId, baselineAge, default), tick);
        }

        #endregion

        #region Combat events

        /// <summary>One shot: a hit, or the empty air.</summary>
        public static void WriteShot(NetWriter writer, in ShotEvent shot)
        {
            // Shot layout: shooter, weapon, origin, end, normal, hit byte, target, zone and flag
            // byte, plus two angles for a launched shot.
            Type(writer, GameMessage.Shot);
            writer.WriteVarUInt((uint)Mathf.Max(0, shot.ShooterId));
            writer.WriteVarUInt((uint)Mathf.Max(0, shot.WeaponId));
            WritePosition(writer, shot.Origin);
            WritePosition(writer, shot.End);
            WriteDirection(writer, shot.Normal);
            writer.WriteByte((byte)shot.Hit);
            writer.WriteVarUInt((uint)Mathf.Max(0, shot.TargetId));
            writer.WriteByte((byte)shot.Zone);
            ShotFlags flags = ShotFlags.None;
            if (shot.FirstPellet) flags |= ShotFlags.FirstPellet;
            if (shot.Launched) flags |= ShotFlags.Launched;
            if (shot.Impact) flags |= ShotFlags.Impact;
            writer.WriteByte((byte)flags);

            if (shot.Launched)
            {
                // angles, not the vector
                Vector3 fired = -shot.Normal;
                // The fired direction is the reversed normal turned into yaw and pitch: fired (1,
                // 0, 0) gives yaw 90 and pitch 0, and fired (0, 1, 0) gives pitch 90. Clamping y
                // keeps Asin defined when the vector is slightly longer than one.
                writer.WriteAngle(Mathf.Atan2(fired.x, fired.z) * Mathf.Rad2Deg);
                writer.WriteAngle(Mathf.Asin(Mathf.Clamp(fired.y, -1f, 1f)) * Mathf.Rad2Deg);
            }
        }

        public static ShotEvent ReadShot(NetReader reader)
        {
            // Hit and zone go through Clamp, so an undefined byte becomes the enum's zero value.
            ShotEvent shot = new()
            {
                ShooterId = ReadId(reader),
                WeaponId = ReadId(reader),
                Origin = ReadPosition(reader),
                End = ReadPosition(reader),
                Normal = ReadDirection(reader),
                Hit = Clamp<ShotHit>(reader.ReadByte()),
                TargetId = ReadId(reader),
                Zone = Clamp<HitZone>(reader.ReadByte()),
            };
            ShotFlags flags = (ShotFlags)reader.ReadByte();
            shot.FirstPellet = (flags & ShotFlags.FirstPellet) != 0;
            shot.Launched = (flags & ShotFlags.Launched) != 0;
            shot.Impact = (flags & ShotFlags.Impact) != 0;
            // For a launched shot the byte-quantised normal read above is replaced by the reversed
            // direction rebuilt from the two angles, so the normal is on the wire twice and the
            // angles take precedence.
            if (shot.Launched)
            {
                float yaw = reader.ReadAngle();
                float pitch = reader.ReadPitch();
                shot.Normal = -MathUtil.Direction(yaw, pitch);
            }
            return shot;
        }

        public static void WriteDamage(NetWriter writer, in DamageEvent damage)
        {
            // Damage layout: target, instigator, weapon, type, zone, shield damage, health damage,
            // eliminated flag, point and direction.
            Type(writer, GameMessage.Damage);
            writer.WriteVarUInt((uint)Mathf.Max(0, damage.TargetId));
            writer.WriteVarUInt((uint)Mathf.Max(0, damage.InstigatorId));
            writer.WriteVarUInt((uint)Mathf.Max(0, damage.WeaponId));
            writer.WriteByte((byte)damage.Type);
            writer.WriteByte((byte)damage.Zone);
            writer.WriteVarUInt((uint)Mathf.Max(0, damage.ShieldDamage));
            writer.WriteVarUInt((uint)Mathf.Max(0, damage.HealthDamage));
            writer.WriteBool(damage.Eliminated);
            WritePosition(writer, damage.Point);
            WriteDirection(writer, damage.Direction);
        }

        public static DamageEvent ReadDamage(NetReader reader)
        {
            // The ids and kinds fill a request and the damage figures a result, and the two
            // together form the event.
            DamageRequest request = new()
            {
                TargetId = ReadId(reader),
                InstigatorId = ReadId(reader),
                WeaponId = ReadId(reader),
                Type = Clamp<DamageType>(reader.ReadByte()),
                Zone = Clamp<HitZone>(reader.ReadByte()),
            };
            // Each part is capped at 100000.
            int shield = (int)Mathf.Min(reader.ReadVarUInt(), 100000u);
            int health = (int)Mathf.Min(reader.ReadVarUInt(), 100000u);
            bool eliminated = reader.ReadBool();
            request.Point = ReadPosition(reader);
            request.Direction = ReadDirection(reader);
            // The request amount itself is not sent, so it is rebuilt as the sum of the parts: 30
            // to shield and 45 to health give 75.
            request.Amount = shield + health;
            DamageResult result = new(shield, health, eliminated);
            return new DamageEvent(in request, in result);
        }

        public static void WriteElimination(NetWriter writer, in EliminationEvent elimination)
        {
            // Elimination layout: target, instigator, weapon, type, headshot, then the death
            // variant, the knocked flag and the finisher.
            Type(writer, GameMessage.Elimination);
            writer.WriteVarUInt((uint)Mathf.Max(0, elimination.TargetId));
            writer.WriteVarUInt((uint)Mathf.Max(0, elimination.InstigatorId));
            writer.WriteVarUInt((uint)Mathf.Max(0, elimination.WeaponId));
            writer.WriteByte((byte)elimination.Type);
            writer.WriteBool(elimination.Headshot);
            // death flavour and the finisher, which the killfeed's verb and third name ride
            writer.WriteByte((byte)elimination.DeathVariant);
            writer.WriteBool(elimination.WasKnocked);
            writer.WriteVarUInt((uint)Mathf.Max(0, elimination.FinisherId));
        }

        public static EliminationEvent ReadElimination(NetReader reader)
        {
            int targetId = ReadId(reader);
            int instigatorId = ReadId(reader);
            int weaponId = ReadId(reader);
            DamageType type = Clamp<DamageType>(reader.ReadByte());
            bool headshot = reader.ReadBool();
            // The death variant is clamped to 0..2 on read.
            int deathVariant = Mathf.Clamp((int)reader.ReadByte(), 0, 2);
            bool wasKnocked = reader.ReadBool();
            int finisherId = ReadId(reader);
            return new EliminationEvent(targetId, instigatorId, weaponId, type, headshot, deathVariant, wasKnocked, finisherId);
        }

        #endregion

        #region Respawn

        public static void WriteRespawn(NetWriter writer, in RespawnInfo respawn)
        {
            // Respawn layout: id, tick, full-float position, yaw, then current and maximum health
            // and shield, each floored at 0.
            Type(writer, GameMessage.Respawn);
            writer.WriteVarUInt((uint)respawn.NetId);
            writer.WriteVarUInt((uint)System.Math.Max(0L, respawn.Tick));
            WriteVector(writer, respawn.Position);
            writer.WriteAngle(respawn.Yaw);
            writer.WriteVarUInt((uint)Mathf.Max(0, respawn.Vitals.Health));
            writer.WriteVarUInt((uint)Mathf.Max(0, respawn.Vitals.Shield));
            writer.WriteVarUInt((uint)Mathf.Max(0, respawn.Vitals.MaxHealth));
            writer.WriteVarUInt((uint)Mathf.Max(0, respawn.Vitals.MaxShield));
        }

        /// <summary>
        /// Each vital is capped at 100000; the position goes through ReadVector, so a non-finite
        /// one lands at the origin.
        /// </summary>
        public static RespawnInfo ReadRespawn(NetReader reader) => new()
        {
            NetId = ReadId(reader),
            Tick = reader.ReadVarUInt(),
            Position = ReadVector(reader),
            Yaw = reader.ReadAngle(),
            Vitals = new Vitals
            {
                Health = (int)Mathf.Min(reader.ReadVarUInt(), 100000u),
                Shield = (int)Mathf.Min(reader.ReadVarUInt(), 100000u),
                MaxHealth = (int)Mathf.Min(reader.ReadVarUInt(), 100000u),
                MaxShield = (int)Mathf.Min(reader.ReadVarUInt(), 100000u),
            },
        };

        #endregion

        #region World and inventory

        public static void WriteExplosion(NetWriter writer, in ExplosionEvent explosion)
        {
            // Explosion layout: instigator, weapon, centimetre position, and a radius that is also
            // written in centimetres.
            Type(writer, GameMessage.Explosion);
            writer.WriteVarUInt((uint)Mathf.Max(0, explosion.InstigatorId));
            writer.WriteVarUInt((uint)Mathf.Max(0, explosion.WeaponId));
            WritePosition(writer, explosion.Position);
            writer.WriteCentimetres(explosion.Radius);
        }

        public static ExplosionEvent ReadExplosion(NetReader reader)
        {
            int instigatorId = ReadId(reader);
            int weaponId = ReadId(reader);
            Vector3 position = ReadPosition(reader);
            // The radius is clamped to 0..100 metres on read.
            float radius = Mathf.Clamp(reader.ReadCentimetres(), 0f, 100f);
            return new ExplosionEvent(instigatorId, weaponId, position, radius, false);
        }

        public static void WriteStack(this NetWriter writer, in ItemStack stack)
        {
            // An empty stack is a single 0; otherwise the id, a rarity byte, the count and the
            // charge follow, which makes an id of 0 the empty marker.
            if (stack.IsEmpty)
            {
                writer.WriteVarUInt(0);
                return;
            }

            writer.WriteVarUInt((uint)Mathf.Max(0, stack.Item.Id));
            // The rarity byte is shifted up by one so that 0 can mean none: a rarity whose enum
            // value is 2 goes out as 3, and ReadStack subtracts the one again.
            writer.WriteByte(stack.Rarity ? (byte)(stack.Rarity.Rarity + 1) : (byte)0);
            writer.WriteVarUInt((uint)Mathf.Clamp(stack.Count, 0, MaxStackCount));
            writer.WriteVarUInt((uint)Mathf.Clamp(stack.Charge, 0, MaxStackCount));
        }

        public static ItemStack ReadStack(this NetReader reader, IItemLookup items)
        {
            // A 0 id returns at once without reading further bytes, matching the writer's lone 0.
            int id = ReadId(reader);
            if (id == 0) return ItemStack.Empty;

            // The remaining fields are read before the lookup, so an unknown item or a zero count
            // still consumes its bytes and the reader stays aligned for what follows.
            int level = reader.ReadByte();
            int count = (int)Mathf.Min(reader.ReadVarUInt(), (uint)MaxStackCount);
            int charge = (int)Mathf.Min(reader.ReadVarUInt(), (uint)MaxStackCount);

            ItemDefinition item = items.Item(id);
            if (!item || count <= 0) return ItemStack.Empty;

            // Level 0 gives no rarity, and so does a level whose value minus one is not a defined
            // Rarity.
            RarityDefinition rarity = level > 0 && System.Enum.IsDefined(typeof(Rarity), level - 1)
                ? items.Rarity((Rarity)(level - 1)) : null;
            return new ItemStack(item, rarity, count, charge);
        }

        public static void WritePickupSpawn(NetWriter writer, in PickupInfo pickup)
        {
            // Pickup layout: id, stack, centimetre position.
            Type(writer, GameMessage.PickupSpawn);
            writer.WriteVarUInt((uint)Mathf.Max(0, pickup.NetId));
            writer.WriteStack(pickup.Stack);
            WritePosition(writer, pickup.Position);
        }

        public static PickupInfo ReadPickupSpawn(NetReader reader, IItemLookup items) => new()
        {
            NetId = ReadId(reader),
            Stack = reader.ReadStack(items),
            Position = ReadPosition(reader),
        };

        public static void WritePickupCount(NetWriter writer, int netId, int count)
        {
            Type(writer, GameMessage.PickupCount);
            writer.WriteVarUInt((uint)Mathf.Max(0, netId));
            // The count is clamped to 0..MaxStackCount here and capped at the same value on read.
            writer.WriteVarUInt((uint)Mathf.Clamp(count, 0, MaxStackCount));
        }

        public static (int NetId, int Count) ReadPickupCount(NetReader reader)
            => (ReadId(reader), (int)Mathf.Min(reader.ReadVarUInt(), (uint)MaxStackCount));

        public static void WriteRemoved(NetWriter writer, int netId)
        {
            Type(writer, GameMessage.Removed);
            writer.WriteVarUInt((uint)Mathf.Max(0, netId));
        }

        public static int ReadRemoved(NetReader reader) => ReadId(reader);

        /// <summary>The lid coming off <paramref name="netId"/> -- fire and forget.</summary>
        public static void WriteContainerOpened(NetWriter writer, int netId)
        {
            Type(writer, GameMessage.ContainerOpened);
            writer.WriteVarUInt((uint)Mathf.Max(0, netId));
        }

        public static int ReadContainerOpened(NetReader reader) => ReadId(reader);

        public static void WritePickedUp(NetWriter writer, in PickupEvent pickup)
        {
            Type(writer, GameMessage.PickedUp);
            writer.WriteVarUInt((uint)Mathf.Max(0, pickup.CharacterId));
            writer.WriteStack(pickup.Stack);
            WritePosition(writer, pickup.Position);
        }

        public static PickupEvent ReadPickedUp(NetReader reader, IItemLookup items)
        {
            // The stack is read into a local before the position, so the order of the reads
            // matches the order of the writes.
            int characterId = ReadId(reader);
            ItemStack stack = reader.ReadStack(items);
            return new PickupEvent(characterId, stack, ReadPosition(reader));
        }

        /// <summary>The whole of it, keyed to nobody.</summary>
        public static void WriteInventory(this NetWriter writer, InventoryState inventory)
        {
            // No lengths are written: the slot and ammo counts come from Inventory.SlotCount and
            // AmmoRules.TypeCount, so both ends must agree on them, and changing either changes
            // the format.
            for (int slot = 0; slot < Inventory.SlotCount; slot++) writer.WriteStack(inventory.Slots[slot]);
            for (int kind = 0; kind < AmmoRules.TypeCount; kind++)
                writer.WriteVarUInt((uint)Mathf.Clamp(inventory.Ammo[kind], 0, MaxStackCount));
            writer.WriteVarUInt((uint)Mathf.Clamp(inventory.Material, 0, MaxStackCount));
            // The selected slot goes as a signed varint.
            writer.WriteVarInt(inventory.Selected);
        }

        /// <summary>Decodes into <paramref name="into"/> rather than allocating.</summary>
        public static void ReadInventory(this NetReader reader, IItemLookup items, InventoryState into)
        {
            // Fills the arrays of into in place and overwrites every element; they must hold at
            // least SlotCount slots and TypeCount ammo entries.
            for (int slot = 0; slot < Inventory.SlotCount; slot++) into.Slots[slot] = reader.ReadStack(items);
            for (int kind = 0; kind < AmmoRules.TypeCount; kind++)
                into.Ammo[kind] = (int)Mathf.Min(reader.ReadVarUInt(), (uint)MaxStackCount);
            // Material is capped by Inventory.MaterialCap on read, while the writer clamps to
            // MaxStackCount, so the smaller of the two limits applies.
            into.Material = (int)Mathf.Min(reader.ReadVarUInt(), (uint)Inventory.MaterialCap);
            // The selected slot is clamped between Inventory.PickaxeSlot and 4.
            into.Selected = Mathf.Clamp(reader.ReadVarInt(), Inventory.PickaxeSlot, 4);
        }

        public static void WritePickupMoved(NetWriter writer, int netId, Vector3 position)
        {
            // Only the id and the centimetre position are sent.
            Type(writer, GameMessage.PickupMoved);
            writer.WriteVarUInt((uint)Mathf.Max(0, netId));
            WritePosition(writer, position);
        }

        public static (int NetId, Vector3 Position) ReadPickupMoved(NetReader reader)
            => (ReadId(reader), ReadPosition(reader));

        /// <summary>
        /// A build slot: kind byte, signed X, Z and level, facing byte; piece placement, damage and
        /// removal messages all lead with it.
        /// </summary>
        public static void WriteSlot(this NetWriter writer, in PieceSlot slot)
        {
            writer.WriteByte((byte)slot.Kind);
            writer.WriteVarInt(slot.X);
            writer.WriteVarInt(slot.Z);
            writer.WriteVarInt(slot.Level);
            writer.WriteByte(slot.Facing);
        }

        public static PieceSlot ReadSlot(this NetReader reader)
        {
            // Unknown kinds become Floor; the coordinates and level are taken as read, and the
            // facing byte is widened to int for the constructor.
            byte kind = reader.ReadByte();
            int x = reader.ReadVarInt();
            int z = reader.ReadVarInt();
            int level = reader.ReadVarInt();
            int facing = reader.ReadByte();
            return new PieceSlot(
                System.Enum.IsDefined(typeof(BuildPieceKind), kind) ? (BuildPieceKind)kind : BuildPieceKind.Floor,
                x, z, level, facing);
        }

        public static void WritePiecePlaced(NetWriter writer, in PieceInfo piece)
        {
            // Placement layout: slot, health, builder id.
            Type(writer, GameMessage.PiecePlaced);
            writer.WriteSlot(piece.Slot);
            writer.WriteVarUInt((uint)Mathf.Max(0, piece.Health));
            writer.WriteVarUInt((uint)Mathf.Max(0, piece.BuilderId));
        }

        public static PieceInfo ReadPiecePlaced(NetReader reader) => new()
        {
            Slot = reader.ReadSlot(),
            Health = (int)Mathf.Min(reader.ReadVarUInt(), 100000u),
            BuilderId = ReadId(reader),
        };

        /// <summary>Damage, with the health that REMAINS.</summary>
        public static void WritePieceDamaged(NetWriter writer, in PieceSlot slot, int health, int amount, Vector3 point)
        {
            // Health is a signed varint here, so a value below zero travels as written; the amount
            // is floored at 0.
            Type(writer, GameMessage.PieceDamaged);
            writer.WriteSlot(slot);
            writer.WriteVarInt(health);
            writer.WriteVarUInt((uint)Mathf.Max(0, amount));
            WritePosition(writer, point);
        }

        /// <summary>
        /// Remaining health is clamped to ±100000 and the amount capped at 100000.
        /// </summary>
        public static (PieceSlot Slot, int Health, int Amount, Vector3 Point) ReadPieceDamaged(NetReader reader)
            => (reader.ReadSlot(), Mathf.Clamp(reader.ReadVarInt(), -100000, 100000),
                (int)Mathf.Min(reader.ReadVarUInt(), 100000u), ReadPosition(reader));

        /// <summary>Collapsed flags a FALL.</summary>
        public static void WritePieceRemoved(NetWriter writer, in PieceSlot slot, bool collapsed)
        {
            // The slot, then the collapsed flag.
            Type(writer, GameMessage.PieceRemoved);
            writer.WriteSlot(slot);
            writer.WriteBool(collapsed);
        }

        public static (PieceSlot Slot, bool Collapsed) ReadPieceRemoved(NetReader reader)
            => (reader.ReadSlot(), reader.ReadBool());

        public static void WriteHarvested(NetWriter writer, in HarvestEvent harvest)
        {
            // Harvest layout: character, amount, point, kind byte.
            Type(writer, GameMessage.Harvested);
            writer.WriteVarUInt((uint)Mathf.Max(0, harvest.CharacterId));
            writer.WriteVarUInt((uint)Mathf.Max(0, harvest.Amount));
            WritePosition(writer, harvest.Point);
            writer.WriteByte((byte)harvest.Kind);
        }

        public static HarvestEvent ReadHarvested(NetReader reader)
        {
            int characterId = ReadId(reader);
            // The amount is capped at 500, and an unknown kind reads as Wood.
            int amount = (int)Mathf.Min(reader.ReadVarUInt(), 500u);
            Vector3 point = ReadPosition(reader);
            int kind = reader.ReadByte();
            return new HarvestEvent(characterId, amount, point,
                System.Enum.IsDefined(typeof(HarvestKind), kind) ? (HarvestKind)kind : HarvestKind.Wood);
        }

        public static void WriteMatchStarted(NetWriter writer, long tick, float busAngle, float busSide,
            System.Collections.Generic.IReadOnlyList<(int NetId, int Team)> teams = null)
        {
            // The tick and the two bus floats come first, then an optional team list; a null list
            // writes a count of 0.
            Type(writer, GameMessage.MatchStarted);
            writer.WriteVarUInt((uint)System.Math.Max(0L, tick));
            writer.WriteFloat(busAngle);
            writer.WriteFloat(busSide);
            // The team list is cut at 256 entries, the same cap the reader applies.
            int count = (teams != null ? Mathf.Min(teams.Count, 256) : 0);
            writer.WriteVarUInt((uint)count);
            for (int i = 0; i < count; i++)
            {
                writer.WriteVarUInt((uint)Mathf.Max(0, teams[i].NetId));
                writer.WriteVarUInt((uint)Mathf.Max(0, teams[i].Team));
            }
        }

        public static (long Tick, float BusAngle, float BusSide) ReadMatchStarted(NetReader reader)
            => ReadMatchStarted(reader, null);

        /// <summary>
        /// Both bus floats pass through Finite and the second is clamped to -1..1; the tick is read
        /// as an unsigned varint and widened to long on return.
        /// </summary>
        public static (long Tick, float BusAngle, float BusSide) ReadMatchStarted(NetReader reader,
            System.Collections.Generic.List<(int NetId, int Team)> teams)
        {
            (uint Tick, float BusAngle, float BusSide) head = (reader.ReadVarUInt(),
                Finite(reader.ReadFloat()), Mathf.Clamp(Finite(reader.ReadFloat()), -1f, 1f));
            // A null list is allowed: its entries are still read and then discarded, so the reader
            // ends past them.
            teams?.Clear();
            int count = (int)Mathf.Min(reader.ReadVarUInt(), 256u);
            for (int i = 0; i < count && !reader.Failed; i++)
            {
                // Each team is capped at MaxLobbyMembers rather than passed through ReadId.
                int netId = ReadId(reader), team = (int)Mathf.Min(reader.ReadVarUInt(), MaxLobbyMembers);
                teams?.Add((netId, team));
            }
            return (head.Tick, head.BusAngle, head.BusSide);
        }

        public static void WriteStormPhase(NetWriter writer, in StormPhaseInfo phase)
        {
            // Storm layout: index, skipped flag, start time, from centre and radius, to centre and
            // radius, shrink time, wait end; the two times are doubles and the rest floats.
            Type(writer, GameMessage.StormPhase);
            writer.WriteVarUInt((uint)Mathf.Max(0, phase.Index));
            writer.WriteBool(phase.Skipped);
            writer.WriteDouble(phase.Start);
            WriteVector(writer, phase.FromCenter);
            writer.WriteFloat(phase.FromRadius);
            WriteVector(writer, phase.ToCenter);
            writer.WriteFloat(phase.ToRadius);
            writer.WriteFloat(phase.ShrinkTime);
            writer.WriteDouble(phase.WaitEnd);
        }

        /// <summary>
        /// The index is capped at 100, the radii and shrink time are made finite and non-negative,
        /// and both times pass through FiniteTime.
        /// </summary>
        public static StormPhaseInfo ReadStormPhase(NetReader reader) => new()
        {
            Index = (int)Mathf.Min(reader.ReadVarUInt(), 100u),
            Skipped = reader.ReadBool(),
            Start = FiniteTime(reader.ReadDouble()),
            FromCenter = ReadVector(reader),
            // never NEGATIVE
            FromRadius = Mathf.Max(0f, Finite(reader.ReadFloat())),
            ToCenter = ReadVector(reader),
            ToRadius = Mathf.Max(0f, Finite(reader.ReadFloat())),
            ShrinkTime = Mathf.Max(0f, Finite(reader.ReadFloat())),
            WaitEnd = FiniteTime(reader.ReadDouble()),
        };

        /// <summary>
        /// Non-finite times become 0 and finite ones are clamped to 0..10,000,000, so -3 reads as
        /// 0.
        /// </summary>
        private static double FiniteTime(double value) => double.IsFinite(value) ? System.Math.Clamp(value, 0d, 10000000d) : 0d;

        /// <summary>A container the mover settled, at the yaw it settled on.</summary>
        public static void WriteDropSpawned(NetWriter writer, int containerId, Vector3 position, float yaw)
        {
            // Container id, full-float position, then the yaw as an angle.
            Type(writer, GameMessage.DropSpawned);
            writer.WriteVarUInt((uint)Mathf.Max(0, containerId));
            WriteVector(writer, position);
            writer.WriteAngle(yaw);
        }

        public static (int ContainerId, Vector3 Position, float Yaw) ReadDropSpawned(NetReader reader)
            => (ReadId(reader), ReadVector(reader), reader.ReadAngle());

        #endregion

        #region Vehicles

        public static void WriteWatch(NetWriter writer, int netId)
        {
            // Only the watched id follows the type byte.
            Type(writer, GameMessage.Watch);
            writer.WriteVarUInt((uint)Mathf.Max(0, netId));
        }

        public static int ReadWatch(NetReader reader) => ReadId(reader);

        /// <param name="first">Who, by NetId -- 0 (or unknown) lands on the first living survivor.</param>
        public static void WriteSpectate(NetWriter writer, int first = 0)
        {
            Type(writer, GameMessage.Spectate);
            writer.WriteVarUInt((uint)Mathf.Max(0, first));
        }

        public static int ReadSpectate(NetReader reader) => ReadId(reader);

        /// <summary>
        /// A count, then each id floored at 0; the reader caps the count at 1024.
        /// </summary>
        public static void WriteDowns(NetWriter writer, System.Collections.Generic.IReadOnlyList<int> ids)
        {
            Type(writer, GameMessage.Downs);
            writer.WriteVarUInt((uint)ids.Count);
            foreach (int id in ids) writer.WriteVarUInt((uint)Mathf.Max(0, id));
        }

        public static void ReadDowns(NetReader reader, System.Collections.Generic.List<int> into)
        {
            // The list is cleared first, so an empty or failed read leaves it empty, and the loop
            // stops once the reader fails.
            into.Clear();
            for (int count = (int)Mathf.Min(reader.ReadVarUInt(), 1024u), i = 0; i < count && !reader.Failed; i++)
                into.Add(ReadId(reader));
        }

        /// <summary>
        /// The seat is signed and the along value a raw float; the reader clamps the seat to -8..8
        /// and along to 0..1.
        /// </summary>
        public static void WriteVehicleSeat(NetWriter writer, in VehicleSeatInfo seat)
        {
            Type(writer, GameMessage.VehicleSeat);
            writer.WriteVarUInt((uint)Mathf.Max(0, seat.VehicleId));
            writer.WriteVarInt(seat.Seat);
            writer.WriteVarUInt((uint)System.Math.Max(0L, seat.Tick));
            writer.WriteFloat(seat.Along);
        }

        /// <summary>
        /// Rider, car and signed seat; the reader clamps the seat to -1..8.
        /// </summary>
        public static void WriteRiding(NetWriter writer, int riderId, int carId, int seat)
        {
            Type(writer, GameMessage.Riding);
            writer.WriteVarUInt((uint)Mathf.Max(0, riderId));
            writer.WriteVarUInt((uint)Mathf.Max(0, carId));
            writer.WriteVarInt(seat);
        }

        public static (int RiderId, int CarId, int Seat) ReadRiding(NetReader reader)
            => (ReadId(reader), ReadId(reader), Mathf.Clamp(reader.ReadVarInt(), -1, 8));

        public static VehicleSeatInfo ReadVehicleSeat(NetReader reader) => new()
        {
            VehicleId = ReadId(reader),
            Seat = Mathf.Clamp(reader.ReadVarInt(), -8, 8),
            Tick = reader.ReadVarUInt(),
            Along = Mathf.Clamp01(Finite(reader.ReadFloat())),
        };

        /// <summary>A vehicle's controlled state: the transform and the drive readout the dashboard shows.</summary>
        public static void WriteCar(NetWriter writer, in CarState car)
        {
            // A car record with no type byte, appended to the current message: id, centimetre
            // position, three Euler angles, speed, steer, throttle, health, fuel share and a flag
            // byte, plus the airborne velocities when not grounded.
            writer.WriteVarUInt((uint)Mathf.Max(0, car.NetId));
            WritePosition(writer, car.Position);
            // The rotation goes as Euler angles and is rebuilt with Quaternion.Euler on read,
            // which gives the same orientation up to the angle rounding, though not always the
            // same three numbers.
            Vector3 angles = car.Rotation.eulerAngles;
            writer.WriteAngle(angles.x);
            writer.WriteAngle(angles.y);
            writer.WriteAngle(angles.z);
            // Speed is clamped to ±100 and sent in hundredths: 12.34 goes out as 1234 and reads
            // back as 12.34.
            writer.WriteVarInt(Mathf.RoundToInt(Mathf.Clamp(car.Speed, -100f, 100f) * 100f));
            // Steer goes in quarter units clamped to ±127, which covers about ±31.75: a steer of
            // 30 writes 120 and reads back as 30. Throttle uses the same signed-byte scheme as the
            // move axes, scaled by 127.
            writer.WriteByte((byte)(sbyte)Mathf.RoundToInt(Mathf.Clamp(car.Steer * 4f, -127f, 127f)));
            writer.WriteByte((byte)(sbyte)Mathf.RoundToInt(Mathf.Clamp(car.Throttle, -1f, 1f) * 127f));
            writer.WriteVarUInt((uint)Mathf.Max(0, car.Health));

            writer.WriteUnit(car.FuelShare);

            CarFlags flags = CarFlags.None;
            if (car.Grounded) flags |= CarFlags.Grounded;
            if (car.Drowned) flags |= CarFlags.Drowned;
            writer.WriteByte((byte)flags);
            // Only an airborne car carries vertical speed and flat x and z velocity, each in
            // hundredths within ±100; a grounded car omits them and the reader leaves them at
            // zero.
            if (!car.Grounded)
            {
                writer.WriteVarInt(Mathf.RoundToInt(Mathf.Clamp(car.VerticalSpeed, -100f, 100f) * 100f));
                writer.WriteVarInt(Mathf.RoundToInt(Mathf.Clamp(car.FlatVelocity.x, -100f, 100f) * 100f));
                writer.WriteVarInt(Mathf.RoundToInt(Mathf.Clamp(car.FlatVelocity.z, -100f, 100f) * 100f));
            }
        }

        public static CarState ReadCar(NetReader reader)
        {
            CarState car = new()
            {
                NetId = ReadId(reader),
                Position = ReadPosition(reader),
            };
            float x = reader.ReadAngle();
            float y = reader.ReadAngle();
            float z = reader.ReadAngle();
            // The three angles are read into locals in write order first, then combined.
            car.Rotation = Quaternion.Euler(x, y, z);
            car.Speed = reader.ReadVarInt() / 100f;
            car.Steer = (sbyte)reader.ReadByte() / 4f;
            car.Throttle = (sbyte)reader.ReadByte() / 127f;
            car.Health = (int)Mathf.Min(reader.ReadVarUInt(), 100000u);
            car.FuelShare = reader.ReadUnit();

            CarFlags flags = (CarFlags)reader.ReadByte();
            car.Grounded = (flags & CarFlags.Grounded) != 0;
            car.Drowned = (flags & CarFlags.Drowned) != 0;
            if (!car.Grounded)
            {
                car.VerticalSpeed = reader.ReadVarInt() / 100f;
                car.FlatVelocity = new Vector3(reader.ReadVarInt() / 100f, 0f, reader.ReadVarInt() / 100f);
            }
            return car;
        }

        #endregion

        /// <summary>
        /// Maps a byte onto an enum: a defined value is converted, anything else becomes
        /// default(T), the zero value. Shot hits, zones and damage types are read through it.
        /// </summary>
        private static T Clamp<T>(byte value) where T : struct, System.Enum
            => System.Enum.IsDefined(typeof(T), (int)value) ? (T)System.Enum.ToObject(typeof(T), value) : default;

        #region Lobby

        /// <summary>The look rides the join.</summary>
        public static void WriteLook(this NetWriter writer, in CharacterLook look)
        {
            // Five strings in a fixed order; ReadLook caps each one at MaxSceneBytes.
            writer.WriteString(look.Body);
            writer.WriteString(look.Style);
            writer.WriteString(look.Hat);
            writer.WriteString(look.Face);
            writer.WriteString(look.Back);
        }

        public static CharacterLook ReadLook(this NetReader reader) => new()
        {
            Body = reader.ReadString(MaxSceneBytes),
            Style = reader.ReadString(MaxSceneBytes),
            Hat = reader.ReadString(MaxSceneBytes),
            Face = reader.ReadString(MaxSceneBytes),
            Back = reader.ReadString(MaxSceneBytes),
        };

        public static void WriteLobbyChoice(NetWriter writer, in LobbyChoice choice)
        {
            // Lobby choice layout: look, ready flag, the member wanted, and the team clamped to
            // 0..2.
            Type(writer, GameMessage.LobbyChoice);
            writer.WriteLook(choice.Look);
            writer.WriteBool(choice.Ready);
            writer.WriteVarInt(choice.Wants);
            // the team rides the choice EXPLICITLY
            writer.WriteByte((byte)Mathf.Clamp(choice.Team, 0, 2));
        }

        public static LobbyChoice ReadLobbyChoice(NetReader reader) => new()
        {
            Look = reader.ReadLook(),
            Ready = reader.ReadBool(),
            // -1 (nobody) or the id of the member asked for, as MatchLobby keeps it.
            Wants = Mathf.Max(MatchLobby.NoOne, reader.ReadVarInt()),
            Team = Mathf.Clamp((int)reader.ReadByte(), 0, 2),
        };

        public static void WriteLobbyState(NetWriter writer, MatchLobby lobby)
        {
            // Lobby state layout: rules, dedicated flag, countdown, then up to MaxLobbyMembers
            // member rows, each with an optional look.
            Type(writer, GameMessage.LobbyState);
            lobby.Rules.Write(writer);
            writer.WriteBool(lobby.Dedicated);
            // The countdown goes as tenths rounded up and clamped to 0..36000, so 4.21 seconds
            // writes 43 and reads back as 4.3, and the longest countdown that survives is 3600
            // seconds.
            writer.WriteVarUInt((uint)Mathf.Clamp(Mathf.CeilToInt(lobby.StartsIn * 10f), 0, 36000));
            var members = lobby.Members;
            int count = Mathf.Min(members.Count, MaxLobbyMembers);
            writer.WriteVarUInt((uint)count);

            for (int i = 0; i < count; i++)
            {
                MatchLobby.Member member = members[i];
                writer.WriteVarUInt((uint)Mathf.Max(0, member.Id));
                writer.WriteString(member.Name);
                writer.WriteBool(member.Ready);
                writer.WriteVarInt(member.Wants);
                writer.WriteByte((byte)Mathf.Clamp(member.Team, 0, 2));
                writer.WriteBool(member.HasLook);
                if (member.HasLook) writer.WriteLook(member.Look);
            }
        }

        public static MatchRules ReadLobbyState(NetReader reader, System.Collections.Generic.List<MatchLobby.Member> into)
            => ReadLobbyState(reader, into, out _, out _);

        public static MatchRules ReadLobbyState(NetReader reader, System.Collections.Generic.List<MatchLobby.Member> into,
            out bool dedicated, out float startsIn)
        {
            // The list is cleared before anything is read, so a reused list never mixes old and
            // new members.
            into.Clear();
            MatchRules rules = MatchRules.Read(reader);
            dedicated = reader.ReadBool();
            // The countdown and the member count are capped before use; members are then read in
            // the writer's field order, and the loop stops once the reader fails.
            startsIn = Mathf.Min(reader.ReadVarUInt(), 36000u) / 10f;
            int count = (int)Mathf.Min(reader.ReadVarUInt(), (uint)MaxLobbyMembers);

            for (int i = 0; i < count && !reader.Failed; i++)
            {
                MatchLobby.Member member = new()
                {
                    Id = ReadId(reader),
                    Name = reader.ReadString(MaxSceneBytes),
                    Ready = reader.ReadBool(),
                    Wants = Mathf.Max(MatchLobby.NoOne, reader.ReadVarInt()),
                    Team = Mathf.Clamp((int)reader.ReadByte(), 0, 2),
                };
                member.HasLook = reader.ReadBool();
                if (member.HasLook) member.Look = reader.ReadLook();
                into.Add(member);
            }

            return rules;
        }

        /// <summary>Teammates' map pings: who pinged, and where.</summary>
        public static void WriteTeamPing(NetWriter writer, int pingerId, Vector3 point)
        {
            // A set ping: id, then a full-float point. The clear form uses the same type byte with
            // the point left off.
            Type(writer, GameMessage.TeamPing);
            writer.WriteVarUInt((uint)Mathf.Max(0, pingerId));
            WriteVector(writer, point);
        }

        public static (int PingerId, Vector3 Point) ReadTeamPing(NetReader reader)
            => (ReadId(reader), ReadVector(reader));

        /// <summary>A ping ZERO bytes past the id is a CLEAR.</summary>
        public static void WriteTeamPingCleared(NetWriter writer, int pingerId)
        {
            // Same type byte as a set ping, with nothing after the id.
            Type(writer, GameMessage.TeamPing);
            writer.WriteVarUInt((uint)Mathf.Max(0, pingerId));
        }

        /// <returns>Id only = the ping was CLEARED; id plus point = a marker at the point.</returns>
        public static (int PingerId, Vector3? Point) ReadTeamPingOrCleared(NetReader reader)
        {
            // The two forms are told apart only by whether bytes remain after the id, so nothing
            // may be appended after a ping in either form. ReadTeamPing always reads a point and
            // suits only the set form.
            int pingerId = ReadId(reader);
            return reader.Remaining == 0 ? (pingerId, (Vector3?)null) : (pingerId, ReadVector(reader));
        }

        /// <summary>
        /// A SPOT ping: a live world position of a specific enemy. <paramref name="enemyId"/> is
        /// the presence NetId of the spotted fighter; 0 = nobody spotted.
        /// </summary>
        public static void WriteTeamSpot(NetWriter writer, int pingerId, int enemyId)
        {
            // Pinger, then enemy id, both floored at 0.
            Type(writer, GameMessage.TeamSpot);
            writer.WriteVarUInt((uint)Mathf.Max(0, pingerId));
            writer.WriteVarUInt((uint)Mathf.Max(0, enemyId));
        }

        public static (int PingerId, int EnemyId) ReadTeamSpot(NetReader reader)
            => (ReadId(reader), ReadId(reader));

        #endregion

        #region Combat phases

        /// <summary>A fighter on the ground rather than dead -- everyone else's screen shows the down.</summary>
        public static void WriteKnock(NetWriter writer, in KnockEvent knock)
        {
            // Knock layout: target, instigator, weapon, type, headshot; the reader maps an
            // undefined type to the enum's zero value.
            Type(writer, GameMessage.Knock);
            writer.WriteVarUInt((uint)Mathf.Max(0, knock.TargetId));
            writer.WriteVarUInt((uint)Mathf.Max(0, knock.InstigatorId));
            writer.WriteVarUInt((uint)Mathf.Max(0, knock.WeaponId));
            writer.WriteByte((byte)knock.Type);
            writer.WriteBool(knock.Headshot);
        }

        public static KnockEvent ReadKnock(NetReader reader)
        {
            int targetId = ReadId(reader);
            int instigatorId = ReadId(reader);
            int weaponId = ReadId(reader);
            DamageType type = Clamp<DamageType>(reader.ReadByte());
            bool headshot = reader.ReadBool();
            return new KnockEvent(targetId, instigatorId, weaponId, type, headshot);
        }

        /// <summary>
        /// The REVIVED character reaches every client through its snapshot row already upright
        /// (the knocked bit came away) -- this is the heard verb.
        /// </summary>
        public static void WriteRevive(NetWriter writer, in ReviveEvent revive)
        {
            // Target, then reviver.
            Type(writer, GameMessage.Revive);
            writer.WriteVarUInt((uint)Mathf.Max(0, revive.TargetId));
            writer.WriteVarUInt((uint)Mathf.Max(0, revive.ReviverId));
        }

        /// <summary>
        /// C# evaluates constructor arguments left to right, so the first ReadId is the target and
        /// the second the reviver, matching the write order.
        /// </summary>
        public static ReviveEvent ReadRevive(NetReader reader) => new(ReadId(reader), ReadId(reader));

        /// <summary>
        /// The teammate panel's whole content: HP, and where the revive stands.
        /// <paramref name="mate"/> null says there is no teammate in this lobby, which is the
        /// common case -- a leading zero bit.
        /// </summary>
        public static void WriteMate(this NetWriter writer, in MateState? mate)
        {
            // A presence bool, then for a teammate the id, health, shield, a flag byte and the
            // revive progress.
            writer.WriteBool(mate.HasValue);
            if (!mate.HasValue) return;

            MateState state = mate.Value;
            writer.WriteVarUInt((uint)Mathf.Max(0, state.NetId));
            writer.WriteVarUInt((uint)Mathf.Max(0, state.Health));
            writer.WriteVarUInt((uint)Mathf.Max(0, state.Shield));
            // Bit 1 is knocked and bit 2 is alive: a knocked living teammate writes 3 and a dead
            // one 0.
            writer.WriteByte((byte)((state.Knocked ? 1 : 0) | (state.Alive ? 2 : 0)));
            writer.WriteUnit(state.ReviveProgress);
        }

        public static MateState? ReadMate(this NetReader reader)
        {
            // False means no teammate, and nothing more is read.
            if (!reader.ReadBool()) return null;

            MateState state = new()
            {
                NetId = ReadId(reader),
                Health = (int)Mathf.Min(reader.ReadVarUInt(), 100000u),
                Shield = (int)Mathf.Min(reader.ReadVarUInt(), 100000u),
            };
            int flags = reader.ReadByte();
            state.Knocked = (flags & 1) != 0;
            state.Alive = (flags & 2) != 0;
            state.ReviveProgress = reader.ReadUnit();
            return state;
        }

        #endregion

        /// <summary>
        /// The values of these private flag sets are the bits on the wire, so both ends must use
        /// the same numbering.
        /// </summary>
        [System.Flags]
        private enum CarFlags : byte
        {
            None = 0,
            Grounded = 1,
            Drowned = 2,
        }

        /// <summary>
        /// All eight bits are taken, so one more optional command field would need a wider extras
        /// field.
        /// </summary>
        [System.Flags]
        private enum CommandExtras : byte
        {
            None = 0,
            AimOrigin = 1,
            SelectSlot = 2,
            CycleSlot = 4,
            SelectPiece = 8,
            Swap = 16,
            Drop = 32,
            ViewTick = 64,
            InteractTarget = 128,
        }

        /// <summary>
        /// Six bits are used, leaving two spare in the byte.
        /// </summary>
        [System.Flags]
        private enum OwnerFlags : byte
        {
            None = 0,
            Alive = 1,
            Knocked = 2,
            Crouched = 4,
            Sprinting = 8,
            WantsCrouch = 16,
            JumpedThisAirPhase = 32,
        }

        [System.Flags]
        private enum ShotFlags : byte
        {
            None = 0,
            FirstPellet = 1,
            Launched = 2,
            Impact = 4,
        }

        /// <summary>
        /// Holding decides whether a full character row carries the held item pair.
        /// </summary>
        [System.Flags]
        private enum StateFlags : byte
        {
            None = 0,
            Alive = 1,
            Knocked = 2,
            Crouched = 4,
            Sprinting = 8,
            Holding = 16,
        }

        /// <summary>
        /// One bit per group of CharacterWire fields; only the groups set here follow the change
        /// byte in a delta row.
        /// </summary>
        [System.Flags]
        private enum WireChanges : byte
        {
            None = 0,
            FlagsAndModes = 1,
            Position = 2,
            Velocity = 4,
            Yaw = 8,
            Pitch = 16,
            Held = 32,
        }
    }
}
