/*
 * Holds one character's carried items: five slot stacks, a pickaxe chosen by the selection value
 * -1, and capped pools of material and per-type ammo that pickups fill instead of slots. Every
 * mutation that changes state goes through Touch, which bumps Version and raises Changed, so
 * listeners can tell one state from the next. Save and Load move the whole state into and out of
 * an InventoryState, which can compare snapshots and rebase one change onto another state. Add
 * routes a stack by category, tops up matching stacks, fills empty slots and, when nothing fit,
 * may evict the selected slot.
 */
using System;
using UnityEngine;

namespace Squall.Simulation
{
    /// <summary>
    /// Five wielded slots plus a pickaxe and shared materials and ammo.
    /// </summary>
    public sealed class Inventory
    {
        public const int SlotCount = 5;
        public const int MaterialCap = 500;

        private readonly ItemStack[] _slots = new ItemStack[SlotCount];
        /// <summary>
        /// Indexed by the AmmoType value, matching the tables in AmmoRules.
        /// </summary>
        private readonly int[] _ammo = new int[AmmoRules.TypeCount];

        /// <summary>
        /// 0 to 4 for a wielded slot, or PickaxeSlot (-1); Load and Select clamp anything else into
        /// that range.
        /// </summary>
        public int Selected { get; private set; }
        public int Material { get; private set; }
        /// <summary>
        /// Rises by one on every Touch, so comparing it shows whether anything changed.
        /// </summary>
        public int Version { get; private set; }

        public const int PickaxeSlot = -1;

        public ItemStack this[int slot] => _slots[slot];
        /// <summary>
        /// With the pickaxe selected there is no slot stack, so this reads as Empty.
        /// </summary>
        public ItemStack SelectedStack => Selected < 0 ? ItemStack.Empty : _slots[Selected];

        public event Action Changed;

        /// <summary>
        /// Duplicates slots, ammo, material, selection and Version, but not the Changed or Swapped
        /// subscribers, and raises no event.
        /// </summary>
        public Inventory Copy()
        {
            Inventory copy = new()
            {
                Selected = Selected,
                Material = Material,
                Version = Version,
            };
            Array.Copy(_slots, copy._slots, SlotCount);
            Array.Copy(_ammo, copy._ammo, _ammo.Length);
            return copy;
        }

        /// <summary>
        /// Writes into a caller-owned state without changing Version or raising Changed.
        /// </summary>
        public void Save(InventoryState state)
        {
            Array.Copy(_slots, state.Slots, SlotCount);
            Array.Copy(_ammo, state.Ammo, _ammo.Length);
            state.Material = Material;
            state.Selected = Selected;
        }

        public void Load(InventoryState state)
        {
            Array.Copy(state.Slots, _slots, SlotCount);
            Array.Copy(state.Ammo, _ammo, _ammo.Length);
            Material = state.Material;
            // A saved selection outside -1 to 4 is clamped into slot range: for example, 7 becomes
            // 4 and -3 becomes 0.
            Selected = state.Selected == PickaxeSlot ? PickaxeSlot : Mathf.Clamp(state.Selected, 0, 4);
            // Raises Changed even when the loaded state equals the current one.
            Touch();
        }

        private void Touch()
        {
            Version++;
            Changed?.Invoke();
        }

        public void Select(int slot)
        {
            // Reselecting the current choice returns without an event.
            slot = slot == PickaxeSlot ? PickaxeSlot : Mathf.Clamp(slot, 0, 4);
            if (slot == Selected)
                return;
            Selected = slot;
            Touch();
        }

        // True modulo over six choices (five slots plus the pickaxe).
        public void Cycle(int direction)
        {
            if (direction == 0)
                return;
            int ring = Selected + 1;
            // Shifting by one maps the pickaxe (-1) and slots 0 to 4 onto ring positions 0 to 5,
            // and only the sign of direction counts. From slot 4 going forward, (5 + 1 + 6) % 6 =
            // 0 selects the pickaxe; from the pickaxe going back, (0 - 1 + 6) % 6 = 5 selects slot
            // 4.
            ring = (ring + Math.Sign(direction) + 6) % 6;
            Select(ring - 1);
        }

