using System.Collections.Generic;
using System.Linq;
using Squall.AI;
using Squall.Audio;
using Squall.Building;
using Squall.Building.Presentation;
using Squall.Characters;
using Squall.Characters.Presentation;
using Squall.Input;
using Squall.Items;
using Squall.Items.Presentation;
using Squall.Online;
using Squall.Simulation;
using Squall.Weapons;
using Squall.Weapons.Presentation;
using Squall.World;
using Squall.World.Presentation;
using UnityEngine;

namespace Squall.UI
{
    // What every match scene shares: the match root, the bodies, the player and the camera.
    public static partial class SceneBootstrap
    {
        private static readonly Dictionary<string, GameObject> _bodies = new();
        private static Transform _prefabs;
        private static GameObject _glider;
        private static WorldPickup _pickup;

        /// <summary>The match root, inactive: the simulation with its systems, what an online match switches off, and the match-wide effects (blank art).</summary>
        internal static MatchSimulation MatchRoot(params GameObject[] offlineOnly)
        {
            GameObject root = Inactive("Match");
            MatchSimulation match = root.AddComponent<MatchSimulation>();
            var bodies = new GameObject[BodyNames.Length];
            for (int i = 0; i < bodies.Length; i++) bodies[i] = BodyPrefab(BodyNames[i]);
            root.AddComponent<OnlineMatchSetup>().Configure(bodies, DefaultAssets.Items, DefaultAssets.Rarities, offlineOnly);
            root.AddComponent<BuildSystem>().Configure(DefaultAssets.Building, Piece(BuildPieceKind.Wall), Piece(BuildPieceKind.Floor), Piece(BuildPieceKind.Ramp));
            root.AddComponent<LootSystem>().Configure(PickupPrefab(), DefaultAssets.Catalog);
            root.AddComponent<ProjectileSystem>();
            root.AddComponent<BuildEffects>().Configure(DefaultAssets.Sound(), DefaultAssets.Sound(), DefaultAssets.Sound(), DefaultAssets.Sound(), new Material((Shader)null));
            root.AddComponent<ItemEffects>().Configure(DefaultAssets.Sound(), DefaultAssets.Sound(), DefaultAssets.Sound(), DefaultAssets.Sound(), DefaultAssets.Sound());
            root.AddComponent<ProjectileEffects>().Configure(new Material((Shader)null), new Material((Shader)null), new Material((Shader)null));
            root.AddComponent<ShotEffects>().Configure(new Material((Shader)null), new Material((Shader)null));
            root.AddComponent<BulletImpactAudio>().Configure(DefaultAssets.Sound(), DefaultAssets.Sound(), DefaultAssets.Items.OfType<WeaponDefinition>().ToArray());
            return match;
        }

