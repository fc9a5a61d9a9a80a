/*
 * Builds three small test scenes on the same flat ground: a team arena run by ArenaFlow, a
 * one-on-one bot range run by BotDuelArena, and a sound test with scripted characters and a demo
 * storm. Each builder calls Common first and makes its roots inactive. It configures every
 * component while those objects are still inactive and only then switches the roots on through
 * Activate.
 */
using Squall.AI;
using Squall.Characters;
using Squall.Input;
using Squall.Net;
using Squall.Online;
using Squall.Simulation;
using Squall.Weapons;
using Squall.World;
using Squall.World.Presentation;
using UnityEngine;

namespace Squall.UI
{
    /// <summary>The arena, the bot range (Greybox) and the sound test, each on flat ground.</summary>
    public static partial class SceneBootstrap
    {
        /// <summary>Two team lines 126 m apart (out of a bot's sight), loot between them, and every bot the largest format needs, switched on by the flow.</summary>
        static partial void BuildArena()
        {
            Common();
            MatchSimulation match = MatchRoot();
            Transform world = Ground();
            Weather(world);
            // The player is placed at z -63 with angle 0 and the bots at z 63 with angle 180, so
            // the two lines stand 126 m apart.
            var south = new Vector3(0f, 0f, -63f);
            PlayerInputSource input = Player(south, 0f);
            SimCharacter player = input.GetComponent<SimCharacter>();
            // The player fills one slot of the largest two-team format, hence the minus one: a
            // team size of 4 would give 7 bots. Bots stand 3 m apart starting at x -12, and their
            // body and profile alternate by index.
            var bots = new SimCharacter[MatchRules.MaxArenaTeamSize * 2 - 1];
            for (int i = 0; i < bots.Length; i++)
                bots[i] = Bot("Bot " + (i + 1), new Vector3(i * 3f - 12f, 0f, 63f), 180f, BodyNames[i % BodyNames.Length], DefaultAssets.Bots[i % 2]).GetComponent<SimCharacter>();
            // Every fighter starts with a pistol, restocked on every round and respawn.
            var pistol = new[] { new CharacterInventory.StartingItem { Item = DefaultAssets.Pistol, Rarity = DefaultAssets.Rarities[0], Count = 1 } };
            // The same pistol array is handed to every bot and to the player.
            foreach (SimCharacter fighter in bots) fighter.GetComponent<CharacterInventory>().Configure(pistol, null, 0, true);
            player.GetComponent<CharacterInventory>().Configure(pistol, null, 0, true);
            ArenaFlow flow = Inactive("ArenaFlow").AddComponent<ArenaFlow>();
            flow.Configure(player, bots, south);
            var points = new Vector3[64];
            // An 8 by 8 grid: x steps by 10 m from -35 to 35 and z by 16 m from -56 to 56, inside
            // the lines at z ±63. For example, i = 9 gives (-25, 0, -40).
            for (int i = 0; i < points.Length; i++) points[i] = new Vector3(i % 8 * 10f - 35f, 0f, i / 8 * 16f - 56f);
            flow.ConfigureLoot(points, DefaultAssets.Weapons, DefaultAssets.Supplies);
            SurfaceEffects steps = Footsteps(player);
            PlayerCameraRig rig = MainCamera(input);
            GameObject hud = HudBuilder.Build(player, rig, null);
            // Added to the object Build returned, which is still inactive, so it wakes with the
            // other HUD components.
            hud.AddComponent<ArenaHud>();
            Activate(match, world, input, flow, steps, rig, hud.transform);
        }

        /// <summary>The bot range: a pen with a duel bot, the weapon buttons on its south edge behind the player.</summary>
        static partial void BuildGreybox()
        {
            Common();
            Transform world = Ground();
            Vector3 start = new Vector3(-1f, 0f, -13.5f);
            PlayerInputSource input = Player(start, 0f);
            SimCharacter player = input.GetComponent<SimCharacter>();
            input.gameObject.AddComponent<RespawnOnElimination>().Configure(player, 3f);
            BotBrain bot = Bot("Duel bot", new Vector3(20f, 0f, 0f), 0f, BodyNames[1], DefaultAssets.Bots[0]);
            // The order of this array is what the button indices below refer to.
            WeaponDefinition[] weapons = { DefaultAssets.Rifle, DefaultAssets.Shotgun, DefaultAssets.Sniper, DefaultAssets.Launcher };
            BotDuelArena arena = Inactive("BotDuelArena").AddComponent<BotDuelArena>();
            arena.Configure(player, bot, DefaultAssets.Bots, weapons, DefaultAssets.Rarities[0], Vector3.zero, new Vector2(12f, 15f),
                new Vector3(20f, 0f, 0f), start, 0f);
            MatchSimulation match = MatchRoot(arena.gameObject, bot.gameObject);
            for (int i = 0; i < weapons.Length; i++)
            {
                // Buttons stand 2 m apart at x -3, -1, 1 and 3 on z -15.2, behind the player's
                // start at z -13.5. Button i is wired to the arena with index i.
                MeshRenderer face = Put<MeshRenderer>("Button " + weapons[i].ShortName, new Vector3(i * 2f - 3f, 1f, -15.2f), world);
                face.gameObject.AddComponent<DuelWeaponButton>().Configure(arena, i, face);
            }
            SurfaceEffects steps = Footsteps(player);
            PlayerCameraRig rig = MainCamera(input);
            GameObject hud = HudBuilder.Build(player, rig, null);
            Activate(match, world, input, bot, arena, steps, rig, hud.transform);
        }

