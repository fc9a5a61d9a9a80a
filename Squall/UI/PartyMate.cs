using System;
using Squall.Characters.Presentation;
using UnityEngine;

namespace Squall.UI
{
    /// <summary>
    /// Tracks one-player-per-side teaming. A party session draws one
    /// team-mate at random for its first match; rematches, restarts
    /// and moving on keep them all match long, and a new session
    /// draws again.
    /// </summary>
    public static class PartyMate
    {
        static readonly string[] Names =
        {
            "Nova", "Kai", "Juno", "Rook", "Echo", "Vega",
            "Sable", "Orion", "Pike", "Wren", "Atlas", "Ember",
        };

        /// <summary>The team-mate's name.</summary>
        public static string Name { get; private set; } = "Team-mate";
        /// <summary>True once a team-mate has been drawn this session.</summary>
        public static bool Made { get; private set; }

        /// <summary>The team-mate's drawn look.</summary>
        public static CharacterLook Look { get; private set; }
        /// <summary>Snapshot of the player's portrait, kept here for a
        /// scene that outlives the render texture it was released from.</summary>
        static Texture s_playerPortrait;
        static Texture s_matePortrait;

        /// <summary>The player's portrait as it was kept, while the render
        /// texture it was released from still stands; null once gone.</summary>
        public static Texture PlayerPortrait { get { return Intact(s_playerPortrait); } }
        /// <summary>The team-mate's kept portrait, alike.</summary>
        public static Texture MatePortrait { get { return Intact(s_matePortrait); } }

        /// <summary>Clears the session on every entry into play, since play
        /// can restart without a fresh domain reload.</summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetSession()
        {
            Made = false;
            Name = "Team-mate";
            Look = default;
            s_playerPortrait = null;
            s_matePortrait = null;
        }

        /// <summary>Draws the team-mate, once, from the lobby's cast pools.</summary>
        public static void Make(LobbyStage stage)
        {
            // Empty body pools leave Made false, so a later call with a filled lobby can still
            // draw; a second call after a draw changes nothing.
            if (Made || stage == null || stage.Bodies.Count == 0) return;
            Made = true;
            // A fresh seed per session rather than a sequential one.
            var rng = new System.Random(Guid.NewGuid().GetHashCode());
            // One generator drives every pick in order, so the name, body, style and accessories
            // all come from the same session seed.
            Name = Names[rng.Next(Names.Length)];
            var body = stage.Bodies[rng.Next(stage.Bodies.Count)];
            var look = new CharacterLook { Body = body.Name, Style = string.Empty };
            var styles = stage.Palettes != null ? stage.Palettes.Styles : null;
            // The style roll is consumed only when styles exist; otherwise the look keeps an empty
            // style name.
            if (styles != null && styles.Length > 0 && rng.NextDouble() < 0.85)
                look.Style = styles[rng.Next(styles.Length)].Name;
            // Bodies without a model get no accessories and skip the per-slot rolls entirely.
            if (body.Model != null)
                foreach (var slot in new[] { "hat", "face", "back" })
                    if (rng.NextDouble() < (stage.Palettes != null
                            ? stage.Palettes.ChanceFor(slot) : 0.30f))
                    {
                        var choices = new System.Collections.Generic.List<string>();
                        foreach (var accessory in body.Model.Accessories)
                            if (accessory.Slot == slot && accessory.Object != null)
                                choices.Add(accessory.Object.name);
                        // A slot that wins its roll but has no usable accessory on this body stays
                        // empty rather than being retried.
                        if (choices.Count > 0)
                            look.SetAccessory(slot, choices[rng.Next(choices.Count)]);
                    }
            Look = look;
        }

        /// <summary>
        /// Keeps the 3D portraits, whose render textures the lobby is
        /// about to release. A texture that is no render texture is kept
        /// as it is; a render texture is blitted into a copy, which is
        /// owned here instead.
        /// </summary>
        public static void KeepPortraits(Texture player, Texture mate)
        {
            // Earlier copies are freed first, so repeated keeps never pile up render textures
            // owned here.
            Release(s_playerPortrait);
            Release(s_matePortrait);
            s_playerPortrait = Keep(player);
            s_matePortrait = Keep(mate);
        }

        /// <summary>A kept portrait while its render texture still stands,
        /// otherwise null: reading a released render texture would fail.</summary>
        static Texture Intact(Texture kept)
        {
            var render = kept as RenderTexture;
            // Non-render textures always pass through; a kept render texture passes only while it
            // is still created.
            return render == null || render.IsCreated() ? kept : null;
        }

        static void Release(Texture kept)
        {
            // Only render textures are released, since those are the only ones Keep creates; plain
            // textures belong to their source.
            if (!(kept is RenderTexture render)) return;
            render.Release();
            UnityEngine.Object.Destroy(render);
        }

        static Texture Keep(Texture source)
        {
            if (!(source is RenderTexture render)) return source;
            // No depth buffer is needed for a flat portrait copy; ARGB32 keeps an alpha channel
            // for the portrait's background.
            var copy = new RenderTexture(render.width, render.height, 0, RenderTextureFormat.ARGB32)
            {
                name = render.name + " (kept)",
            };
            // The copy stays valid after the lobby releases the source, because it is a separate
            // render texture owned by this class.
            Graphics.Blit(render, copy);
            return copy;
        }
    }
}
