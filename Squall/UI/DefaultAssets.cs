/*
 * Builds, when the class is first used, every ScriptableObject the scenes are configured with:
 * five rarities; the weapon, ammo, material and consumable definitions; the loot tables built from
 * them; and one default instance of each settings asset. Field initializers run first, in
 * declaration order. The static constructor then fills in the rarities, items and tables, so every
 * public field is complete before any scene builder reads it. Sound slots get a SoundSet that
 * holds only the shared Silence clip, made by Sound().
 */
using Squall.AI;
using Squall.Audio;
using Squall.Building;
using Squall.Characters;
using Squall.Characters.Presentation;
using Squall.Core;
using Squall.Input;
using Squall.Items;
using Squall.Simulation;
using Squall.Vehicles;
using Squall.Weapons;
using Squall.World;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Squall.UI
{
    /// <summary>
    /// The assets the scenes use, made in code: the smallest item set that has a melee, hitscan,
    /// scoped and projectile weapon, the arena's starting pistol, their ammo, a heal, a shield and the material.
    /// </summary>
    public static class DefaultAssets
    {
        public static readonly RarityDefinition[] Rarities = new RarityDefinition[5];
        /// <summary>
        /// Sized by AmmoRules.TypeCount and filled in the constructor in AmmoType order, so Ammo[i]
        /// is the definition for (AmmoType)i.
        /// </summary>
        public static readonly AmmoDefinition[] Ammo = new AmmoDefinition[AmmoRules.TypeCount];
        public static readonly WeaponDefinition Pickaxe, Rifle, Shotgun, Sniper, Launcher, Pistol;
        public static readonly ConsumableDefinition Medkit, ShieldPotion;
        public static readonly MaterialDefinition Wood;
        /// <summary>Every item, as messages and the kill feed name them.</summary>
        public static readonly ItemDefinition[] Items;
        /// <summary>
        /// Filled by the constructor through Table(), so all four share the Rarities array.
        /// </summary>
        public static readonly LootTable Weapons, Supplies, AmmoLoot, Floor;
        /// <summary>
        /// The catalog's Ammo and Material are set in the constructor from the same objects the
        /// tables hold.
        /// </summary>
        public static readonly LootCatalog Catalog = Make<LootCatalog>();
        public static readonly BuildingSettings Building = Make<BuildingSettings>();
        public static readonly MovementSettings Movement = Make<MovementSettings>();
        public static readonly CarSettings Car = Make<CarSettings>();
        public static readonly StormConfig Storm = Make<StormConfig>();
        public static readonly PlayerCameraSettings Camera = Make<PlayerCameraSettings>();
        public static readonly HudStyle Hud = Make<HudStyle>();
        /// <summary>An average bot and a sharp one.</summary>
        public static readonly BotProfile[] Bots = { Make<BotProfile>(), Make<BotProfile>() };
        /// <summary>The island's size and its three places.</summary>
        public static readonly IslandLayout Island = Make<IslandLayout>();
        /// <summary>The blank placeholder for every missing sound: one second of silence.</summary>
        public static readonly AudioClip Silence = AudioClip.Create("silence", 44100, 1, 44100, false);
        /// <summary>The renderer's screen-space ambient occlusion, switched on and off as a whole.</summary>
        public static readonly ScriptableRendererFeature AmbientOcclusion = Make<ScreenSpaceAmbientOcclusion>();
        /// <summary>The footsteps on each surface, in the order of SurfaceEffects' Surface: grass, snow, sand, wood, stone, water.</summary>
        public static readonly SoundSet[] Steps = { Sound(), Sound(), Sound(), Sound(), Sound(), Sound() };

        /// <summary>
        /// Runs after every field initializer above, so the settings instances, Silence and the
        /// empty Rarities and Ammo arrays already exist here.
        /// </summary>
        static DefaultAssets()
        {
            string[] rarities = { "Common", "Uncommon", "Rare", "Epic", "Legendary" };
            Color[] colors = { Color.grey, new Color(0.3f, 0.8f, 0.3f), new Color(0.2f, 0.5f, 1f), new Color(0.7f, 0.3f, 0.9f), Color.yellow };
            // Index i becomes both the Rarity value and the name, so the Rarity enum's order must
            // match this list. DamageMultiplier climbs 0.05 per step: Common 1.0, Rare 1.1,
            // Legendary 1.2.
            for (int i = 0; i < Rarities.Length; i++)
            {
                RarityDefinition rarity = Rarities[i] = Make<RarityDefinition>();
                rarity.Rarity = (Rarity)i;
                rarity.name = rarity.DisplayName = rarities[i];
                rarity.Color = colors[i];
                rarity.DamageMultiplier = 1f + i * 0.05f;
            }

            // Ids are set by hand: weapons 1 to 5, ammo from 6, Wood 11, Medkit 12, Shield Potion
            // 13, Pistol 14. A new item needs an unused id.
            Pickaxe = Item<WeaponDefinition>(1, "Pickaxe", "PICK");
            Pickaxe.Kind = WeaponKind.Pickaxe;
            Pickaxe.Ballistics = Ballistics.Melee;
            Pickaxe.Ammo = AmmoType.None;
            Pickaxe.BaseDamage = 20;
            Pickaxe.FireRate = 2f;
            // The Rifle sets nothing past its id and names, so it keeps WeaponDefinition's
            // defaults for kind, ballistics, ammo, damage, fire rate and fire mode.
            Rifle = Item<WeaponDefinition>(2, "Assault Rifle", "AR");
            Shotgun = Item<WeaponDefinition>(3, "Shotgun", "SG");
            Shotgun.Kind = WeaponKind.Shotgun;
            Shotgun.Ammo = AmmoType.Shells;
            Shotgun.FireMode = FireMode.SemiAutomatic;
            Shotgun.BaseDamage = 9;
            Shotgun.Pellets = 10;
            Shotgun.FireRate = 1f;
            Shotgun.MagazineSize = 5;
            Sniper = Item<WeaponDefinition>(4, "Sniper Rifle", "SR");
            Sniper.Kind = WeaponKind.SniperRifle;
            Sniper.Ammo = AmmoType.Heavy;
            Sniper.FireMode = FireMode.SemiAutomatic;
            Sniper.BaseDamage = 100;
            Sniper.FireRate = 0.5f;
            Sniper.MagazineSize = 1;
            Sniper.Scoped = true;
            Launcher = Item<WeaponDefinition>(5, "Rocket Launcher", "RL");
            Launcher.Kind = WeaponKind.RocketLauncher;
            Launcher.Ballistics = Ballistics.Projectile;
            Launcher.Ammo = AmmoType.Rockets;
            Launcher.FireMode = FireMode.SemiAutomatic;
            Launcher.BaseDamage = 110;
            Launcher.ExplosionRadius = 6f;
            Launcher.FireRate = 0.8f;
            Launcher.MagazineSize = 1;
            Launcher.ProjectileSpeed = 60f;
            Launcher.ProjectileGravity = 0f;
            Pistol = Item<WeaponDefinition>(14, "Pistol", "PIST");
            Pistol.Kind = WeaponKind.Pistol;
            Pistol.Ammo = AmmoType.Light;
            Pistol.FireMode = FireMode.SemiAutomatic;
            Pistol.BaseDamage = 24;
            Pistol.FireRate = 4f;
            Pistol.MagazineSize = 12;
            Pistol.Pose = HeldPose.Pistol;
            // Every weapon, the Pickaxe included, gets its own fresh silent set in each slot, and
            // the fire sound's distant clips are Silence as well.
            foreach (WeaponDefinition weapon in new[] { Pickaxe, Rifle, Shotgun, Sniper, Launcher, Pistol })
            {
                weapon.FireSound = Sound();
                weapon.FireSound.DistantClips = new[] { Silence };
                weapon.ReloadSound = Sound();
                weapon.EmptySound = Sound();
                weapon.EquipSound = Sound();
                weapon.ProjectileSound = Sound();
                weapon.ImpactSound = Sound();
                weapon.ImpactCharacterSound = Sound();
                weapon.ImpactWoodSound = Sound();
            }

            // Ammo ids run upward from 6 in AmmoType order. The name comes from AmmoRules, and the
            // short name is upper-cased with the invariant culture so it reads the same under any
            // locale.
            for (int i = 0; i < Ammo.Length; i++)
            {
                AmmoType type = (AmmoType)i;
                Ammo[i] = Item<AmmoDefinition>(6 + i, AmmoRules.Name(type) + " ammo", AmmoRules.Name(type).ToUpperInvariant());
                Ammo[i].Type = type;
            }
            // Id 11 follows the ammo, which leaves room for exactly five ammo types at ids 6 to
            // 10.
            Wood = Item<MaterialDefinition>(11, "Wood", "WOOD");
            Medkit = Item<ConsumableDefinition>(12, "Medkit", "MED");
            Medkit.Health = 100;
            Medkit.MaxStack = 3;
            ShieldPotion = Item<ConsumableDefinition>(13, "Shield Potion", "SHLD");
            ShieldPotion.Shield = 50;
            ShieldPotion.IsDrink = true;
            ShieldPotion.MaxStack = 3;
            foreach (ConsumableDefinition consumable in new[] { Medkit, ShieldPotion })
            {
                consumable.UseSound = Sound();
                consumable.CompleteSound = Sound();
            }
            // Lists Ammo[0] to Ammo[4] by hand, so it holds five ammo entries whatever
            // AmmoRules.TypeCount is. Positions are not ids: the Pistol, id 14, sits last at index
            // 13.
            Items = new ItemDefinition[] { Pickaxe, Rifle, Shotgun, Sniper, Launcher, Ammo[0], Ammo[1], Ammo[2], Ammo[3], Ammo[4], Wood, Medkit, ShieldPotion, Pistol };

            // Each Entry sets MinCount and MaxCount to the same value, so no entry has a count
            // range. The weights here sum to 9, and the Rifle's 4 is the largest.
            Weapons = Table(Entry(Rifle, 4f, 1), Entry(Shotgun, 3f, 1), Entry(Sniper, 1f, 1), Entry(Launcher, 1f, 1));
            Supplies = Table(Entry(Medkit, 1f, 1), Entry(ShieldPotion, 1f, 1));
            var ammo = new LootTable.Entry[Ammo.Length];
            // Each ammo entry's count is AmmoRules.PickupAmount for its type. Floor, by contrast,
            // fixes its two ammo counts at 30 and 10.
            for (int i = 0; i < ammo.Length; i++) ammo[i] = Entry(Ammo[i], 1f, AmmoRules.PickupAmount((AmmoType)i));
            AmmoLoot = Table(ammo);
            // Ammo[1] and Ammo[3] are chosen by index, so they are whichever ammo types have the
            // values 1 and 3.
            Floor = Table(Entry(Rifle, 2f, 1), Entry(Shotgun, 2f, 1), Entry(Medkit, 1f, 1), Entry(ShieldPotion, 1f, 1),
                Entry(Ammo[1], 2f, 30), Entry(Ammo[3], 1f, 10), Entry(Wood, 1f, 30));
            // Shares the Ammo array itself, so Catalog.Ammo[i] is the same object as Ammo[i].
            Catalog.Ammo = Ammo;
            Catalog.Material = Wood;

            Hud.HitSound = Sound();
            Hud.HeadshotSound = Sound();
            Hud.EliminationSound = Sound();
            Hud.NearMissSound = Sound();
            Hud.KnockedSound = Sound();
            Hud.RevivedSound = Sound();
            Hud.KnockSound = Sound();
            Hud.PingSound = Sound();
            Hud.EnemyPingSound = Sound();

            // Bots[0] keeps BotProfile's defaults. The scene builders alternate the two profiles
            // by index with i % 2.
            Bots[1].SkillName = "sharp";
            Bots[1].AimError = 0.8f;
            Bots[1].ReactionTime = 0.25f;
            // Center is a Vector2 of ground x and z. The island builder turns it into a Vector3
            // with y 0.
            Island.Locations = new[]
            {
                new IslandLayout.Location { Name = "Oakvale", Center = new Vector2(0f, 0f) },
                new IslandLayout.Location { Name = "Old Sawmill", Center = new Vector2(-400f, 300f) },
                new IslandLayout.Location { Name = "Saltwater Harbour", Center = new Vector2(450f, -250f) },
            };
        }

        /// <summary>
        /// Every asset here is a fresh runtime instance, not one loaded from disk.
        /// </summary>
        private static T Make<T>() where T : ScriptableObject => ScriptableObject.CreateInstance<T>();

        /// <summary>A sound set of the silent placeholder clip, for missing sound art.</summary>
        public static SoundSet Sound(SoundCategory category = SoundCategory.Effects)
        {
            // Each call makes a new set, so no two slots share a SoundSet. The category defaults
            // to Effects.
            SoundSet set = Make<SoundSet>();
            set.Clips = new[] { Silence };
            set.Category = category;
            return set;
        }

        private static T Item<T>(int id, string name, string shortName) where T : ItemDefinition
        {
            // The Unity object name and DisplayName get the same text.
            T item = Make<T>();
            item.Id = id;
            item.name = item.DisplayName = name;
            item.ShortName = shortName;
            return item;
        }

        /// <summary>
        /// Every entry's MaxRarity is the top rarity, so no table here caps an entry below
        /// Legendary.
        /// </summary>
        private static LootTable.Entry Entry(ItemDefinition item, float weight, int count) => new LootTable.Entry
        {
            Item = item, Weight = weight, MinCount = count, MaxCount = count, MaxRarity = Rarity.Legendary,
        };

        private static LootTable Table(params LootTable.Entry[] entries)
        {
            // Every table gets the same Rarities array, not a copy.
            LootTable table = Make<LootTable>();
            table.Entries = entries;
            table.Rarities = Rarities;
            return table;
        }
    }
}
