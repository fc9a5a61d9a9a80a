using Squall.Items;
using Squall.Simulation;
using Squall.Weapons;

namespace Squall.AI
{
    /// <summary>
    /// Bots' loot-and-equip judgments: how good a weapon is at a range, how much
    /// inventory room things are worth, where to put what picked up.
    /// </summary>
    public static class BotInventory
    {
        // Multiple of a weapon's blast radius a bot keeps between itself and its target.
        public const float SafeBlastDistance = 1.5f;

        /// <summary>
        /// A held weapon is worth this much more than an alternative before a bot swaps.
        /// </summary>
        public const float SwitchGain = 1.15f;

        // Least a stack must restore to be worth taking as a heal when hurt.
        private const int NeededRestore = 25;

        /// <summary>
        /// Keeps near-equal items from being swapped back and forth: a candidate must beat the held
        /// one by more than 0.1 value.
        /// </summary>
        private const float SwapMargin = 0.1f; // two stacks this close count as equal

        // Inventory slots a bot looks at.
        private const int SlotCount = Inventory.SlotCount;

        /// <summary>
        /// Unlisted kinds are worth 0, so WeaponValue and every score built on it are 0 for them.
        /// </summary>
        private static float KindValue(WeaponKind kind) => kind switch
        {
            WeaponKind.AssaultRifle => 1.0f,
            WeaponKind.Shotgun => 0.95f,
            WeaponKind.Pistol => 0.9f,
            WeaponKind.SniperRifle => 0.95f,
            WeaponKind.Minigun => 1.05f,
            WeaponKind.Pickaxe => 0.9f,
            WeaponKind.GrenadeLauncher => 0.8f,
            WeaponKind.SMG => 0.6f,
            _ => 0f
        };

        /// <summary>
        /// Ideal engagement distance (full score) and the dropoff band around it
        /// per weapon kind.
        /// </summary>
        public static (float Ideal, float Dropoff) Range(WeaponKind kind) => kind switch
        {
            WeaponKind.Shotgun => (5f, 10f),
            WeaponKind.Pistol => (12f, 18f),
            WeaponKind.SMG => (15f, 25f),
            WeaponKind.AssaultRifle => (35f, 60f),
            WeaponKind.GrenadeLauncher => (30f, 30f),
            WeaponKind.Minigun => (20f, 30f),
            WeaponKind.Pickaxe => (25f, 20f),
            WeaponKind.SniperRifle => (80f, 70f),
            _ => (SafeBlastDistance, 1f)
        };

        /// <summary>Farthest distance at which this weapon can land a hit.</summary>
        public static float EffectiveRange(WeaponKind kind)
        {
            // Example: a rifle at (35, 60) reaches 95 m.
            var (ideal, dropoff) = Range(kind);
            return ideal + dropoff;
        }

        // Quality (damage tier x rarity): how a bot ranks weapons at any one range.
        public static float WeaponValue(WeaponDefinition weapon, RarityDefinition rarity) =>
            KindValue(weapon.Kind) * (rarity != null ? rarity.DamageMultiplier : 1f);

        /// <summary>
        /// Bullets available for the weapon in a slot — the magazine charge in its
        /// stack plus the reserve; 0 for no weapon or an ammo-less one.
        /// </summary>
        public static int Rounds(Inventory inventory, int slot)
        {
            var stack = inventory[slot];
            // A weapon that uses no ammo counts 0 rounds here, so HasUsableWeapon and WeaponScore
            // treat it as unusable.
            return stack.Item is WeaponDefinition weapon && weapon.UsesAmmo
                ? stack.Charge + inventory.Ammo(weapon.Ammo)
                : 0;
        }

