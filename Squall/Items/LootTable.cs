/*
 * Rolls one item stack from weighted entries: an entry is chosen by weight, then a count from its
 * range, and, for weapons only, a rarity from the entry's allowed band weighted by RarityWeights.
 * Entries with no item are skipped both when summing and when picking, so their weight never
 * counts. A table with no usable weight gives ItemStack.Empty.
 */
using System;
using Squall.Core;
using Squall.Simulation;
using UnityEngine;

namespace Squall.Items
{
    /// <summary>
    /// What a spawn point rolls: entries weighted by item, each rolled at a rarity the
    /// entry allows. Weights and rarities are data.
    /// </summary>
    [CreateAssetMenu(menuName = "Squall/Loot Table", fileName = "LootTable")]
    public sealed class LootTable : ScriptableObject
    {
        [Serializable]
        public struct Entry
        {
            public ItemDefinition Item;
            [Min(0f)] public float Weight;

            [Tooltip("How many items (rounds for ammo, units for material) the stack holds.")]
            [Min(1)] public int MinCount;
            [Min(1)] public int MaxCount;

            [Tooltip("Rarities outside this range are never rolled for this entry.")]
            public Rarity MinRarity;
            public Rarity MaxRarity;
        }

        public Entry[] Entries = Array.Empty<Entry>();

        [Tooltip("Relative odds of Common, Uncommon, Rare, Epic and Legendary.")]
        public float[] RarityWeights = { 40f, 30f, 18f, 9f, 3f };

        [Tooltip("The five rarity assets, in order from Common to Legendary.")]
        public RarityDefinition[] Rarities = new RarityDefinition[5];

        public ItemStack Roll(DeterministicRandom random)
        {
            var total = 0f;
            foreach (var entry in Entries)
            {
                total += entry.Item != null ? entry.Weight : 0f;
            }

            if (total <= 0f)
            {
                return ItemStack.Empty;
            }

            // Each entry's weight is subtracted in turn, and the first to bring pick to zero or
            // below wins; with weights 3 and 1 (total 4), a pick of 3.5 leaves 0.5 after the first
            // and -0.5 after the second, so the second entry is rolled.
            var pick = random.Range(0f, total);
            foreach (var entry in Entries)
            {
                if (entry.Item == null)
                {
                    continue;
                }

                pick -= entry.Weight;
                if (pick > 0f)
                {
                    continue;
                }

                // A MaxCount set below MinCount is treated as MinCount.
                var count = random.Range(entry.MinCount, Mathf.Max(entry.MinCount, entry.MaxCount) + 1);
                // Non-weapon items carry no rarity.
                var rarity = entry.Item.Category == ItemCategory.Weapon ? RollRarity(entry, random) : null;
                return new ItemStack(entry.Item, rarity, count);
            }

            return ItemStack.Empty;
        }

        private RarityDefinition RollRarity(in Entry entry, DeterministicRandom random)
        {
            // Rarity enum values index RarityWeights and Rarities directly, so both arrays must
            // follow the enum's order; an inverted band is narrowed to MinRarity alone.
            var min = (int)entry.MinRarity;
            var max = Mathf.Max(min, (int)entry.MaxRarity);

            var total = 0f;
            for (var rarity = min; rarity <= max; rarity++)
            {
                total += RarityWeights[rarity];
            }

            // A band whose weights sum to zero gives its lowest rarity.
            if (total <= 0f)
            {
                return Rarities[min];
            }

            var pick = random.Range(0f, total);
            for (var rarity = min; rarity <= max; rarity++)
            {
                pick -= RarityWeights[rarity];
                if (pick <= 0f)
                {
                    return Rarities[rarity];
                }
            }

            return Rarities[max];
        }
    }
}
