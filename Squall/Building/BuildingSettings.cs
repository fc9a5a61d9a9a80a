/*
 * Tunables for building, kept in an asset that BuildSystem and CharacterBuilder are handed through
 * Configure or the inspector. BuildSystem reads the cost and health when spawning a piece, the
 * damage multipliers when a shot, blow or blast hits one, the harvest values when a pickaxe
 * strikes the level, and the lattice reach when aligning new pieces to nearby ones. The placement
 * angles and distances tune where the aimed slot lands.
 */
using UnityEngine;

namespace Squall.Building
{
    [CreateAssetMenu(menuName = "Squall/Building Settings", fileName = "BuildingSettings")]
    public sealed class BuildingSettings : ScriptableObject
    {
        [Header("Pieces")]
        [Tooltip("Material each piece costs.")]
        public int Cost = 10;

        [Tooltip("Health of a new piece.")]
        public int Health = 150;

        [Tooltip("Seconds between two pieces while the button is held.")]
        public float PlaceInterval = 0.15f;

        [Header("Damage to pieces (multiplies the weapon's damage)")]
        [Tooltip("Bullets: a body shot's damage at that range.")]
        public float BulletMultiplier = 1f;

        [Tooltip("The pickaxe (20 a blow).")]
        public float MeleeMultiplier = 2f;

        [Tooltip("Explosions, by distance from the blast like on characters (rocket 110 at the centre).")]
        public float ExplosionMultiplier = 3f;

        [Header("Harvesting (material a pickaxe blow gives, and how much a source holds)")]
        public int TreePerBlow = 8;
        /// <summary>
        /// Each blow gives the smaller of the per-blow amount and what is left, so 8 from 64 drains
        /// a tree in eight full blows.
        /// </summary>
        public int TreeSource = 64;

        public int RockPerBlow = 10;
        public int RockSource = 80;

        [Tooltip("Map buildings, furniture, fences, cars and other props.")]
        public int OtherPerBlow = 5;
        public int OtherSource = 30;

        [Tooltip("Size (m) of the patches a large object is split into, each its own source.")]
        public float SourceCell = 2f;

        [Header("Placement")]
        [Tooltip("Looking up more than this (degrees) puts a wall one level higher.")]
        public float WallUpPitch = 40f;

        [Tooltip("Looking up more than this puts a floor one level higher, over the head.")]
        public float FloorUpPitch = 15f;

        [Tooltip("Looking down more than this puts a floor under the feet.")]
        public float FloorDownPitch = -55f;

        [Tooltip("How far ahead (m) floors and ramps go: the cell containing that point.")]
        public float AheadDistance = 2.5f;

        [Tooltip("A new piece joins the grid of pieces this close (m); further away it starts its own at the feet.")]
        public float LatticeReach = 12f;
    }
}