        /// <summary>
        /// Returns what could not be taken in. Wielded ammo is currency, never stored,
        /// so pickups fill the reserves.
        /// </summary>
        public ItemStack Add(ItemStack stack, bool replaceSelected, out ItemStack dropped)
        {
            // Stays Empty unless the selected slot is evicted.
            dropped = ItemStack.Empty;
            if (stack.IsEmpty)
                return ItemStack.Empty;

            switch (stack.Item.Category)
            {
                // Ammo and material never occupy a slot: the stack is cut by what the reserve
                // accepted and the rest is handed back, leaving slots and selection as they were.
                case ItemCategory.Ammo:
                    int gainedAmmo = AddAmmo(((AmmoDefinition)stack.Item).Type, stack.Count);
                    stack.Count -= gainedAmmo;
                    return stack.Count <= 0 ? ItemStack.Empty : stack;
                case ItemCategory.Material:
                    int gained = AddMaterial(stack.Count);
                    stack.Count -= gained;
                    return stack.Count <= 0 ? ItemStack.Empty : stack;
            }

            // Kept to tell afterwards whether any part was stored.
            int requested = stack.Count;

            // Top up an existing stack of the same item.
            if (stack.Item.MaxStack > 1)
            {
                // With MaxStack 6, a slot holding 4 and 10 incoming, this pass adds 2; the next
                // pass then places 6 and then 2 in the first free slots.
                for (int i = 0; i < SlotCount && stack.Count > 0; i++)
                {
                    ref ItemStack slot = ref _slots[i];
                    if (slot.IsEmpty || slot.Item != stack.Item || slot.Count >= slot.Item.MaxStack)
                        continue;
                    int room = Mathf.Min(stack.Count, slot.Item.MaxStack - slot.Count);
                    slot.Count += room;
                    stack.Count -= room;
                }
            }

            for (int i = 0; i < SlotCount && stack.Count > 0; i++)
            {
                if (!_slots[i].IsEmpty)
                    continue;
                // Each empty slot takes at most MaxStack as a fresh stack carrying the incoming
                // rarity and charge.
                int chunk = Mathf.Min(stack.Count, stack.Item.MaxStack);
                _slots[i] = new ItemStack(stack.Item, stack.Rarity, chunk, stack.Charge);
                stack.Count -= chunk;
            }

            // False only when no part fit. Since MaxStack is at least 1, that means no slot was
            // empty, so the selected slot holds a stack to hand out.
            bool stored = stack.Count != requested;

            // Eviction needs all of these: nothing fit, the caller asked for replacement, and a
            // wielded slot rather than the pickaxe is selected; the old stack goes out through
            // dropped.
            if (stack.Count > 0 && !stored && replaceSelected && Selected >= 0)
            {
                // Only a distinct item may evict: stacking onto its own slot is excluded
                // directly, and round-tripping through TopUp would restamp the charge.
                if (_slots[Selected].Item != stack.Item || stack.Item.MaxStack == 1)
                {
                    dropped = _slots[Selected];
                    int chunk = Mathf.Min(stack.Count, stack.Item.MaxStack);
                    _slots[Selected] = new ItemStack(stack.Item, stack.Rarity, chunk, stack.Charge);
                    stack.Count -= chunk;
                }
            }

            // Runs for any non-empty slot-bound stack, even when nothing was stored.
            Touch();
            return stack.Count <= 0 ? ItemStack.Empty : stack;
        }

        /// <summary>
        /// Sums the free space in slots already holding this item; for example, MaxStack 6 with
        /// stacks of 4 and 6 gives 2. Empty slots are not counted, and null or non-stackable items
        /// give 0.
        /// </summary>
        public int RoomInStacks(ItemDefinition item)
        {
            if (item == null || item.MaxStack <= 1)
                return 0;
            int room = 0;
            for (int i = 0; i < SlotCount; i++)
                if (!_slots[i].IsEmpty && _slots[i].Item == item)
                    room += Mathf.Max(0, item.MaxStack - _slots[i].Count);
            return room;
        }

        /// <summary>Tops up partial stacks only; rarity and charge are preserved.</summary>
        public ItemStack TopUp(ItemStack stack)
        {
            // Non-stackable items come back unchanged; no empty slot is filled, and Changed fires
            // only if some count moved.
            if (stack.IsEmpty || stack.Item.MaxStack <= 1)
                return stack;
            int requested = stack.Count;
            for (int i = 0; i < SlotCount && stack.Count > 0; i++)
            {
                ref ItemStack slot = ref _slots[i];
                if (slot.IsEmpty || slot.Item != stack.Item || slot.Count >= slot.Item.MaxStack)
                    continue;
                int room = Mathf.Min(stack.Count, slot.Item.MaxStack - slot.Count);
                slot.Count += room;
                stack.Count -= room;
            }
            if (stack.Count != requested)
                Touch();
            return stack.Count <= 0 ? ItemStack.Empty : stack;
        }

