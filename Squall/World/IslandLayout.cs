/*
 * Holds the island's generation settings as an asset the editor can create: map size and terrain
 * tiling, the list of locations, roads given as index pairs into that list, the water features,
 * and counts of smaller features to scatter between locations. Roads refer to locations by their
 * position in the array, so reordering or inserting into Locations changes which places each road
 * joins. Lookups by kind go through IndexOf and Get, which both use the first entry of that kind.
 */
using System;
using UnityEngine;

namespace Squall.World
{
    /// <summary>
    /// The island's placed features: where each location sits, which are joined
    /// by a road, and the handful of water features. A data asset the build reads.
    /// </summary>
    [CreateAssetMenu(menuName = "Squall/Island Layout", fileName = "IslandLayout")]
    public sealed class IslandLayout : ScriptableObject
    {
        [Header("Size")]
        [Tooltip("Width of the square map (m); terrain tiles cover it exactly.")]
        public float Size = 3000f;
        [Tooltip("Terrain tiles per side.")] public int Tiles = 3;
        /// <summary>
        /// Unity terrain heightmaps take sizes of the form 2^n + 1, as in the default 513 = 2^9 +
        /// 1.
        /// </summary>
        [Tooltip("Heightmap samples per tile side (2^n + 1).")] public int HeightmapResolution = 513;
        [Tooltip("Splatmap texels per tile side.")] public int SplatResolution = 512;
        [Tooltip("Lowest terrain point: the sea floor (m).")] public float MinHeight = -30f;
        [Tooltip("Highest terrain point allowed (m).")] public float MaxHeight = 300f;
        /// <summary>
        /// With the default Size of 3000 the half-width is 1500, so a radius of 1300 leaves about
        /// 200 m of sea on each side before noise moves the coast.
        /// </summary>
        [Tooltip("Half-width of the rounded square the coast follows before noise (m).")]
        public float CoastRadius = 1300f;
        public int Seed = 2026;

        /// <summary>
        /// Array order matters: Roads and the index lookups below rely on each entry keeping its
        /// position, and index 4 is the entry centred on the origin.
        /// </summary>
        [Header("Places")]
        public Location[] Locations =
        {
            new() { Name = "Frostpeak", Kind = LocationKind.Radar, Biome = Biome.Snow,
                     Loot = LootLevel.High, Center = new Vector2(250f, 950f), Radius = 45f },
            new() { Name = "Blizzard Lodge", Kind = LocationKind.SkiResort, Biome = Biome.Snow,
                     Loot = LootLevel.Medium, Center = new Vector2(-220f, 760f), Radius = 70f },
            new() { Name = "Crystal Lake", Kind = LocationKind.LakeVillage, Biome = Biome.Snow,
                     Loot = LootLevel.Medium, Center = new Vector2(-800f, 900f), Radius = 210f },
            new() { Name = "Greystone Mine", Kind = LocationKind.Mine, Biome = Biome.Snow,
                     Loot = LootLevel.High, Center = new Vector2(780f, 560f), Radius = 90f },
            new() { Name = "Oakvale", Kind = LocationKind.Town, Biome = Biome.Forest,
                     Loot = LootLevel.High, Center = new Vector2(0f, 0f), Radius = 150f },
            new() { Name = "Old Sawmill", Kind = LocationKind.Sawmill, Biome = Biome.Forest,
                     Loot = LootLevel.Medium, Center = new Vector2(-775f, 330f), Radius = 60f },
            new() { Name = "Wheatfield Farm", Kind = LocationKind.Farm, Biome = Biome.Forest,
                     Loot = LootLevel.Medium, Center = new Vector2(-720f, -560f), Radius = 90f },
            new() { Name = "Watch Towers", Kind = LocationKind.Ruins, Biome = Biome.Forest,
                     Loot = LootLevel.High, Center = new Vector2(-1060f, -120f), Radius = 45f },
            new() { Name = "Saltwater Harbour", Kind = LocationKind.Harbour, Biome = Biome.Coast,
                     Loot = LootLevel.High, Center = new Vector2(1130f, 40f), Radius = 110f },
            new() { Name = "Coral Beach", Kind = LocationKind.Beach, Biome = Biome.Coast,
                     Loot = LootLevel.Medium, Center = new Vector2(150f, -1130f), Radius = 110f },
            new() { Name = "Murky Mire", Kind = LocationKind.Swamp, Biome = Biome.Coast,
                     Loot = LootLevel.Medium, Center = new Vector2(820f, -760f), Radius = 90f },
            new() { Name = "Cape Lighthouse", Kind = LocationKind.Lighthouse, Biome = Biome.Coast,
                     Loot = LootLevel.Low, Center = new Vector2(1225f, -1225f), Radius = 30f },
        };