        /// <summary>A runner and a crouched walker over a strip of each surface, a shooter per weapon taking turns, and the storm on a demo circle, all heard from the player's spot.</summary>
        static partial void BuildSoundTest()
        {
            Common();
            MatchSimulation match = MatchRoot();
            Transform world = Ground();
            string[] surfaces = { "Grass", "Snow", "Sand", "Boardwalk", "Stone", "Pond" };
            // Six 6 m strips centred from x -15 to 15 form one unbroken run from -18 to 18. Each
            // spans z 6 to 10, and with a centre of -0.5 and a height of 1 their tops sit at
            // ground level.
            for (int i = 0; i < surfaces.Length; i++)
                Put<BoxCollider>(surfaces[i], new Vector3(i * 6f - 15f, -0.5f, 8f), world).size = new Vector3(6f, 1f, 4f);
            // The last strip, x 12 to 18, also gets a water volume over it from y 0 to 0.6.
            Water("Water", new Vector3(15f, 0.3f, 8f), new Vector3(6f, 0.6f, 4f), world);
            // Stands where the shooters aim, at x 40. The 14 m wall covers z -14 to 0, which spans
            // every shooter's z from -4 to -10.
            Put<BoxCollider>("Backstop", new Vector3(40f, 2f, -7f), world).size = new Vector3(1f, 4f, 14f);

            PlayerInputSource input = Player(Vector3.zero, 0f);
            SimCharacter player = input.GetComponent<SimCharacter>();
            // A 16 m square around the player's spot, handed to each test character.
            var area = new Bounds(new Vector3(0f, 1f, 0f), new Vector3(16f, 4f, 16f));
            SimCharacter runner = Character("Runner", new Vector3(-17f, 0f, 8f), 90f, BodyNames[1]);
            // The runner's path from x -18 to 18 crosses every strip from end to end.
            runner.gameObject.AddComponent<FootstepTestRunner>().Configure(runner, player, new Vector3(-18f, 0f, 8f), new Vector3(18f, 0f, 8f), area);
            SimCharacter walker = Character("Walker", new Vector3(-17f, 0f, 9.4f), 90f, BodyNames[0]);
            // The walker's line at z 9.4 still lies inside the strips' z 6 to 10.
            walker.gameObject.AddComponent<PatrolCommandSource>().Configure(walker, new Vector3(-17f, 0f, 9.4f), new Vector3(17f, 0f, 9.4f), 90f, 0.5f, 0.6f, true);
            WeaponDefinition[] weapons = { DefaultAssets.Rifle, DefaultAssets.Shotgun, DefaultAssets.Sniper, DefaultAssets.Launcher };
            var shooters = new Component[weapons.Length];
            for (int i = 0; i < weapons.Length; i++)
            {
                // Shooters stand 2 m apart at z -4, -6, -8 and -10, each aiming along x at the
                // backstop at its own z. Each gets its index and the weapon count to take turns.
                float z = -4f - i * 2f;
                SimCharacter shooter = Character("Shooter " + weapons[i].ShortName, new Vector3(8f, 0f, z), 90f, BodyNames[i % BodyNames.Length]);
                shooter.GetComponent<CharacterInventory>().Configure(new[] { new CharacterInventory.StartingItem { Item = weapons[i], Count = 1 } }, null, 0, false);
                shooter.gameObject.AddComponent<GunfireTestShooter>().Configure(shooter, player, new Vector3(40f, 1.5f, z), area, i, weapons.Length);
                shooters[i] = shooter;
            }

            GameObject stormObject = Inactive("Storm");
            StormSystem storm = stormObject.AddComponent<StormSystem>();
            storm.Configure(DefaultAssets.Storm);
            stormObject.AddComponent<StormDemo>().Configure(storm, Vector3.zero, 60f);
            StormWeather(storm);
            SurfaceEffects effects = Footsteps(player);
            PlayerCameraRig rig = MainCamera(input);
            Activate(match, world, input, runner, walker, stormObject.transform, effects.transform, rig);
            Activate(shooters);
        }

        /// <summary>A floor too wide to run off, its top just under ground level, under an inactive world root.</summary>
        private static Transform Ground()
        {
            Transform world = Inactive("World").transform;
            // The 1 m box centred at y -0.52 has its top at -0.02, just under the y 0 where
            // characters are placed. At 400 m wide, it reaches 200 m from the centre in every
            // direction.
            Put<BoxCollider>("Ground", new Vector3(0f, -0.52f, 0f), world).size = new Vector3(400f, 1f, 400f);
            return world;
        }
    }
}
