/*
 * Checks the match simulation's core rules: the order of each tick's phases, paused stepping,
 * damage under authority, knocks, revives, respawns, entity lookups and scene entity numbering.
 * World builds small matches the way the scene bootstrap does, with manual stepping, so ticks come
 * only from StepTick or Run. Run pushes one frame and syncs physics before each tick. Orders is
 * the scripted command source that the inventory, input and simulation tests steer bodies with.
 */
using System.Collections.Generic;
using Squall.Building;
using Squall.Characters;
using Squall.Items;
using Squall.Simulation;
using Squall.UI;
using Squall.Weapons;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Squall.Tests
{
    public class SimulationTests
    {
        [Fact]
        public void ATickMovesEveryoneThenActsThenEndsInIdOrderAndThenCompletes()
        {
            var match = World.Match();
            var log = new List<string>();
            match.Register(new Probe(9, log));
            match.Register(new Probe(5, log));
            match.TickEnding += () => log.Add("ending " + match.Clock.Tick);
            match.TickCompleted += tick => log.Add("completed " + tick + " " + match.Clock.Tick);
            match.StepTick();
            // Entities registered as 9 then 5 still run in id order: every movement step, then
            // every action, then every end step. TickEnding still sees tick 0, and TickCompleted
            // receives 1 with the clock already at 1.
            Assert.Equal("M5 M9 A5 A9 E5 E9 ending 0 completed 1 1", string.Join(" ", log));

            // With frame-driven stepping, a paused frame of 0.11 s adds no tick. Once unpaused,
            // the same frame advances the clock from 1 to 4.
            match.ManualStepping = false;
            match.Paused = true;
            PlayerLoop.Frame(0.11f);
            Assert.Equal(1, match.Clock.Tick);
            match.Paused = false;
            PlayerLoop.Frame(0.11f);
            Assert.Equal(4, match.Clock.Tick);
        }

        [Fact]
        public void TheAuthorityDealsDamageShieldFirstKnocksWhileAMateStandsAndCreditsTheKnocker()
        {
            var match = World.Match();
            var target = World.Body("Target", Vector3.zero, team: 1);
            var mate = World.Body("Mate", Vector3.right * 5f, team: 1);
            var knocker = World.Body("Knocker", Vector3.forward * 9f, team: 2);
            var finisher = World.Body("Finisher", Vector3.back * 9f, team: 2);
            var knocks = new List<KnockEvent>();
            var outs = new List<EliminationEvent>();
            match.Knocked += knocks.Add;
            match.Eliminated += outs.Add;
            target.Configure(DefaultAssets.Movement, startShield: 50);
            match.HasAuthority = false;
            // Neither a hit without authority nor one with damage disabled changes anything: the
            // target stays at 50 shield and 100 health.
            World.Hit(target, knocker, 70);
            match.HasAuthority = true;
            match.DamageEnabled = false;
            World.Hit(target, knocker, 70);
            Assert.Equal((50, 100), (target.Vitals.Shield, target.Vitals.Health));

            match.DamageEnabled = true;
            // 70 damage takes all 50 shield first and the remaining 20 from health, leaving 0 and
            // 80.
            World.Hit(target, knocker, 70);
            Assert.Equal((0, 80), (target.Vitals.Shield, target.Vitals.Health));
            // 100 more is over the 80 health left. Because a mate still stands, the target is
            // knocked with KnockHealth, and the one knock is credited to the knocker.
            World.Hit(target, knocker, 100);
            Assert.Equal((true, match.Knock.KnockHealth), (target.Knocked, target.Vitals.Health));
            Assert.Equal(knocker.EntityId, Assert.Single(knocks).InstigatorId);

            // Finishing the knocked body keeps the knocker as instigator, names the finisher and
            // marks it as knocked.
            World.Hit(target, finisher, 500);
            var finished = Assert.Single(outs);
            Assert.False(target.IsAlive);
            Assert.Equal((knocker.EntityId, finisher.EntityId, true), (finished.InstigatorId, finished.FinisherId, finished.WasKnocked));

            // With no standing mate left, the mate is eliminated outright: no new knock, and
            // WasKnocked is false.
            World.Hit(mate, finisher, 500);
            Assert.Single(knocks);
            Assert.Equal((mate.EntityId, false), (outs[1].TargetId, outs[1].WasKnocked));
        }

        [Fact]
        public void AMateHoldingInteractRevivesAKnockedBodyAndRespawnRestoresIt()
        {
            var match = World.Match();
            match.Knock.ReviveSeconds = 0.5f;
            var target = World.Body("Target", Vector3.zero, team: 1);
            var mate = World.Body("Mate", Vector3.right * 1.5f, team: 1);
            var enemy = World.Body("Enemy", Vector3.right * -1.5f, team: 2);
            var revived = new List<ReviveEvent>();
            match.Revived += revived.Add;
            World.Hit(target, enemy, 100);
            // An enemy cannot revive the knocked target.
            Assert.False(match.Revive(enemy.EntityId, target.EntityId));

            World.Orders(mate).Next.Held = CommandButtons.Interact;
            // After 10 ticks of held Interact the target is still knocked and the mate is within
            // reach. After 15 more ticks it stands at RevivedHealth, revived once by the mate.
            match.Run(10);
            Assert.True(target.Knocked && mate.ReviveInReach);
            match.Run(15);
            Assert.Equal((true, match.Knock.RevivedHealth), (target.IsStanding, target.Vitals.Health));
            Assert.Equal(mate.EntityId, Assert.Single(revived).ReviverId);

            // With knock-downs off, a hit of 500 eliminates even though a mate is standing.
            match.KnockDowns = false;
            World.Hit(target, enemy, 500);
            Assert.False(target.IsAlive);
            int respawned = 0;
            match.Respawned += id => respawned = id;
            // Respawn with the body's spawn vitals raises Respawned with its id and brings health
            // back to 100.
            match.Respawn(target.EntityId, target.SpawnVitals);
            Assert.Equal((target.EntityId, 100), (respawned, target.Vitals.Health));
        }

        [Fact]
        public void TryGetFindsRegisteredEntitiesAndInteractablesNearFindsFiledOnes()
        {
            var match = World.Match();
            var character = World.Body("A", Vector3.zero);
            var chest = World.Chest(Vector3.right * 2f);
            Assert.True(match.TryGet(character.EntityId, out SimCharacter found) && found == character);
            // TryGet matches by type: the character's id does not give a LootContainer, and id 0
            // gives nothing.
            Assert.False(match.TryGet(character.EntityId, out LootContainer _));
            Assert.False(match.TryGet(0, out ISimEntity _));

            // The list is emptied before it is filled. The character put in first never comes
            // back, and a radius of 1 leaves the list empty even though the character stands at
            // the centre.
            var near = new List<IInteractable> { character };
            match.InteractablesNear(Vector3.zero, 3f, near);
            Assert.Equal(chest, Assert.Single(near));
            match.InteractablesNear(Vector3.zero, 1f, near);
            Assert.Empty(near);

            // A deactivated body can no longer be found by id.
            character.gameObject.SetActive(false);
            Assert.False(match.TryGet(character.EntityId, out SimCharacter _));
        }

        [Fact]
        public void SceneEntitiesAreNumberedAndFingerprintedAlikeWhateverOrderTheyComeIn()
        {
            var first = Load(false, 2f);
            // Loading in the reverse order gives the same ids and fingerprint. Moving B from x 2
            // to x 3 changes the fingerprint.
            Assert.Equal(first, Load(true, 2f));
            Assert.NotEqual(first.Print, Load(false, 3f).Print);
        }

        // B is made and woken before A when reversed; a body spawned later comes after the scene's.
        private static (int A, int B, int Late, uint Print) Load(bool reversed, float x)
        {
            var match = World.Match(wake: false);
            SimCharacter a = null, b = null;
            // When not reversed, A is made at i = 0. When reversed, B is made first.
            for (int i = 0; i < 2; i++)
                if (i == 0 != reversed) a = World.Body("A", Vector3.right, active: false);
                else b = World.Body("B", new Vector3(x, 0f, 0f), active: false);
            // The match wakes before the bodies do, and the bodies then wake in the same order
            // they were made.
            match.gameObject.SetActive(true);
            foreach (var body in reversed ? new[] { b, a } : new[] { a, b }) body.gameObject.SetActive(true);
            var late = World.Body("Late", Vector3.zero);
            // Late's id is given relative to the scene entity count, so the two orders compare
            // equal whatever that count is.
            return (a.EntityId, b.EntityId, late.EntityId - match.SceneEntityCount, match.SceneFingerprint);
        }

        private sealed class Probe : ISimEntity
        {
            private readonly List<string> _log;
            /// <summary>
            /// The id comes from the constructor; these tests rely on it to fix the logged order.
            /// </summary>
            public Probe(int id, List<string> log) => (EntityId, _log) = (id, log);
            public int EntityId { get; private set; }
            public void AssignId(int id) => EntityId = id;
            public void TickMovement(in TickContext context) => _log.Add("M" + EntityId);
            public void TickActions(in TickContext context) => _log.Add("A" + EntityId);
            public void EndTick(in TickContext context) => _log.Add("E" + EntityId);
        }
    }

    /// <summary>A small world joined as the scene bootstrap joins a match: ground, the match root, bodies.</summary>
    internal static class World
    {
        public static MatchSimulation Match(bool wake = true, bool keepPrefs = false)
        {
            // Each world starts from a reset loop, keeping prefs only when asked. The 400 by 400
            // ground box has its top at height 0.
            PlayerLoop.Reset(keepPrefs);
            Put<BoxCollider>("Ground", new Vector3(0f, -0.5f, 0f)).size = new Vector3(400f, 1f, 400f);
            var match = SceneBootstrap.MatchRoot();
            match.ManualStepping = true;
            // A match made with wake false stays inactive, so bodies can be made before it wakes.
            match.gameObject.SetActive(wake);
            return match;
        }

        /// <summary>A body as the scenes build it.</summary>
        public static SimCharacter Body(string name, Vector3 position, float yaw = 0f, int team = 0, bool active = true)
        {
            // Every body uses the bootstrap's first body name.
            var character = SceneBootstrap.Character(name, position, yaw, SceneBootstrap.BodyNames[0]);
            character.TeamId = team;
            character.gameObject.SetActive(active);
            return character;
        }

        public static T Put<T>(string name, Vector3 position) where T : Component
        {
            var go = new GameObject(name);
            go.transform.position = position;
            return go.AddComponent<T>();
        }

        public static LootContainer Chest(Vector3 position)
        {
            var chest = Put<LootContainer>("Chest", position);
            chest.Configure(ContainerKind.Chest, 1f, DefaultAssets.Weapons, DefaultAssets.Supplies, DefaultAssets.AmmoLoot);
            return chest;
        }

        public static Inventory Pocket(this SimCharacter character) => character.GetComponent<CharacterInventory>().Inventory;

        public static void Give(this SimCharacter character, ItemDefinition item, int count = 1, int charge = -1, RarityDefinition rarity = null) =>
            character.Pocket().Add(new ItemStack(item, rarity, count, charge), false, out _);

        public static Orders Orders(SimCharacter character)
        {
            var orders = new Orders();
            // Starts the look at the body's current yaw, so the first commands do not turn it.
            orders.Next.LookYaw = character.transform.eulerAngles.y;
            character.CommandSource = orders;
            return orders;
        }

        /// <summary>
        /// Damage goes through the match's ApplyDamage, so the authority, damage-enabled and knock
        /// rules all apply.
        /// </summary>
        public static void Hit(SimCharacter target, SimCharacter by, int amount) => target.Match.ApplyDamage(
            new DamageRequest { TargetId = target.EntityId, InstigatorId = by.EntityId, Amount = amount, Type = DamageType.Bullet });

        /// <summary>Ticks the match as its Update would, a frame before each tick.</summary>
        public static void Run(this MatchSimulation match, int ticks)
        {
            for (int i = 0; i < ticks; i++)
            {
                PlayerLoop.Frame(match.Clock.TickDelta);
                // Physics is synced after the frame so the tick's queries see transforms moved
                // outside the simulation, such as by a teleport.
                Physics.SyncTransforms();
                match.StepTick();
            }
        }
    }

    /// <summary>A scripted command source: Next goes out each tick, its one-shot parts once.</summary>
    internal sealed class Orders : ICommandSource
    {
        public CharacterCommand Next;

        public void FillCommand(long tick, ref CharacterCommand command)
        {
            // The whole of Next goes out. Afterwards Pressed and the slot, piece, swap and drop
            // fields are zeroed, while Move, Held and look carry on each tick.
            command = Next;
            Next.Pressed = 0;
            Next.SelectSlot = Next.SelectPiece = Next.SwapSlotA = Next.SwapSlotB = Next.DropSlot = 0;
        }
    }
}