        /// <summary>True when any carried weapon has rounds left.</summary>
        public static bool HasUsableWeapon(Inventory inventory)
        {
            for (var i = 0; i < SlotCount; i++)
            {
                if (Rounds(inventory, i) > 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The slot a bot should hold for an engagement at <c>distance</c>: quality,
        /// weighted by how close that distance is to its optimum for the weapon. A weapon
        /// with no ammo left scores 0, and one with a loaded magazine beats an equally good
        /// empty one; -1 when nothing scores. The held weapon (optional) gets
        /// favored — it takes a clearly better weapon to swap away from it.
        /// </summary>
        public static int BestWeaponFor(Inventory inventory, float distance, int held = -1)
        {
            // Starting at 0 means a slot must score above 0 to be chosen; with all zeros the
            // result is -1.
            var best = -1;
            var bestScore = 0f;
            for (var i = 0; i < SlotCount; i++)
            {
                var score = WeaponScore(inventory, i, distance);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = i;
                }
            }

            if (held >= 0 && held < SlotCount && best != held)
            {
                var heldScore = WeaponScore(inventory, held, distance);
                // Keeps the held weapon unless the best beats it by 15%. Example: held scores 1.0,
                // the other 1.1, and the bot stays.
                if (heldScore > 0f && bestScore < heldScore * SwitchGain)
                {
                    return held;
                }
            }

            return best;
        }

        /// <summary>
        /// Score of one slot's weapon at <c>distance</c>, for ranking which to hold:
        /// tiered damage x rarity x range fitness, at 0 when it's not a weapon, has no
        /// ammo, or would catch the bot in its own blast at this distance.
        /// </summary>
        public static float WeaponScore(Inventory inventory, int slot, float distance)
        {
            if (!(inventory[slot].Item is WeaponDefinition weapon) || Rounds(inventory, slot) <= 0)
            {
                return 0f;
            }

            // Example: a 4 m blast radius scores 0 inside 6 m.
            if (weapon.ExplosionRadius > 0f && distance < weapon.ExplosionRadius * SafeBlastDistance)
            {
                return 0f;
            }

            var (ideal, dropoff) = Range(weapon.Kind);

            // 1 at the ideal range, down to 0 at ideal +- 2*dropoff either way.
            var closeness = UnityEngine.Mathf.Clamp01(1f - UnityEngine.Mathf.Abs(distance - ideal) / (dropoff * 2f));

            // An empty magazine costs 30% of the score.
            var score = (0.25f + closeness) * WeaponValue(weapon, inventory[slot].Rarity);
            // A charge of 0 means the magazine is empty but reserve remains, since zero rounds
            // already returned above.
            if (inventory[slot].Charge == 0)
            {
                score *= 0.7f;
            }

            return score;
        }

        /// <summary>
        /// The slot holding a consumable that would help and restores the most per second
        /// of use (health counts 1.5 times below 50 health), or -1 when nothing helps.
        /// </summary>
        public static int HealingSlot(Inventory inventory, Vitals vitals)
        {
            var best = -1;
            var bestRate = 0f;
            for (var i = 0; i < SlotCount; i++)
            {
                if (!(inventory[i].Item is ConsumableDefinition item) ||
                    !item.WouldHelp(vitals))
                {
                    continue;
                }

                // Urgency: health counts more while low. Restored per use time.
                var (healed, shielded) = Restored(item, vitals);
                // Use time is floored at 0.5 s so a near-instant item can't give a huge or
                // infinite rate. Example: 50 health over 2 s at 40 health rates 37.5.
                var rate = (healed * (vitals.Health < 50 ? 1.5f : 1f) + shielded) /
                           UnityEngine.Mathf.Max(0.5f, item.UseTime);
                if (rate > bestRate)
                {
                    bestRate = rate;
                    best = i;
                }
            }

            return best;
        }

        // Health and shield that `uses` units would restore, capped by the item's caps
        // and by the room left in the vitals.
        private static (int Health, int Shield) Restored(
            ConsumableDefinition item, Vitals vitals, int uses = 1) =>
            (UnityEngine.Mathf.Min(item.Health * uses,
                    UnityEngine.Mathf.Max(0, UnityEngine.Mathf.Min(item.HealthCap, vitals.MaxHealth) - vitals.Health)),
                UnityEngine.Mathf.Min(item.Shield * uses,
                    UnityEngine.Mathf.Max(0, UnityEngine.Mathf.Min(item.ShieldCap, vitals.MaxShield) - vitals.Shield)));

        /// <summary>
        /// How much a bot should want a stack on the ground: 0 = skip, higher = pick up.
        /// Ammo is worth little for a bot with no matching weapon; a weapon is wanted when it
        /// fits or beats a carried one, whose slot is then given in <c>replaceSlot</c>.
        /// </summary>
        public static float Want(Inventory inventory, Vitals vitals, ItemStack stack, out int replaceSlot) =>
            Want(inventory, vitals, stack, false, out replaceSlot, out _);

        /// <summary>
        /// How much a bot wants a stack on the ground, when healing at <c>hurt</c>
        /// has an override: a stack restoring enough scores high. <c>useAndReturn</c>
        /// (with a -1 replaceSlot) says: pick it up, use it, pick up whatever it replaced.
        /// </summary>
        public static float Want(Inventory inventory, Vitals vitals, ItemStack stack,
            bool hurt, out int replaceSlot, out bool useAndReturn)
        {
            replaceSlot = -1;
            useAndReturn = false;
            if (stack.IsEmpty)
            {
                return 0f;
            }

            switch (stack.Item)
            {
                case AmmoDefinition ammo:
                    if (!CarriesWeaponFor(inventory, ammo.Type))
                    {
                        return 0.05f;
                    }

                    // The cap is floored at 1 to avoid dividing by zero. Example: half full scores
                    // 0.35 + 0.2 = 0.55.
                    var fill = (float)inventory.Ammo(ammo.Type) /
                               UnityEngine.Mathf.Max(1, AmmoRules.Cap(ammo.Type));
                    return fill >= 0.99f ? 0f : 0.35f + 0.4f * (1f - fill);

                case MaterialDefinition:
                    // Materials are wanted only below 500 carried, and then only a little.
                    return inventory.Material < Inventory.MaterialCap ? 0.1f : 0f;

                case WeaponDefinition weapon:
                    var value = StackValue(inventory, stack);

                    // A weapon of the same kind already carried: take this one only if it's better.
                    for (var i = 0; i < SlotCount; i++)
                    {
                        // Only the first carried weapon of this kind is compared; the method
                        // returns from inside the loop.
                        if (inventory[i].Item is WeaponDefinition held && held.Kind == weapon.Kind)
                        {
                            var heldValue = StackValue(inventory, inventory[i]);
                            if (heldValue >= value - SwapMargin)
                            {
                                return 0f;
                            }

                            replaceSlot = i;
                            // Example: value 1.0 against held 0.7 gives 0.4 + 0.15 = 0.55.
                            return 0.4f + 0.5f * (value - heldValue);
                        }
                    }

                    // Otherwise take it if there's room, or if it beats the worst slot.
                    if (inventory.HasRoomFor(weapon))
                    {
                        return 0.5f + 0.5f * value;
                    }

                    replaceSlot = WorstSlot(inventory, out var worstValue);
                    // Worst slot may hold a consumable or be empty; an empty slot's value is 0.
                    return worstValue < value - SwapMargin ? 0.4f + 0.5f * (value - worstValue) : 0f;

                case ConsumableDefinition consumable:
                    var utility = ConsumableValue(consumable);
                    // What healing this stack would do now (possibly capped).
                    var (healRestored, shieldRestored) = Restored(consumable, vitals, stack.Count);
                    var heals = healRestored + shieldRestored;
                    // Counts the whole stack's restore, capped by room left in the vitals, against
                    // the 25 threshold.
                    var override_ = hurt && heals >= NeededRestore;

                    if (inventory.HasRoomFor(consumable))
                    {
                        if (shieldRestored > 0 || override_)
                        {
                            return 0.85f;
                        }

                        // Whole stacks already carried are worth little more; otherwise a
                        // stack we already carry still has room — keep stocking up.
                        var carried = Carried(inventory, consumable);
                        // Example: carried 10 of max stack 5 is exactly full stacks and scores
                        // 0.1.
                        return carried == 0
                            ? 0.3f + utility
                            : carried % consumable.MaxStack == 0 ? 0.1f : 0.15f + 0.5f * utility;
                    }

                    var replaceValue = 0f;
                    // The same consumable is left out so it is never replaced by itself.
                    replaceSlot = WorstSlot(inventory, out replaceValue, consumable);
                    if (replaceSlot < 0)
                    {
                        return 0f;
                    }

                    // A better-valued stack that isn't needed now scores 0.35; one that is needed
                    // falls through to 0.85.
                    if (replaceValue < utility - SwapMargin)
                    {
                        if (!override_)
                        {
                            return 0.35f;
                        }
                    }
                    else if (override_ && HealingSlot(inventory, vitals) < 0)
                    {
                        useAndReturn = true; // pick up, drink, pick up the good one back
                        return 0.8f;
                    }
                    else
                    {
                        // Clears the slot chosen above so a skipped stack reports no replacement.
                        replaceSlot = -1;
                        return 0f;
                    }

                    return 0.85f;

                default:
                    return 0f;
            }
        }

        /// <summary>
        /// The slot to give up so <c>item</c> fits, or -1 when it already fits: the
        /// lowest-valued other consumable if there is one, else the worst slot not
        /// holding this item.
        /// </summary>
        public static int ReturnSlot(Inventory inventory, ItemDefinition item)
        {
            if (inventory.HasRoomFor(item))
            {
                return -1;
            }

            var best = -1;
            var bestValue = float.MaxValue;
            for (var i = 0; i < SlotCount; i++)
            {
                if (!(inventory[i].Item is ConsumableDefinition) || inventory[i].Item == item)
                {
                    continue;
                }

                var value = StackValue(inventory, inventory[i]);
                if (value < bestValue)
                {
                    bestValue = value;
                    best = i;
                }
            }

            // Falls back to any non-matching slot only when no other consumable is carried.
            return best >= 0 ? best : WorstSlot(inventory, out _, item);
        }

        // A weapon of this ammo type is already in a slot: ammo for it is wanted.
        private static bool CarriesWeaponFor(Inventory inventory, AmmoType type)
        {
            for (var i = 0; i < SlotCount; i++)
            {
                if (inventory[i].Item is WeaponDefinition w && w.Ammo == type)
                {
                    return true;
                }
            }

            return false;
        }

        // Worth of a consumable from what it restores, 0.3 to 0.6. Caps don't enter in.
        public static float ConsumableValue(ConsumableDefinition item) =>
            0.3f + 0.3f * UnityEngine.Mathf.Clamp01((item.Health + item.Shield) / 100f);

        // Units of this item across the slots.
        private static int Carried(Inventory inventory, ItemDefinition item)
        {
            var total = 0;
            for (var i = 0; i < SlotCount; i++)
            {
                total += inventory[i].Item == item ? inventory[i].Count : 0;
            }

            return total;
        }

        // Inventory value: weapon tier x rarity for weapons, consumable value for
        // consumables, 0 for everything else.
        public static float StackValue(Inventory inventory, ItemStack stack) =>
            stack.Item switch
            {
                // Weapons with no rounds at all are worth a fraction.
                WeaponDefinition weapon => WeaponValue(weapon, stack.Rarity) *
                                           (!weapon.UsesAmmo || stack.Charge + inventory.Ammo(weapon.Ammo) > 0
                                               ? 1f
                                               : 0.3f),
                ConsumableDefinition consumable => ConsumableValue(consumable),
                _ => 0f
            };

        // Slot with the lowest-valued content (-1 none); `except` kept out.
        private static int WorstSlot(Inventory inventory, out float value, ItemDefinition except = null)
        {
            var worst = -1;
            // Starting at MaxValue means any checked slot wins, including an empty one valued 0.
            value = float.MaxValue;
            for (var i = 0; i < SlotCount; i++)
            {
                if (except != null && inventory[i].Item == except)
                {
                    continue;
                }

                var stackValue = StackValue(inventory, inventory[i]);
                if (stackValue < value)
                {
                    value = stackValue;
                    worst = i;
                }
            }

            return worst;
        }
    }
}
