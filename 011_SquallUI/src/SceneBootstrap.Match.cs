using System.Collections.Generic;
using System.Linq;
using Squall.AI;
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

        /// <summary>The match root, inactive: the simulation with its systems, what an online match switches off, and the match-wide effects (blank art).</summary>
        internal static MatchSimulation MatchRoot(params GameObject[] offlineOnly)
        {
            GameObject root = Inactive("Match");
            MatchSimulation match = root.AddComponent<MatchSimulation>();
            var bodies = new GameObject[BodyNames.Length];
            for (int i = 0; i < bodies.Length; i++) bodies[i] = BodyPrefab(BodyNames[i]);
            root.AddComponent<OnlineMatchSetup>().Configure(bodies, DefaultAssets.Items, DefaultAssets.Rarities, offlineOnly);
            root.AddComponent<BuildSystem>().Configure(DefaultAssets.Building, null, null, null);
            root.AddComponent<LootSystem>().Configure(null, DefaultAssets.Catalog);
            root.AddComponent<ProjectileSystem>();
            root.AddComponent<BuildEffects>().Configure(DefaultAssets.Sound(), DefaultAssets.Sound(), DefaultAssets.Sound(), DefaultAssets.Sound(), new Material((Shader)null));
            root.AddComponent<ItemEffects>().Configure(DefaultAssets.Sound(), DefaultAssets.Sound(), DefaultAssets.Sound(), DefaultAssets.Sound(), DefaultAssets.Sound());
            root.AddComponent<ProjectileEffects>().Configure(new Material((Shader)null), new Material((Shader)null), new Material((Shader)null));
            root.AddComponent<ShotEffects>().Configure(new Material((Shader)null), new Material((Shader)null));
            root.AddComponent<BulletImpactAudio>().Configure(DefaultAssets.Sound(), DefaultAssets.Sound(), DefaultAssets.Items.OfType<WeaponDefinition>().ToArray());
            return match;
        }

        /// <summary>A character body, inactive: the abilities in tick order and the presenter. The caller adds the command source.</summary>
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
            model.AddComponent<CharacterPresenter>().Configure(character, model.AddComponent<Animator>(), null);
            model.SetActive(true);
            return character;
        }

        /// <summary>The player, inactive: a body wearing the locker's look, driven by the input.</summary>
        internal static PlayerInputSource Player(Vector3 position, float yaw)
        {
            SimCharacter character = Character("Player", position, yaw, BodyNames[0]);
            var outfits = new PlayerOutfit.Body[BodyNames.Length];
            for (int i = 0; i < outfits.Length; i++) outfits[i] = new PlayerOutfit.Body { Name = BodyNames[i], Prefab = BodyPrefab(BodyNames[i]) };
            character.GetComponentInChildren<CharacterAppearance>(true).gameObject.AddComponent<PlayerOutfit>().Configure(BodyNames[0], outfits);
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

        /// <summary>The match's time of day and weather on the world: a blank rain material and a silent rain loop.</summary>
        internal static void Weather(Transform parent)
        {
            WeatherView weather = Put<WeatherView>("Weather", Vector3.zero, parent);
            weather.Configure(new Material((Shader)null), Loop(weather.gameObject));
        }

        /// <summary>A silent loop on that object, left for its view to play.</summary>
        internal static AudioSource Loop(GameObject go)
        {
            AudioSource source = go.AddComponent<AudioSource>();
            source.clip = DefaultAssets.Silence;
            source.loop = true;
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

        /// <summary>The inactive holder of the prefabs, kept across loads: what is under it never wakes.</summary>
        internal static Transform Prefabs()
        {
            if (_prefabs) return _prefabs;
            GameObject holder = Inactive("Prefabs");
            Object.DontDestroyOnLoad(holder);
            return _prefabs = holder.transform;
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