        /// <summary>A character body, inactive: the abilities in tick order, the presenter and its views. The caller adds the command source.</summary>
        internal static SimCharacter Character(string name, Vector3 position, float yaw, string body, Transform parent = null)
        {
            GameObject go = Inactive(name, parent);
            go.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));
            SimCharacter character = go.AddComponent<SimCharacter>();
            character.Configure(DefaultAssets.Movement);
            go.AddComponent<CharacterInventory>();
            go.AddComponent<CharacterBuilder>().Configure(DefaultAssets.Building);
            go.AddComponent<CharacterInteraction>();
            go.AddComponent<ConsumableUser>();
            go.AddComponent<CharacterWeapons>().Configure(DefaultAssets.Pickaxe);
            GameObject model = BodyModel(body, go.transform).gameObject;
            CharacterPresenter presenter = model.AddComponent<CharacterPresenter>();
            presenter.Configure(character, model.AddComponent<Animator>(), null);
            model.AddComponent<CharacterWeaponsView>().Configure(go.GetComponent<CharacterWeapons>(), presenter);
            model.AddComponent<DropView>().Configure(presenter, Glider(),
                DefaultAssets.Sound(), DefaultAssets.Sound(), DefaultAssets.Sound(), DefaultAssets.Sound(), DefaultAssets.Sound());
            model.AddComponent<ConsumableView>().Configure(go.GetComponent<ConsumableUser>(), DefaultAssets.Sound());
            model.SetActive(true);
            return character;
        }

        /// <summary>The player, inactive: a body wearing the locker's look, driven by the input, with the build ghost.</summary>
        internal static PlayerInputSource Player(Vector3 position, float yaw)
        {
            SimCharacter character = Character("Player", position, yaw, BodyNames[0]);
            var outfits = new PlayerOutfit.Body[BodyNames.Length];
            for (int i = 0; i < outfits.Length; i++) outfits[i] = new PlayerOutfit.Body { Name = BodyNames[i], Prefab = BodyPrefab(BodyNames[i]) };
            character.GetComponentInChildren<CharacterAppearance>(true).gameObject.AddComponent<PlayerOutfit>().Configure(BodyNames[0], outfits);
            character.gameObject.AddComponent<BuildPreview>().Configure(character.GetComponent<CharacterBuilder>(), null, null, null,
                new Material((Shader)null) { name = "Build valid" }, new Material((Shader)null) { name = "Build invalid" });
            return character.gameObject.AddComponent<PlayerInputSource>();
        }

        /// <summary>A bot, inactive, dressed at random.</summary>
        internal static BotBrain Bot(string name, Vector3 position, float yaw, string body, BotProfile profile)
        {
            SimCharacter character = Character(name, position, yaw, body);
            character.GetComponentInChildren<CharacterAppearance>(true).Randomize = true;
            BotBrain bot = character.gameObject.AddComponent<BotBrain>();
            bot.Configure(profile);
            return bot;
        }

        /// <summary>The main camera on the player, inactive, with the fog that lifts with height and the bodies' detail levels (the player's in full).</summary>
        internal static PlayerCameraRig MainCamera(PlayerInputSource input)
        {
            GameObject go = Inactive("Main Camera");
            PlayerCameraRig rig = go.AddComponent<PlayerCameraRig>();
            CharacterPresenter presenter = input.GetComponentInChildren<CharacterPresenter>(true);
            rig.Configure(DefaultAssets.Camera, input, presenter, go.AddComponent<Camera>());
            go.AddComponent<FogByAltitude>();
            go.AddComponent<PresentationLod>().Configure(presenter);
            return rig;
        }

        /// <summary>The footsteps and landing dust of everyone near the camera, inactive: a set per surface, the player's own quieter.</summary>
        internal static SurfaceEffects Footsteps(SimCharacter player)
        {
            SurfaceEffects effects = Inactive("SurfaceEffects").AddComponent<SurfaceEffects>();
            SoundSet[] steps = DefaultAssets.Steps;
            effects.Configure(player, steps[0], steps[1], steps[2], steps[3], steps[4], steps[5], new Material((Shader)null));
            return effects;
        }

        /// <summary>The storm's wall, rumble, lightning, thunder and rain, on the storm's (inactive) object.</summary>
        internal static void StormWeather(StormSystem storm)
        {
            StormView view = storm.gameObject.AddComponent<StormView>();
            view.Configure(storm, new Material((Shader)null), Loop("Rumble", storm.transform, 1f));
            view.ConfigureWeather(new Material((Shader)null), new[] { DefaultAssets.Silence }, Loop("Rain", storm.transform, 0f),
                new Material((Shader)null));
        }

        /// <summary>The match's time of day and weather on the world: a blank rain material and a silent rain loop.</summary>
        internal static void Weather(Transform parent)
        {
            WeatherView weather = Put<WeatherView>("Weather", Vector3.zero, parent);
            weather.Configure(new Material((Shader)null), Loop("Rain", weather.transform, 0f));
        }

        /// <summary>A looping source of the silent placeholder under the parent, left for its view to play: positional (1) or not (0).</summary>
        internal static AudioSource Loop(string name, Transform parent, float spatialBlend)
        {
            AudioSource source = Put<AudioSource>(name, parent.position, parent);
            source.clip = DefaultAssets.Silence;
            source.loop = true;
            source.spatialBlend = spatialBlend;
            source.playOnAwake = false;
            return source;
        }

        /// <summary>A body other players spawn from (a prefab).</summary>
        internal static GameObject BodyPrefab(string body)
        {
            if (_bodies.TryGetValue(body, out GameObject prefab) && prefab) return prefab;
            prefab = Character(body, Vector3.zero, 0f, body, Prefabs()).gameObject;
            prefab.SetActive(true);
            return _bodies[body] = prefab;
        }

        /// <summary>The inactive holder of the prefabs, kept across loads: what is under it never wakes. Made anew, it holds each weapon's held model.</summary>
        internal static Transform Prefabs()
        {
            if (_prefabs) return _prefabs;
            GameObject holder = Inactive("Prefabs");
            Object.DontDestroyOnLoad(holder);
            _prefabs = holder.transform;
            foreach (ItemDefinition item in DefaultAssets.Items)
                if (item is WeaponDefinition weapon) weapon.HeldPrefab = HeldModel(weapon);
            return _prefabs;
        }

        /// <summary>A weapon's model in the hand (blank: there is no art); a gun's has a flash at its muzzle.</summary>
        private static GameObject HeldModel(WeaponDefinition weapon)
        {
            GameObject go = Inactive(weapon.name, _prefabs);
            WeaponModel model = go.AddComponent<WeaponModel>();
            if (weapon.Ballistics != Ballistics.Melee)
            {
                model.Muzzle = Child("Muzzle", go.transform, new Vector3(0f, 0.1f, 0.6f));
                GameObject flash = Child("Flash", model.Muzzle, Vector3.zero).gameObject;
                MeshRenderer sprite = flash.AddComponent<MeshRenderer>();
                sprite.sharedMaterial = new Material((Shader)null);
                model.Flash = flash.AddComponent<MuzzleFlash>();
                model.Flash.Configure(new Renderer[] { sprite }, flash.AddComponent<Light>());
            }
            go.SetActive(true);
            return go;
        }

        /// <summary>A build piece to copy: its blank model first, the child a hit shudders (BuildEffects), ahead of a ramp's collider.</summary>
        private static BuildPiece Piece(BuildPieceKind kind)
        {
            Transform held = Prefabs().Find(kind.ToString());
            if (held) return held.GetComponent<BuildPiece>();
            GameObject go = Inactive(kind.ToString(), Prefabs());
            Inactive("Model", go.transform).SetActive(true);
            go.SetActive(true);
            return go.AddComponent<BuildPiece>();
        }

        /// <summary>The glider a dropping body holds (blank: there is no art).</summary>
        private static GameObject Glider()
        {
            if (_glider) return _glider;
            _glider = Inactive("Glider", Prefabs());
            _glider.SetActive(true);
            return _glider;
        }

        /// <summary>The pickup loot is spawned from, with its view. It stays inactive, so a copy wakes only once the loot system has configured it.</summary>
        private static WorldPickup PickupPrefab()
        {
            if (_pickup) return _pickup;
            _pickup = Inactive("Pickup", Prefabs()).AddComponent<WorldPickup>();
            _pickup.gameObject.AddComponent<PickupView>().Configure(new Material((Shader)null));
            return _pickup;
        }

        /// <summary>A new object under an inactive parent with one component, woken with its parent.</summary>
        internal static T Put<T>(string name, Vector3 position, Transform parent) where T : Component
        {
            GameObject go = Inactive(name, parent);
            go.transform.position = position;
            go.SetActive(true);
            return go.AddComponent<T>();
        }

        /// <summary>A body of water: a trigger box on the water layer.</summary>
        internal static void Water(string name, Vector3 position, Vector3 size, Transform parent)
        {
            BoxCollider box = Put<BoxCollider>(name, position, parent);
            box.size = size;
            box.isTrigger = true;
            box.gameObject.layer = GameLayers.Water;
            box.gameObject.AddComponent<WaterVolume>();
        }

        /// <summary>Wakes the scene's parts in the given order.</summary>
        internal static void Activate(params Component[] parts)
        {
            foreach (Component part in parts) part.gameObject.SetActive(true);
        }
    }
}
