using System;
using System.Collections.Generic;
using Squall.Core;
using Squall.Simulation;
using UnityEngine;

namespace Squall.Characters.Presentation
{
    /// <summary>
    /// Dresses a built character: it recolours the body's materials per region
    /// (DESIGN.md 14 - palettes, never authored variants) and switches accessories
    /// per slot - a hat, a face covering, a backpack. A body slot without
    /// materials changes nothing, the same rule as the rest of the character.
    /// </summary>
    public sealed class CharacterAppearance : MonoBehaviour
    {
        // The region of each of the body's materials (skin, hair, top...), empty
        // to keep it.
        [Tooltip("The region of each of the body's materials (skin, hair, "
            + "top...), empty to keep it.")]
        [SerializeField] string[] _regions = Array.Empty<string>();
        /// <summary>
        /// Each of this renderer's material slots is recoloured through a property block, so the
        /// shared materials themselves are never changed.
        /// </summary>
        [SerializeField] SkinnedMeshRenderer _body;

        [SerializeField] Accessory[] _accessories = Array.Empty<Accessory>();
        [SerializeField] CharacterPalettes _palettes;
        [Tooltip("Dress at random when the match starts (bots).")]
        [SerializeField] bool _randomize;

        public string BodyName => _body != null ? _body.name : string.Empty;
        public IReadOnlyList<Accessory> Accessories => _accessories;
        public bool Randomize { get => _randomize; set => _randomize = value; }

        public void Configure(
            SkinnedMeshRenderer body,
            string[] regions,
            Accessory[] accessories,
            CharacterPalettes palettes,
            bool randomize)
        {
            _body = body;
            _regions = regions;
            _accessories = accessories;
            _palettes = palettes;
            _randomize = randomize;
        }

        void Start()
        {
            if (!_randomize)
                return;

            // From the character, so the client dresses a bot exactly as its
            // own simulation does (DESIGN.md 14).
            SimCharacter character = GetComponentInParent<SimCharacter>();
            MatchSimulation match = MatchSimulation.Current;
            // A bot dresses from the match seed mixed with its NetId, so every client picks the
            // same outfit; without a match, a character or a NetId, the seed is a fresh one and
            // the look is local only.
            int seed = character != null && match != null && character.NetId != 0
                ? (int)DeterministicRandom.Mix((ulong)(uint)match.Seed, (ulong)character.NetId)
                : Guid.NewGuid().GetHashCode();

            // The draw order is fixed (regions in material order, then slots), so reordering
            // either step changes every bot's outfit for the same seed.
            Dress(new System.Random(seed));
        }

        static readonly int BaseColor = Shader.PropertyToID("_BaseColor");

        /// <summary>
        /// Puts the player's own look on (DESIGN.md 14): each body region in the
        /// preset's style where it has one (else the body's colour), and exactly
        /// the look's accessory per slot - the look is abstract, so an accessory
        /// the body lacks is simply not worn.
        /// </summary>
        public void Wear(CharacterLook look)
        {
            if (_body != null)
            {
                MaterialPropertyBlock block = new MaterialPropertyBlock();
                CharacterPalettes.Style style = default;
                bool styled = _palettes != null && _palettes.TryGetStyle(look.Style, out style);
                int materials = _body.sharedMaterials.Length;
                for (int i = 0; i < materials; i++)
                {
                    // Cleared per material, so a material whose region the style lacks goes back
                    // to the body's own colour rather than keeping a colour from earlier.
                    block.Clear();
                    // Materials beyond the regions array, and empty regions, get an empty block
                    // and keep their colour.
                    string region = i < _regions.Length ? _regions[i] : string.Empty;
                    if (styled && !string.IsNullOrEmpty(region))
                    {
                        foreach (CharacterPalettes.Region named in style.Colors)
                        {
                            // Only the first colour of a style region is used; if the style names
                            // a region twice, the later entry wins.
                            if (named.Name == region && named.Colors is { Length: > 0 })
                                block.SetColor(BaseColor, named.Colors[0]);
                        }
                    }

                    _body.SetPropertyBlock(block, i);
                }
            }

            foreach (Accessory accessory in _accessories)
            {
                if (accessory.Object != null)
                    accessory.Object.SetActive(accessory.Object.name == look.Accessory(accessory.Slot));
            }
        }

        /// <summary>
        /// Takes up where another client's appearance left off: the ragdolled
        /// death deactivates accessories, and the replacement body must wear them
        /// again (DESIGN.md 11).
        /// </summary>
        public void Adopt(CharacterAppearance other)
        {
            // The arrays are shared with the other appearance, not copied.
            _body = other._body;
            _regions = other._regions;
            _accessories = other._accessories;
            // A null palette on the other appearance keeps this one's own.
            if (other._palettes != null)
                _palettes = other._palettes;
        }

        /// <summary>
        /// Picks a colour per region and an accessory per slot (each slot's own
        /// chance says whether it shows at all).
        /// </summary>
        public void Dress(System.Random random)
        {
            if (_palettes == null)
                return;

            if (_body != null)
            {
                MaterialPropertyBlock block = new MaterialPropertyBlock();
                Dictionary<string, Color> chosen = new Dictionary<string, Color>();
                int materials = _body.sharedMaterials.Length;
                // Materials without a region entry, and regions beyond the body's materials, are
                // left untouched.
                for (int i = 0; i < _regions.Length && i < materials; i++)
                {
                    string region = _regions[i];
                    if (string.IsNullOrEmpty(region))
                        continue;

                    // Materials sharing a region get the same colour, and one random draw per
                    // region, not per material.
                    if (!chosen.TryGetValue(region, out Color color))
                    {
                        Color[] colors = _palettes.ColorsFor(region);
                        // A region the palette does not list keeps its colour and takes no draw.
                        if (colors == null || colors.Length == 0)
                            continue;

                        chosen[region] = color = colors[random.Next(colors.Length)];
                    }

                    // Read first, so any other property already on this material's block survives
                    // the recolour.
                    _body.GetPropertyBlock(block, i);
                    block.SetColor(BaseColor, color);
                    _body.SetPropertyBlock(block, i);
                }
            }

            foreach (Accessory accessory in _accessories)
            {
                if (accessory.Object != null)
                    accessory.Object.SetActive(false);
            }

            // Each slot is rolled once, however many accessories share it.
            HashSet<string> slots = new HashSet<string>();
            foreach (Accessory accessory in _accessories)
                slots.Add(accessory.Slot);

            foreach (string slot in slots)
            {
                // With chance 0 (or a slot the palette lacks) the roll never passes; with chance 1
                // it always does.
                if (random.NextDouble() >= _palettes.ChanceFor(slot))
                    continue;

                List<GameObject> pieces = new List<GameObject>();
                foreach (Accessory accessory in _accessories)
                {
                    if (accessory.Slot == slot && accessory.Object != null)
                        pieces.Add(accessory.Object);
                }

                // A slot whose pieces are all null uses its chance roll but shows nothing.
                if (pieces.Count > 0)
                    pieces[random.Next(pieces.Count)].SetActive(true);
            }
        }

        [Serializable]
        public struct Accessory
        {
            public GameObject Object;
            // hat, face or back: one accessory per slot at most.
            [Tooltip("hat, face or back: one accessory per slot at most.")]
            public string Slot;
        }
    }
}