        public event Action<int, int> Swapped;

        public void Swap(int a, int b)
        {
            // Equal or out-of-range indices are ignored, with no event.
            if (a == b || a < 0 || b < 0 || a >= SlotCount || b >= SlotCount)
                return;
            ref ItemStack x = ref _slots[a], y = ref _slots[b];
            (x, y) = (y, x);
            // Selection follows the stack it was on, so the held item stays held after the move.
            if (Selected == a)
                Selected = b;
            else if (Selected == b)
                Selected = a;
            // Swapped fires before Touch, so its handlers still see the old Version.
            Swapped?.Invoke(a, b);
            Touch();
        }

        /// <summary>
        /// count defaults to the whole stack, and asking for more than is there takes all of it.
        /// The returned stack keeps item, rarity and charge, and a slot left at 0 becomes Empty.
        /// slot must be 0 to 4, because the array is indexed directly.
        /// </summary>
        public ItemStack Remove(int slot, int count = int.MaxValue)
        {
            ref ItemStack stack = ref _slots[slot];
            if (stack.IsEmpty)
                return ItemStack.Empty;
            ItemStack taken = stack;
            taken.Count = Mathf.Min(count, stack.Count);
            stack.Count -= taken.Count;
            if (stack.Count <= 0)
                stack = ItemStack.Empty;
            Touch();
            return taken;
        }

        public void SetCharge(int slot, int charge)
        {
            // An empty slot or an unchanged charge raises no event.
            if (_slots[slot].IsEmpty || _slots[slot].Charge == charge)
                return;
            _slots[slot].Charge = charge;
            Touch();
        }

        public void Set(int slot, ItemStack stack)
        {
            // Overwrites with no category, count or stack check, and always raises Changed.
            _slots[slot] = stack;
            Touch();
        }

        public bool HasRoomFor(ItemDefinition item)
        {
            // Ammo and material always report room, even at their caps, because Add routes them to
            // the reserves and hands back any excess.
            if (item.Category is ItemCategory.Ammo or ItemCategory.Material)
                return true;
            for (int i = 0; i < SlotCount; i++)
            {
                ItemStack slot = _slots[i];
                if (slot.IsEmpty || (slot.Item == item && slot.Count < item.MaxStack))
                    return true;
            }
            return false;
        }

        public int Ammo(AmmoType type) => type == AmmoType.None ? 0 : _ammo[(int)type];

        /// <summary>Returns how much was actually added.</summary>
        public int AddAmmo(AmmoType type, int amount)
        {
            if (type == AmmoType.None || amount <= 0)
                return 0;
            // Room is the cap minus what is held: with a cap of 30, 25 held and 10 offered, 5 are
            // accepted.
            int accepted = Mathf.Min(amount, AmmoRules.Cap(type) - _ammo[(int)type]);
            if (accepted <= 0)
                return 0;
            _ammo[(int)type] += accepted;
            Touch();
            return accepted;
        }

        public int TakeAmmo(AmmoType type, int amount)
        {
            if (type == AmmoType.None || amount <= 0)
                return 0;
            // Never takes more than is held: with 4 held and 10 asked, 4 are taken and the reserve
            // drops to 0.
            int taken = Mathf.Min(amount, _ammo[(int)type]);
            if (taken <= 0)
                return 0;
            _ammo[(int)type] -= taken;
            Touch();
            return taken;
        }

        /// <summary>Returns how much was actually added.</summary>
        public int AddMaterial(int amount)
        {
            // The lower bound 0 makes a negative amount add nothing; with 480 held and 50 offered,
            // 20 are accepted.
            int accepted = Mathf.Clamp(amount, 0, MaterialCap - Material);
            if (accepted <= 0)
                return 0;
            Material += accepted;
            Touch();
            return accepted;
        }

        public int TakeMaterial(int amount)
        {
            // A negative request takes nothing; otherwise the result is capped at the material
            // held.
            int taken = Mathf.Clamp(amount, 0, Material);
            if (taken <= 0)
                return 0;
            Material -= taken;
            Touch();
            return taken;
        }

