namespace Squall.UI
{
    /// <summary>
    /// The picture of the match a replay shows, as handed to the views that draw a player: the
    /// score, the vitals, the kit, and where everyone is and points. During a replay those views
    /// ask here first, and here they get what was true at the tick the replay has reached, out of
    /// the states the recorder kept. Outside a replay every answer is "the live value", and the
    /// caller never has to know which.
    ///
    /// One replay at a time: <see cref="ReplayRecorder"/> installs itself here through
    /// <see cref="Begin"/> and takes itself off through <see cref="End"/>. Everything on an entity
    /// the recorder does not know falls through to the live value untouched.
    /// </summary>
    public static class ReplayHud
    {
        static ReplayRecorder s_recorder;
        static Squall.Simulation.MatchSimulation s_match;
        static readonly System.Collections.Generic.Dictionary<Squall.Characters.SimCharacter, int> s_index = new();
        static long s_tick;
        static long s_fired;

        /// <summary>
        /// Somebody is being watched back to — every asker below answers from the recording
        /// until this is cleared.
        /// </summary>
        public static bool Active => s_recorder != null;

        /// <summary>
        /// A kill feed to fill from the recording as well: an elimination happened in the
        /// replayed match. Raised in the order the recording holds them, and only ever raised
        /// during a replay.
        /// </summary>
        public static event System.Action<Squall.Simulation.EliminationEvent> EliminationShown;

        internal static void Begin(ReplayRecorder recorder, Squall.Simulation.MatchSimulation match, long start)
        {
            s_recorder = recorder;
            s_match = match;
            s_tick = start;
            // One before the start, so an elimination recorded on the start tick itself still
            // counts as not yet dealt by EliminationsToCome.
            s_fired = start - 1L;
            // Entries from an earlier replay would otherwise still map characters to indices of
            // the old recording.
            s_index.Clear();
            var roster = recorder.Characters;
            for (int i = 0; i < roster.Count; i++)
            {
                // Null slots are skipped, but each kept entry stays at its roster position so the
                // index matches the recorder's frame numbering.
                if (roster[i] != null)
                    s_index[roster[i]] = i;
            }
        }

        /// <summary>
        /// Only moves the tick the askers read from; the kill feed is caught up separately through
        /// ShowEliminations.
        /// </summary>
        internal static void Show(long tick) => s_tick = tick;

        /// <summary>
        /// Catch the kill feed up from the recording, oldest first: every elimination after
        /// <paramref name="after"/> and up to <paramref name="upTo"/> is raised.
        /// </summary>
        internal static void ShowEliminations(long after, long upTo)
        {
            // Recorded before the null check, so the mark of what has been dealt moves even when
            // there is nothing to raise.
            s_fired = upTo;
            if (s_recorder == null)
                return;
            var all = s_recorder.Eliminations;
            for (int i = 0; i < all.Count; i++)
            {
                var (tick, e) = all[i];
                // The range excludes after and includes upTo, so consecutive calls whose after is
                // the previous upTo never raise the same elimination twice.
                if (tick > after && tick <= upTo)
                    EliminationShown?.Invoke(e);
            }
        }

        internal static void End()
        {
            s_recorder = null;
            s_match = null;
            s_index.Clear();
        }

        /// <summary>The state <paramref name="character"/> had at the watcher's tick, if a replay is on and knows it.</summary>
        public static bool TryFrame(Squall.Characters.SimCharacter character, out ReplayRecorder.CharacterFrame frame)
        {
            frame = default;
            // On any false result, frame stays default and callers fall back to the live value.
            return s_recorder != null && character != null
                && s_index.TryGetValue(character, out int index)
                && s_recorder.TryGetFrame(index, s_tick, out frame);
        }

        /// <summary>Whether the watcher is being shown <paramref name="character"/> standing.</summary>
        public static bool IsAlive(Squall.Characters.SimCharacter character)
            => TryFrame(character, out var frame) ? frame.State.Alive : character.IsAlive;

        /// <summary>The health and barrier showing, rebuilt from the recording.</summary>
        public static Squall.Simulation.Vitals VitalsOf(Squall.Characters.SimCharacter character)
            => TryFrame(character, out var frame) ? frame.Vitals : character.Vitals;

        /// <summary>
        /// What the kit said at the watcher's tick — `live` when the recording has no answer.
        /// </summary>
        public static Squall.Simulation.Inventory InventoryOf(Squall.Characters.SimCharacter character, Squall.Simulation.Inventory live)
        {
            if (s_recorder == null || character == null || !s_index.TryGetValue(character, out int index))
                return live;
            // A known character can still have no kit recorded at this tick; the live kit stands
            // in.
            return s_recorder.InventoryAt(index, s_tick) ?? live;
        }

        /// <summary>Where the watcher is being shown them standing; the live transform when they are not in it.</summary>
        public static UnityEngine.Vector3 PositionOf(Squall.Characters.SimCharacter character)
            => TryFrame(character, out var frame) ? frame.State.Position : character.transform.position;

        /// <summary>Which way the watcher is being shown them looking.</summary>
        public static float YawOf(Squall.Characters.SimCharacter character)
            => TryFrame(character, out var frame) ? frame.State.Yaw : character.Current.Yaw;

        /// <summary>Every shot in the air at the watcher's tick — `live` outside a replay.</summary>
        public static System.Collections.Generic.IReadOnlyList<Squall.Weapons.ProjectileSystem.Projectile> Flying(System.Collections.Generic.IReadOnlyList<Squall.Weapons.ProjectileSystem.Projectile> live)
            => s_recorder == null ? live : s_recorder.Flying(s_tick);

        /// <summary>
        /// The count at the newest recorded point less the ones the replay has not dealt yet,
        /// so the score says what the replay has had happen. `live` outside a replay.
        /// </summary>
        public static int EliminationsOf(Squall.Characters.SimCharacter character, int live)
        {
            if (s_recorder == null || character == null)
                return live;
            // For example, 5 kills at the newest point with 2 still to come shows 3.
            int atNewest = s_recorder.EliminationsAtNewest(character, live);
            return atNewest - EliminationsToCome(character);
        }

        /// <summary>
        /// How many of <paramref name="character"/>'s kills the recording holds but the replay
        /// has not dealt yet. Zero outside a replay.
        /// </summary>
        public static int EliminationsToCome(Squall.Characters.SimCharacter character)
        {
            if (s_recorder == null || character == null)
                return 0;
            var all = s_recorder.Eliminations;
            int toCome = 0;
            for (int i = 0; i < all.Count; i++)
            {
                var (tick, e) = all[i];
                // Anything after the dealt mark is still ahead of the replay, matching the
                // half-open range used by ShowEliminations.
                if (tick > s_fired && Credits(in e, character.EntityId))
                    toCome++;
            }
            return toCome;
        }

        /// <summary>
        /// Killing yourself or a teammate earns no credit; with no match set, only the self-kill
        /// rule applies.
        /// </summary>
        static bool Credits(in Squall.Simulation.EliminationEvent elimination, int entityId)
            => elimination.InstigatorId == entityId
            && elimination.TargetId != entityId
            && (s_match == null || !s_match.AreTeamMates(elimination.InstigatorId, elimination.TargetId));
    }
}
