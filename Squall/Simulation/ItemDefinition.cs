/*
 * Base asset for carried items, plus the stack value that inventories hold. An ItemDefinition
 * supplies id, models, icon, names, stack limit, starting charge and a category that each subclass
 * fixes; ItemStack pairs one with a rarity, a count and a charge.
 */
using UnityEngine;

namespace Squall.Simulation
{
    /// <summary>
    /// Data, never identity: inventories and events carry the derived state, so a new
    /// item is one asset, not a code path.
    /// </summary>
    public abstract class ItemDefinition : ScriptableObject
    {
        [Header("Item")]
        [Tooltip("Unique id across all items, used in events and (later) over the network.")]
        public int Id;

        [Tooltip("Model shown when the item lies on the ground.")]
        public GameObject WorldModel;

        [Tooltip("Model in the right hand: a prefab whose root has a WeaponModel (hand pose, sockets). None shows nothing in the hand.")]
        [UnityEngine.Serialization.FormerlySerializedAs("ViewPrefab")]
        public GameObject HeldPrefab;

        [Tooltip("Picture for the HUD (slots, prompt, feeds), rendered from the model by Squall > Setup > Render Item Icons.")]
        public Sprite Icon;

        public string DisplayName = "Item";

        [Tooltip("Short label for the HUD slots.")]
        public string ShortName = "ITEM";

        /// <summary>
        /// A limit of 1 means the item never shares a slot, since inventory top-ups only happen
        /// above 1.
        /// </summary>
        [Min(1)]
        public int MaxStack = 1;

        /// <summary>0 means nothing to track. Authority-side charge: overheat etc.</summary>
        public virtual int InitialCharge => 0;

        public abstract ItemCategory Category { get; }
    }

    [System.Serializable]
    public struct ItemStack
    {
        public ItemDefinition Item;
        public RarityDefinition Rarity;
        public int Count;
        public int Charge;

        public ItemStack(ItemDefinition item, RarityDefinition rarity, int count = 1,
            int charge = -1)
        {
            Item = item;
            Rarity = rarity;
            Count = count;
            // A negative charge, the default -1, means the item's InitialCharge, and a null item
            // gives 0; so new ItemStack(item, rarity) starts at item.InitialCharge.
            Charge = charge >= 0 ? charge : (item != null ? item.InitialCharge : 0);
        }

        /// <summary>
        /// A stack that still has an item but a count of 0 or less is empty too, so callers need
        /// not clear Item.
        /// </summary>
        public readonly bool IsEmpty => Item == null || Count <= 0;

        public static readonly ItemStack Empty = default;

        public override readonly string ToString()
        {
            // With the default names, a Common rarity and an Item of count 3 print as Common Item
            // x3; with no rarity the prefix is dropped.
            return IsEmpty
                ? "(empty)"
                : $"{(Rarity != null ? Rarity.DisplayName + " " : "")}"
                  + $"{Item.DisplayName} x{Count}";
        }
    }
}
