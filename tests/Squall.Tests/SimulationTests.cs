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
            var late = new Probe(9, log);
            match.Register(late);
            match.Register(new Probe(5, log));
            match.TickEnding += () => log.Add("ending");
            match.TickCompleted += tick => log.Add("completed " + tick + " " + match.Clock.Tick);
            match.StepTick();
            Assert.Equal("M5 M9 A5 A9 E5 E9 ending completed 1 1", string.Join(" ", log));

            match.Unregister(late);
            match.ManualStepping = false;
            match.Paused = true;
            PlayerLoop.Frame(0.11f);
            Assert.Equal(1, match.Clock.Tick);
            match.Paused = false;
            PlayerLoop.Frame(0.11f);
            Assert.Equal(4, match.Clock.Tick);
            Assert.DoesNotContain("M9", log.GetRange(8, log.Count - 8));
        }

        [Fact]
        public void DamageTakesTheShieldFirstKnocksWhileAMateStandsAndCreditsTheKnocker()
        {
            var match = World.Match();
            var target = World.Body("Target", Vector3.zero, team: 1);
            var mate = World.Body("Mate", new Vector3(5f, 0f, 0f), team: 1);
            var knocker = World.Body("Knocker", new Vector3(0f, 0f, 9f), team: 2);
            var finisher = World.Body("Finisher", new Vector3(0f, 0f, -9f), team: 2);
            var knocks = new List<KnockEvent>();
            var outs = new List<EliminationEvent>();
            match.Knocked += knocks.Add;
            match.Eliminated += outs.Add;
            var vitals = target.Vitals;
            vitals.Shield = 50;
            target.Vitals = vitals;

            World.Hit(match, target, knocker, 70);
            Assert.Equal((0, 80), (target.Vitals.Shield, target.Vitals.Health));
            World.Hit(match, target, knocker, 100);
            Assert.True(target.Knocked);
            Assert.Equal(match.Knock.KnockHealth, target.Vitals.Health);
            Assert.Equal(knocker.EntityId, Assert.Single(knocks).InstigatorId);

            World.Hit(match, target, finisher, 500);
            var finished = Assert.Single(outs);
            Assert.False(target.IsAlive);
            Assert.Equal((knocker.EntityId, finisher.EntityId, true), (finished.InstigatorId, finished.FinisherId, finished.WasKnocked));

            World.Hit(match, mate, finisher, 500);
            Assert.Single(knocks);
            Assert.Equal((mate.EntityId, false), (outs[1].TargetId, outs[1].WasKnocked));
        }

        [Fact]
        public void AMateHoldingInteractRevivesAKnockedBodyAndRespawnRestoresIt()
        {
            var match = World.Match();
            match.Knock.ReviveSeconds = 0.5f;
            var target = World.Body("Target", Vector3.zero, team: 1);
            var mate = World.Body("Mate", new Vector3(1.5f, 0f, 0f), team: 1);
            var enemy = World.Body("Enemy", new Vector3(-1.5f, 0f, 0f), team: 2);
            var revived = new List<ReviveEvent>();
            match.Revived += revived.Add;
            World.Hit(match, target, enemy, 100);
            match.Run(1);
            Assert.False(match.Revive(enemy.EntityId, target.EntityId));

            World.Orders(mate).Next.Held = CommandButtons.Interact;
            match.Run(25);
            Assert.True(target.IsStanding);
            Assert.Equal(match.Knock.RevivedHealth, target.Vitals.Health);
            Assert.Equal(mate.EntityId, Assert.Single(revived).ReviverId);

            match.KnockDowns = false;
            World.Hit(match, target, enemy, 500);
            Assert.False(target.IsAlive);
            int respawned = 0;
            match.Respawned += id => respawned = id;
            match.Respawn(target.EntityId, target.SpawnVitals);
            Assert.Equal((target.EntityId, 100), (respawned, target.Vitals.Health));
        }

        [Fact]
        public void OnlyTheAuthorityDealsDamageAndOnlyWhileItIsEnabled()
        {
            var match = World.Match();
            var target = World.Body("Target", Vector3.zero);
            var shooter = World.Body("Shooter", new Vector3(0f, 0f, 5f));
            match.HasAuthority = false;
            World.Hit(match, target, shooter, 30);
            match.HasAuthority = true;
            match.DamageEnabled = false;
            World.Hit(match, target, shooter, 30);
            Assert.Equal(100, target.Vitals.Health);
            match.DamageEnabled = true;
            World.Hit(match, target, shooter, 30);
            Assert.Equal(70, target.Vitals.Health);
        }

        [Fact]
        public void TryGetFindsRegisteredEntitiesAndInteractablesNearFindsFiledOnes()
        {
            var match = World.Match();
            var character = World.Body("A", Vector3.zero);
            var chest = World.Chest(new Vector3(2f, 0f, 0f));
            Assert.True(match.TryGet(character.EntityId, out SimCharacter found) && found == character);
            Assert.False(match.TryGet(character.EntityId, out LootContainer _));
            Assert.False(match.TryGet(0, out ISimEntity _));

            var near = new List<IInteractable> { character };
            match.InteractablesNear(Vector3.zero, 3f, near);
            Assert.Equal(chest, Assert.Single(near));
            match.InteractablesNear(Vector3.zero, 1f, near);
            Assert.Empty(near);

            character.gameObject.SetActive(false);
            Assert.False(match.TryGet(character.EntityId, out SimCharacter _));
        }

        [Fact]
        public void SceneEntitiesAreNumberedAndFingerprintedAlikeWhateverOrderTheyWakeIn()
        {
            var first = Load(false, 2f);
            Assert.Equal(first, Load(true, 2f));
            Assert.NotEqual(first.Print, Load(false, 3f).Print);
        }

        private static (int A, int B, int Late, uint Print) Load(bool reversed, float x)
        {
            var match = World.Match(wake: false);
            var a = World.Body("A", new Vector3(1f, 0f, 0f), active: false);
            var b = World.Body("B", new Vector3(x, 0f, 0f), active: false);
            match.gameObject.SetActive(true);
            foreach (var body in reversed ? new[] { b, a } : new[] { a, b }) body.gameObject.SetActive(true);
            var late = World.Body("Late", Vector3.zero);
            return (a.EntityId, b.EntityId, late.EntityId - match.SceneEntityCount, match.SceneFingerprint);
        }

        /// <summary>Logs the phases it is ticked in.</summary>
        private sealed class Probe : ISimEntity
        {
            private readonly List<string> _log;

            public Probe(int id, List<string> log)
            {
                EntityId = id;
                _log = log;
            }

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
            PlayerLoop.Reset(keepPrefs);
            Box("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(400f, 1f, 400f));
            var root = SceneBootstrap.Inactive("Match");
            var match = root.AddComponent<MatchSimulation>();
            root.AddComponent<BuildSystem>().Configure(DefaultAssets.Building, null, null, null);
            root.AddComponent<LootSystem>().Configure(null, DefaultAssets.Catalog);
            match.ManualStepping = true;
            root.SetActive(wake);
            return match;
        }

        /// <summary>A body with its abilities in tick order, as SceneBootstrap.Character makes one.</summary>
        public static SimCharacter Body(string name, Vector3 position, float yaw = 0f, int team = 0, bool active = true)
        {
            var go = SceneBootstrap.Inactive(name);
            go.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));
            var character = go.AddComponent<SimCharacter>();
            character.Configure(DefaultAssets.Movement);
            go.AddComponent<CharacterInventory>();
            go.AddComponent<CharacterBuilder>().Configure(DefaultAssets.Building);
            go.AddComponent<CharacterInteraction>();
            go.AddComponent<ConsumableUser>();
            go.AddComponent<CharacterWeapons>().Configure(DefaultAssets.Pickaxe);
            character.TeamId = team;
            go.SetActive(active);
            return character;
        }

        public static BoxCollider Box(string name, Vector3 position, Vector3 size)
        {
            var go = SceneBootstrap.Inactive(name);
            go.transform.position = position;
            var box = go.AddComponent<BoxCollider>();
            box.size = size;
            go.SetActive(true);
            return box;
        }

        public static LootContainer Chest(Vector3 position)
        {
            var go = SceneBootstrap.Inactive("Chest");
            go.transform.position = position;
            var chest = go.AddComponent<LootContainer>();
            chest.Configure(ContainerKind.Chest, 1f, DefaultAssets.Weapons, DefaultAssets.Supplies, DefaultAssets.AmmoLoot);
            go.SetActive(true);
            return chest;
        }

        public static Inventory Pocket(this SimCharacter character) => character.GetComponent<CharacterInventory>().Inventory;

        public static Orders Orders(SimCharacter character)
        {
            var orders = new Orders();
            orders.Next.LookYaw = character.transform.eulerAngles.y;
            character.CommandSource = orders;
            return orders;
        }

        public static void Hit(MatchSimulation match, SimCharacter target, SimCharacter by, int amount) =>
            match.ApplyDamage(new DamageRequest { TargetId = target.EntityId, InstigatorId = by.EntityId, Amount = amount, Type = DamageType.Bullet });

        /// <summary>Ticks the match, one frame before each tick.</summary>
        public static void Run(this MatchSimulation match, int ticks)
        {
            for (int i = 0; i < ticks; i++)
            {
                PlayerLoop.Frame(match.Clock.TickDelta);
                Physics.SyncTransforms();
                match.StepTick();
            }
        }
    }

    /// <summary>A scripted command source: Next is sent each tick, its one-shot parts once.</summary>
    internal sealed class Orders : ICommandSource
    {
        public CharacterCommand Next;

        public void FillCommand(long tick, ref CharacterCommand command)
        {
            command = Next;
            Next.Pressed = 0;
            Next.SelectSlot = Next.SelectPiece = Next.SwapSlotA = Next.SwapSlotB = Next.DropSlot = 0;
        }
    }
}
