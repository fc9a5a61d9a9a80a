using System;
using UnityEngine;

namespace Squall.Characters.Presentation
{
    /// <summary>
    /// The colours a character is dressed from (DESIGN.md 14: palettes, never
    /// authored per-character meshes or materials). On the asset: for each body
    /// region - skin, hair, top, bottom, shoe - the colours it may show; and
    /// for each accessory slot - hat, face, back - the chance one shows at all.
    /// Which accessories a character wears, and what each looks like, live on
    /// the built character; the palette only says
    /// how often, so variety means a ten-piece shuffle against fifty bots.
    /// </summary>
    [CreateAssetMenu(menuName = "Squall/Character Palettes",
                     fileName = "CharacterPalettes")]
    public sealed class CharacterPalettes : ScriptableObject
    {
        [Serializable]
        public struct Region
        {
            // skin, hair, top, bottom, shoe or accent; regions not listed keep
            // their colour.
            [Tooltip("skin, hair, top, bottom, shoe or accent; regions not "
                + "listed keep their colour.")]
            public string Name;
            /// <summary>
            /// Dress picks uniformly among these; an empty or null array leaves the region
            /// unchanged.
            /// </summary>
            public Color[] Colors;
        }

        [Serializable]
        public struct Slot
        {
            // hat, face or back.
            [Tooltip("hat, face or back.")]
            public string Name;
            /// <summary>
            /// Compared against a draw in [0, 1): 0.25 shows the slot on about a quarter of bots.
            /// </summary>
            [Range(0, 1)]
            public float Chance;
        }

        public Region[] Regions = Array.Empty<Region>();
        public Slot[] Slots = Array.Empty<Slot>();

        /// <summary>
        /// The outfit styles the player picks from in the locker (DESIGN.md 14),
        /// after the body's own colours.
        /// </summary>
        [Serializable]
        public struct Style
        {
            public string Name;

            /// <summary>
            /// The colour of each region the style changes (one per region); the
            /// rest keep the body's own.
            /// </summary>
            [Tooltip("The colour of each region the style changes (one per "
                + "region); the rest keep the body's own.")]
            public Region[] Colors;
        }

        [Tooltip("The outfit styles the player picks from in the locker "
            + "(DESIGN.md 14), after the body's own colours.")]
        public Style[] Styles = Array.Empty<Style>();

        public Color[] ColorsFor(string region)
        {
            foreach (Region named in Regions)
            {
                // Names match exactly and case-sensitively; the first duplicate wins.
                if (named.Name == region)
                    return named.Colors;
            }

            // Null means "not listed", which Dress treats as keeping the colour.
            return null;
        }

        public bool TryGetStyle(string name, out Style style)
        {
            foreach (Style candidate in Styles)
            {
                // First style with the exact name wins; an unknown name leaves the body's own
                // colours.
                if (candidate.Name == name)
                {
                    style = candidate;
                    return true;
                }
            }

            style = default;
            return false;
        }

        public float ChanceFor(string slot)
        {
            foreach (Slot named in Slots)
            {
                if (named.Name == slot)
                    return named.Chance;
            }

            // A slot missing here is never filled by Dress.
            return 0;
        }
    }
}