        public void Clear()
        {
            Array.Clear(_slots, 0, _slots.Length);
            Array.Clear(_ammo, 0, _ammo.Length);
            Material = 0;
            // Clear selects slot 0, not the pickaxe.
            Selected = 0;
            Touch();
        }
    }

    /// <summary>
    /// Snapshot of an inventory's slots, ammo, material and selection, kept per tick
    /// for comparison and rebasing.
    /// </summary>
    public sealed class InventoryState
    {
        /// <summary>
        /// Both arrays are allocated once and filled in place by Inventory.Save and CopyFrom, so
        /// one state object can be reused.
        /// </summary>
        public readonly ItemStack[] Slots = new ItemStack[Inventory.SlotCount];
        public readonly int[] Ammo = new int[AmmoRules.TypeCount];
        public int Material;
        public int Selected;

        public void CopyFrom(InventoryState other)
        {
            Array.Copy(other.Slots, Slots, Slots.Length);
            Array.Copy(other.Ammo, Ammo, Ammo.Length);
            Material = other.Material;
            Selected = other.Selected;
        }

        /// <summary>
        /// Cheap fields are compared first, then the ammo, then each slot by full stack equality.
        /// </summary>
        public bool SameAs(InventoryState other)
        {
            if (Material != other.Material || Selected != other.Selected)
                return false;
            for (int i = 0; i < Ammo.Length; i++)
                if (Ammo[i] != other.Ammo[i])
                    return false;
            for (int i = 0; i < Slots.Length; i++)
                if (!Same(in Slots[i], in other.Slots[i]))
                    return false;
            return true;
        }

        /// <summary>
        /// Two empty stacks match whatever item or count they still carry; a non-empty stack must
        /// match item, rarity, count and charge.
        /// </summary>
        private static bool Same(in ItemStack a, in ItemStack b)
        {
            return a.IsEmpty
                ? b.IsEmpty
                : !b.IsEmpty && a.Item == b.Item && a.Rarity == b.Rarity
                    && a.Count == b.Count && a.Charge == b.Charge;
        }

        /// <summary>
        /// Both stacks present with the same item and rarity; counts and charge are ignored.
        /// </summary>
        private static bool SameKind(in ItemStack a, in ItemStack b)
        {
            return !a.IsEmpty && !b.IsEmpty && a.Item == b.Item && a.Rarity == b.Rarity;
        }

        /// <summary>
        /// Applies the change between then and now on top of host. Selection follows now
        /// when it changed; material and ammo get the delta sum, clamped to their caps.
        /// An unchanged slot takes the host's stack; the same item family on all sides
        /// takes the host's stack with the count and charge deltas; anything else takes
        /// now's stack [doc/rounds.md].
        /// </summary>
        public void Rebase(InventoryState host, InventoryState then, InventoryState now)
        {
            // A selection made between then and now wins; otherwise the host keeps its own.
            Selected = now.Selected != then.Selected ? now.Selected : host.Selected;
            // Example: host 100, then 50 and now 80 give 100 + 30 = 130, clamped to 0 through
            // MaterialCap.
            Material = Mathf.Clamp(host.Material + now.Material - then.Material, 0, Inventory.MaterialCap);
            for (int i = 0; i < Ammo.Length; i++)
                Ammo[i] = Mathf.Clamp(host.Ammo[i] + now.Ammo[i] - then.Ammo[i], 0, AmmoRules.Cap((AmmoType)i));
            for (int i = 0; i < Slots.Length; i++)
            {
                ItemStack h = host.Slots[i], t = then.Slots[i], n = now.Slots[i];
                // The slot did not change between then and now, so the host's stack, whatever it
                // is, is kept.
                if (Same(in n, in t))
                {
                    Slots[i] = h;
                    continue;
                }
                // Example: then 3 with charge 10, now 2 with charge 4, and host 5 with charge 12
                // leave the host's stack at 4 with charge 6. A count at 0 or below empties the
                // slot, and charge bottoms out at 0. Any other change copies now's stack.
                if (SameKind(in n, in t) && SameKind(in h, in t))
                {
                    h.Count += n.Count - t.Count;
                    h.Charge = Mathf.Max(0, h.Charge + n.Charge - t.Charge);
                    Slots[i] = h.Count > 0 ? h : ItemStack.Empty;
                }
                else
                    Slots[i] = n;
            }
        }
    }
}
