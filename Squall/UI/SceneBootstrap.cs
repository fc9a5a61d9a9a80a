using System;
using System.IO;
using Squall.Audio;
using Squall.Characters.Presentation;
using Squall.Core;
using Squall.Input;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace Squall.UI
{
    /// <summary>
    /// The bootstrap: what each scene in <see cref="GameScenes"/> holds, built in code. Every
    /// object is made inactive, configured, then activated, as a loaded scene would be.
    /// </summary>
    public static partial class SceneBootstrap
    {
        public static readonly string[] Scenes =
        {
            GameScenes.MainMenu, GameScenes.Island, GameScenes.Arena, GameScenes.Practice, GameScenes.SoundTest,
        };

        /// <summary>The bodies a player picks from, in the lobby and in a match.</summary>
        public static readonly string[] BodyNames = { "Ranger", "Scout" };

        private static InputActionAsset _controls;
        private static CharacterPalettes _palettes;
        private static SoundSet _click;

        public static void Build(string scene)
        {
            switch (scene)
            {
                case GameScenes.MainMenu: BuildMainMenu(); break;
                case GameScenes.Island: BuildIsland(); break;
                case GameScenes.Arena: BuildArena(); break;
                case GameScenes.Practice: BuildGreybox(); break;
                case GameScenes.SoundTest: BuildSoundTest(); break;
            }
        }

        static partial void BuildIsland();
        static partial void BuildArena();
        static partial void BuildGreybox();
        static partial void BuildSoundTest();

        /// <summary>The controls asset shipped beside the input code.</summary>
        public static InputActionAsset Controls() => _controls ??= InputActionAsset.FromJson(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Input", "SquallControls.inputactions")));

        /// <summary>The locker's colour styles and the bots' palette.</summary>
        public static CharacterPalettes Palettes()
        {
            if (_palettes != null) return _palettes;
            _palettes = ScriptableObject.CreateInstance<CharacterPalettes>();
            _palettes.Regions = new[]
            {
                new CharacterPalettes.Region { Name = "top", Colors = new[] { Color.white, Color.grey, Color.yellow } },
                new CharacterPalettes.Region { Name = "bottom", Colors = new[] { Color.black, Color.grey } },
            };
            _palettes.Slots = new[] { new CharacterPalettes.Slot { Name = "hat", Chance = 0.3f } };
            _palettes.Styles = new[]
            {
                new CharacterPalettes.Style { Name = "Storm", Colors = new[] { new CharacterPalettes.Region { Name = "top", Colors = new[] { Color.grey } } } },
                new CharacterPalettes.Style { Name = "Sun", Colors = new[] { new CharacterPalettes.Region { Name = "top", Colors = new[] { Color.yellow } } } },
            };
            return _palettes;
        }

        /// <summary>The menus' click (the silent placeholder: there is no art).</summary>
        public static SoundSet Click()
        {
            if (_click != null) return _click;
            _click = DefaultAssets.Sound(SoundCategory.Interface);
            return _click;
        }

        /// <summary>A new object, inactive until the caller has configured it.</summary>
        public static GameObject Inactive(string name, Transform parent = null)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            if (parent != null) go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>An empty child at a local position, awake with its parent: a placeholder part, an anchor or a bone.</summary>
        internal static Transform Child(string name, Transform parent, Vector3 localPosition)
        {
            var child = Inactive(name, parent).transform;
            child.localPosition = localPosition;
            child.gameObject.SetActive(true);
            return child;
        }

        /// <summary>A dressable body model: two coloured regions and a hat.</summary>
        public static CharacterAppearance BodyModel(string name, Transform parent)
        {
            var go = Inactive(name, parent);
            var mesh = Inactive(name, go.transform);
            var skin = mesh.AddComponent<SkinnedMeshRenderer>();
            skin.sharedMaterials = new[] { new Material((Shader)null), new Material((Shader)null) };
            mesh.SetActive(true);
            var hat = Inactive("Cap", go.transform);
            // The hands held items and the glider sit in: the bones the animator finds by name.
            for (var side = -1; side <= 1; side += 2)
                Child(side < 0 ? "LeftHand" : "RightHand", go.transform, new Vector3(0.25f * side, 1.1f, 0.3f));
            var appearance = go.AddComponent<CharacterAppearance>();
            appearance.Configure(skin, new[] { "top", "bottom" },
                new[] { new CharacterAppearance.Accessory { Object = hat, Slot = "hat" } }, Palettes(), false);
            return appearance;
        }

        /// <summary>The audio player, the UI event system and the controls every scene has.</summary>
        public static void Common()
        {
            if (ControlBindings.Current == null) ControlBindings.Use(Controls());
            new GameObject("AudioPlayer").AddComponent<AudioPlayer>();
            new GameObject("EventSystem").AddComponent<EventSystem>();
        }

        private static void BuildMainMenu()
        {
            Common();
            var camera = Inactive("Main Camera");
            camera.AddComponent<Camera>();
            camera.SetActive(true);

            var stageObject = Inactive("LobbyStage");
            var bodies = new LobbyStage.Body[BodyNames.Length];
            for (var i = 0; i < bodies.Length; i++)
                bodies[i] = new LobbyStage.Body { Name = BodyNames[i], Description = BodyNames[i], Model = BodyModel(BodyNames[i], stageObject.transform) };
            var filming = Inactive("StageCamera", stageObject.transform).AddComponent<Camera>();
            var thumbnails = Inactive("ThumbnailCamera", stageObject.transform).AddComponent<Camera>();
            filming.gameObject.SetActive(true);
            thumbnails.gameObject.SetActive(true);
            var stage = stageObject.AddComponent<LobbyStage>();
            stage.Configure(bodies, filming, thumbnails, Palettes(), BodyNames[0]);
            stageObject.SetActive(true);

            var menu = Inactive("MainMenu");
            menu.AddComponent<MainMenu>().Configure(new Texture2D(16, 16, TextureFormat.RGBA32, false), DefaultAssets.Silence, Click(),
                "Squall " + typeof(SceneBootstrap).Assembly.GetName().Version, stage, Controls());
            menu.SetActive(true);
        }
    }
}