        /// <summary>
        /// Each pair's x and y are positions in Locations; for example (4, 5) joins the entry
        /// centred at (0, 0) with the one at (-775, 330).
        /// </summary>
        [Tooltip("Pairs of location indices joined by a dirt road.")]
        public Vector2Int[] Roads =
        {
            new(4, 5), new(5, 2), new(4, 1), new(4, 3),   // the interior, to Oakvale
            new(3, 8),                                     // greystone over the ridge
            new(4, 8), new(4, 9),                          // out to the coast
            new(9, 10), new(10, 8),                        // beach, mire, harbour
            new(4, 6), new(6, 7), new(7, 5),               // west: farm, ridge, sawmill
        };

        /// <summary>
        /// Points are map metres in the same x-east, y-north frame as each location's Center.
        /// </summary>
        [Header("Water")]
        [Tooltip("The river from the mountain to the sea, source first (x east, y north).")]
        public Vector2[] River =
        {
            new(-815f, 745f), new(-800f, 600f), new(-760f, 470f), new(-705f, 330f), new(-660f, 150f),
            new(-600f, -40f), new(-545f, -240f), new(-505f, -420f), new(-455f, -640f), new(-420f, -880f),
            new(-395f, -1100f), new(-385f, -1320f), new(-380f, -1480f),
        };
        [Tooltip("River width at the source and at the mouth (m).")]
        public Vector2 RiverWidth = new(9f, 18f);
        /// <summary>
        /// The default 140 m fits inside that location's 210 m radius.
        /// </summary>
        [Tooltip("Frozen lake radius (m); it lies at Crystal Lake's centre.")]
        public float LakeRadius = 140f;
        [Tooltip("Swamp radius round Murky Mire (m).")] public float SwampRadius = 320f;
        [Tooltip("Lighthouse islet radius (m); it lies at Cape Lighthouse's centre.")]
        public float IsletRadius = 48f;

        [Header("Between the locations")]
        public int Houses = 12;
        public int PetrolStations = 3;
        public int Camps = 10;
        public int Watchtowers = 6;
        public int Shacks = 12;
        public int Farmsteads = 5;
        public int Ruins = 6;
        public int PicnicSpots = 6;
        public int PlaneCrashes = 1;
        public int Chapels = 2;
        public int WaterTowers = 3;
        public int Outposts = 3;
        public int CaravanCamps = 3;
        public int RockOutcrops = 16;

        /// <summary>
        /// Marked serializable so the entries are stored in the asset and can be edited in the
        /// inspector.
        /// </summary>
        [Serializable]
        public struct Location
        {
            public string Name;
            public LocationKind Kind;
            public Biome Biome;
            public LootLevel Loot;
            [Tooltip("Centre on the map (x east, y north), metres.")] public Vector2 Center;
            [Tooltip("Rough radius of the built-up area (m).")] public float Radius;
        }

        /// <summary>
        /// Returns -1 when no entry has this kind.
        /// </summary>
        public int IndexOf(LocationKind kind) => Array.FindIndex(Locations, l => l.Kind == kind);
        /// <summary>
        /// The kind must be present: with no match, the -1 from IndexOf makes the array access
        /// throw IndexOutOfRangeException.
        /// </summary>
        public Location Get(LocationKind kind) => Locations[IndexOf(kind)];
    }
}
