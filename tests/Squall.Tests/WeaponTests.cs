/*
 * These tests build a bare match with `World.Match` and add bodies with `World.Body`. Each
 * character is steered through `World.Orders`, whose `Next` fields set the commands for the ticks
 * that follow: held buttons stay set, while presses are one-shot. Each test runs the match tick by
 * tick and checks damage numbers, ammo and reload counts, the pickaxe's harvest and hit, and where
 * the held weapon and its tracer appear in the view.
 */
using Squall.Characters;
using Squall.Characters.Presentation;
using Squall.Items;
using Squall.Simulation;
using Squall.UI;
using Squall.Weapons;
using Squall.Weapons.Presentation;
using UnityEngine;
using Xunit;

namespace Squall.Tests
{
    public class WeaponTests
    {
        [Fact]
        public void AnAimedRifleShotDealsBodyFalloffAndHeadshotDamage()
        {
            var match = World.Match();
            var shooter = World.Body("Shooter", Vector3.zero);
            // The target stands 10 ahead, turned 180 degrees to face the shooter.
            var target = World.Body("Target", Vector3.forward * 10f, 180f);
            shooter.Give(DefaultAssets.Rifle, rarity: DefaultAssets.Rarities[0]);
            var orders = World.Orders(shooter);
            // `Held` stays set, so Aim is held for every shot in this test.
            orders.Next.Held = CommandButtons.Aim;
            match.Run(15);

            int Shoot(Vector3 at)
            {
                // Restoring spawn vitals makes each shot measured from full health; returning `100
                // - Health` assumes spawn health is 100.
                target.Vitals = target.SpawnVitals;
                Vector3 to = at - shooter.EyePosition;
                // Yaw comes from `Atan2(x, z)` and pitch from `Asin(y / length)`; e.g. `to` = (0,
                // -0.5, 10) gives yaw 0 and pitch about -2.86 degrees.
                orders.Next.LookYaw = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
                orders.Next.LookPitch = Mathf.Asin(to.y / to.magnitude) * Mathf.Rad2Deg;
                orders.Next.Pressed = CommandButtons.Fire;
                match.Run(15);
                return 100 - target.Vitals.Health;
            }

            // Worked from the asserts: a body hit at 10 does 30, a head hit does 45 (1.5 times as
            // much), and a body hit at 110 does 21 (70% from falloff).
            Assert.Equal(30, Shoot(target.Position + Vector3.up));
            Assert.Equal(45, Shoot(target.EyePosition));
            target.Teleport(Vector3.forward * 110f, 180f);
            // One tick lets the teleport settle before the next aim is computed from the target's
            // position.
            match.Run(1);
            Assert.Equal(21, Shoot(target.Position + Vector3.up));
        }

        [Fact]
        public void AnEmptyMagazineReloadsFromTheReserveAndDryFiresWithout()
        {
            var match = World.Match();
            var shooter = World.Body("Shooter", Vector3.zero);
            var pocket = shooter.Pocket();
            shooter.Give(DefaultAssets.Rifle, 1, 2);
            // The 3 medium rounds are the whole reserve the reload can draw from.
            pocket.AddAmmo(AmmoType.Medium, 3);
            var weapons = shooter.GetComponent<CharacterWeapons>();
            int dry = 0;
            weapons.DryFired += _ => dry++;
            var orders = World.Orders(shooter);
            match.Run(15);

            orders.Next.Held = CommandButtons.Fire;
            // Holding Fire for 10 ticks empties the magazine; the 72 ticks after release leave
            // time for the reload.
            match.Run(10);
            orders.Next.Held = 0;
            match.Run(72);
            // Magazine 3, slot charge 3 and reserve 0 mean all three reserve rounds moved into the
            // rifle.
            Assert.Equal((3, 3, 0), (weapons.Weapon.Magazine, pocket[0].Charge, pocket.Ammo(AmmoType.Medium)));

            orders.Next.Held = CommandButtons.Fire;
            // This empties the magazine again, now with no reserve left to reload from.
            match.Run(20);
            orders.Next.Held = 0;
            // Releasing for one tick makes the next `Pressed` a fresh trigger pull.
            match.Run(1);
            orders.Next.Pressed = CommandButtons.Fire;
            match.Run(1);
            // Exactly one dry fire over the whole test means only the final press on an empty
            // rifle with no reserve counts.
            Assert.Equal(1, dry);
        }

        [Fact]
        public void APickaxeSwingHarvestsATreeAndHurtsACharacter()
        {
            var match = World.Match();
            // The tree is an 8-tall box centred 1.5 ahead; the target stands 1.5 behind the
            // swinger.
            World.Put<BoxCollider>("Tree", new Vector3(0f, 4f, 1.5f)).size = new Vector3(1f, 8f, 1f);
            var swinger = World.Body("Swinger", Vector3.zero);
            var target = World.Body("Target", Vector3.back * 1.5f);
            var orders = World.Orders(swinger);
            orders.Next.SelectSlot = CharacterCommand.SelectPickaxe;
            match.Run(15);

            orders.Next.Pressed = CommandButtons.Fire;
            match.Run(15);
            // The first swing faces the tree, and any material gained shows it was harvested.
            Assert.True(swinger.Pocket().Material > 0);

            // Turning to yaw 180 puts the target in front of the swing.
            orders.Next.LookYaw = 180f;
            orders.Next.Pressed = CommandButtons.Fire;
            match.Run(15);
            // The character must lose exactly the pickaxe's base damage.
            Assert.Equal(100 - DefaultAssets.Pickaxe.BaseDamage, target.Vitals.Health);
        }

        [Fact]
        public void APickedUpRifleShowsInTheHandAndItsShotsTracerLeavesTheMuzzle()
        {
            var match = World.Match();
            var shooter = World.Body("Shooter", new Vector3(30f, 0f, 0f));
            LootSystem.For(match).Spawn(new ItemStack(DefaultAssets.Rifle, null), new Vector3(30f, 0f, 1.5f));
            var orders = World.Orders(shooter);
            // The rifle lies 1.5 ahead, and one Interact press picks it up.
            orders.Next.Pressed = CommandButtons.Interact;
            match.Run(15);
            Assert.True(CharacterWeaponsView.TryGet(shooter.EntityId, out var view));
            Assert.Same(DefaultAssets.Rifle, view.ShownWeapon);
            // The weapon model must be parented to the right-hand bone of the shooter's presenter.
            Assert.Same(shooter.GetComponentInChildren<CharacterPresenter>().Bone(HumanBodyBones.RightHand), view.Model.transform.parent);
            Assert.True(view.Model.gameObject.activeInHierarchy);

            // Where the shot's tracer starts: the muzzle its shooter's view gives (ShotEffects).
            Vector3? from = null;
            match.ShotShown += shot =>
            {
                // Only the first pellet's non-impact event is recorded, and the muzzle position is
                // read at the moment the shot is shown.
                if (shot.FirstPellet && !shot.Impact && CharacterWeaponsView.TryGet(shot.ShooterId, out var shown) && shown.Muzzle != null)
                    from = shown.Muzzle.position;
            };
            orders.Next.Pressed = CommandButtons.Fire;
            match.Run(2);
            Assert.NotNull(from);
            // A tracer start within 1.5 of the eye places it at the shooter's weapon.
            Assert.True(Vector3.Distance(from.Value, shooter.EyePosition) < 1.5f, "the tracer starts away from the shooter");
        }
    }
}
