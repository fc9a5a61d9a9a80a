using System;
using System.Collections.Generic;
using Squall.Characters;
using Squall.Core;
using Squall.Simulation;
using UnityEngine;

namespace Squall.Weapons
{
    [RequireComponent(typeof(CharacterInventory))]
    public sealed partial class CharacterWeapons : MonoBehaviour, ICharacterAbility
    {
        public const int MaxRewindTicks = 20;
        public const float MaxAimOriginSide = 1.5f;

        [SerializeField, Tooltip("The melee tool always at hand (key F).")]
        private WeaponDefinition _pickaxe;

        private CharacterInventory _inventory;
        private SimCharacter _character;

        /// <summary>
        /// Selection sentinel while building — nothing in hand.
        /// Far from any real slot.
        /// </summary>
        private const int BuildingHands = -2147483647;

        /// <summary>When the swing in progress lands; zero while no swing is pending.</summary>
        private double _swingLandsAt;

        /// <summary>Held-slot sentinel that no real selection can collide with.</summary>
        private int _heldSlot = int.MinValue;

        /// <summary>
        /// Where each weapon definition left off — survives holster and reselect, so only
        /// the weapon that fired restarts its interval.
        /// </summary>
        private readonly Dictionary<WeaponDefinition, double> _readyAt = new();

        /// <summary>Scratch: players one fire trip has already knocked down — counted once.</summary>
        private readonly List<int> _knockedByShot = new(4);

        /// <summary>The held weapon — its own cooldown and magazine. Null while sheathed.</summary>
        public WeaponState Weapon { get; private set; }

        /// <summary>Item in hand — the pickaxe when nothing is selected, null while building.</summary>
        public ItemDefinition HeldItem { get; private set; }

        /// <summary>Rarity of the item in hand; null when no slot is held.</summary>
        public RarityDefinition HeldRarity { get; private set; }

        public bool Aiming { get; private set; }

        public WeaponDefinition Pickaxe => _pickaxe;

        /// <summary>Held weapon's ammo class in reserve, zero for the pickaxe.</summary>
        public int ReserveAmmo => Weapon != null && Weapon.Definition.UsesAmmo ? Inventory.Ammo(Weapon.Definition.Ammo) : 0;

        public float SpreadPrevious { get; private set; }

        public float SpreadCurrent { get; private set; }

        public Vector2 RecoilPrevious { get; private set; }

        public Vector2 RecoilCurrent { get; private set; }

        public event Action<CharacterWeapons> Equipped;
        public event Action<CharacterWeapons> ReloadStarted;

        /// <summary>Trigger pulled with nothing to fire.</summary>
        public event Action<CharacterWeapons> DryFired;

        private Inventory Inventory => _inventory.Inventory;

        /// <summary>Sets the melee tool always at hand.</summary>
        public void Configure(WeaponDefinition pickaxe)
        {
            _pickaxe = pickaxe;
        }

        private void Awake()
        {
            _inventory = GetComponent<CharacterInventory>();
            _character = GetComponent<SimCharacter>();
        }

        private void OnEnable()
        {
            Inventory.Changed += OnInventoryChanged;
            Inventory.Swapped += OnSlotsSwapped;
        }

        private void OnDisable()
        {
            Inventory.Changed -= OnInventoryChanged;
            Inventory.Swapped -= OnSlotsSwapped;
        }

        private void OnSlotsSwapped(int a, int b)
        {
            // A swap moves the held slot with its item.
            if (_heldSlot == a) _heldSlot = b;
            else if (_heldSlot == b) _heldSlot = a;
        }

        private void OnInventoryChanged()
        {
            // A dead character follows its emptied inventory at once.
            if (_character != null && !_character.IsAlive) SyncHeldItem(0d);
        }

        /// <summary>
        /// Keeps the held weapon's magazine in step with its slot while that slot is selected
        /// and still holds the same weapon.
        /// </summary>
        public void FollowInventory()
        {
            // Only a real slot holding an ammo weapon has a charge to follow; the pickaxe and
            // building hands are skipped.
            if (Weapon == null || _heldSlot < 0 || !Weapon.Definition.UsesAmmo) return;
            ItemStack stack = Inventory[_heldSlot];
            // A changed selection or a different item or rarity in the slot is left for
            // SyncHeldItem to re-resolve, so one weapon's magazine is never copied onto another.
            if (Inventory.Selected == _heldSlot &&
                stack.Item == Weapon.Definition &&
                stack.Rarity == Weapon.Rarity)
            {
                Weapon.Magazine = stack.Charge;
            }
        }

        private void SyncHeldItem(double now)
        {
            // Building empties the hands.
            bool building = _character != null && _character.Building;
            // Building takes the sentinel rather than the selection, so leaving build mode always
            // differs from the held slot and re-equips.
            int slot = building ? BuildingHands : Inventory.Selected;
            // Negative slots (no selection or the building sentinel) never index the inventory.
            ItemStack stack = slot >= 0 ? Inventory[slot] : ItemStack.Empty;

            // No selection holds the pickaxe; building holds nothing.
            ItemDefinition item = building ? null : (slot == -1 ? _pickaxe : stack.Item);

            // An instance change re-resolves — same slot, new instance, its own magazine.
            bool unchanged = slot == _heldSlot && item == HeldItem &&
                             (Weapon == null || stack.IsEmpty || (Weapon.Rarity == stack.Rarity &&
                                 (!Weapon.Definition.UsesAmmo || Weapon.Magazine == stack.Charge)));
            // Returning early keeps the running cooldown and magazine; rebuilding WeaponState
            // would reset both.
            if (unchanged) return;
            // Stores the outgoing weapon's due time before it is replaced, so holstering cannot
            // skip the fire interval.
            if (Weapon != null) _readyAt[Weapon.Definition] = Weapon.NextFireTime;
            _heldSlot = slot;
            HeldItem = item;
            // A sheath or a different weapon ends the swing in progress.
            _swingLandsAt = 0d;

            // The pickaxe and building hands come from no slot, so they carry no rarity.
            HeldRarity = slot >= 0 ? stack.Rarity : null;

            if (item is WeaponDefinition weapon)
            {
                // A redraw waits out what the last trigger pull earned — interval, then equip.
                double ready = _readyAt.TryGetValue(weapon, out double t) ? t : double.NegativeInfinity;
                // Example: equip time 0.5 at now 10 with a stored ready time of 10.8 gives a first
                // shot at 10.8; with no stored time it is 10.5.
                Weapon = new WeaponState(weapon, HeldRarity, weapon.UsesAmmo ? stack.Charge : 0)
                {
                    NextFireTime = Math.Max(now + weapon.EquipTime, ready),
                };
            }
            else Weapon = null;

            // Raised on every real change, including a switch to nothing in hand.
            Equipped?.Invoke(this);
        }

        private void Fire(
            SimCharacter character, WeaponState weapon, in TickContext context, double now)
        {
            WeaponDefinition weaponDef = weapon.Definition;
            MatchSimulation match = context.Match;

            // Fire held through the interval chains from the due time, not from now.
            weapon.NextFireTime = now - weapon.NextFireTime < context.DeltaTime
                ? weapon.NextFireTime + weaponDef.FireInterval
                : now + weaponDef.FireInterval;

            if (weaponDef.UsesAmmo)
            {
                // The round is spent before the shot resolves, so the magazine count already
                // reflects this shot when the hit is applied.
                weapon.Magazine--;
                // Write through immediately so the inventory stays current.
                if (_heldSlot >= 0) Inventory.SetCharge(_heldSlot, weapon.Magazine);
            }

            AimRay(character, weapon, in context, out Vector3 cameraOrigin, out Vector3 aimDirection,
                out double viewTick);
            Vector3 muzzle = character.WeaponOrigin;
            // The seed comes from the shooter and the tick, so every peer draws the same spread
            // for the same shot.
            DeterministicRandom random = match.ShotRandom(character.NetId, context.Tick);

            Ballistics ballistics = weaponDef.Ballistics;
            if (ballistics == Ballistics.Projectile)
            {
                Launch(character, weapon, match, random, cameraOrigin,
                    aimDirection, viewTick, muzzle, now);
            }
            else if (ballistics == Ballistics.Melee)
            {
                // The swing lands after its wind-up — now only broadcast; the strikes resolve
                // in LandSwing.
                StartSwing(character, weapon, match, aimDirection);
                _swingLandsAt = now + weaponDef.MeleeImpactDelay;
            }
            else FireHitscan(character, weapon, match, random, cameraOrigin,
                aimDirection, viewTick, muzzle, now);

            // Runs after the shot resolves, so the spread used above is the one before this shot's
            // own bloom.
            WeaponRules.OnShot(weaponDef, weapon, Aiming, now, random);
        }

        private void FireHitscan(
            SimCharacter character, WeaponState weapon, MatchSimulation match, DeterministicRandom random,
            Vector3 origin, Vector3 aim, double viewTick, Vector3 muzzle, double now)
        {
            WeaponDefinition weaponDef = weapon.Definition;
            float spread = WeaponRules.Spread(weaponDef, weapon, StanceOf(character), now);
            Vector3 eye = character.EyePosition;
            // Cleared per trigger pull, not per pellet, so later pellets of one shot skip a player
            // an earlier pellet knocked down.
            _knockedByShot.Clear();

            for (int pellet = 0; pellet < weaponDef.Pellets; pellet++)
            {
                // Multi-pellet weapons never spread tighter than their aim spread; a single
                // round uses its own spread.
                float sigma = weaponDef.Pellets > 1 ? Mathf.Max(spread, weaponDef.AimSpread) : spread;
                Vector3 direction = WeaponRules.ApplySpread(aim, sigma, random);
                HitscanResult hit = Hitscan.Resolve(
                    match, character.EntityId, origin, direction, weaponDef.MaxRange, viewTick);
                // The camera ray picks the target; the muzzle check can then replace it with a
                // block in front of the barrel.
                hit = BlockAtMuzzle(hit, muzzle);

                if (hit.Kind == ShotHit.Character && !_knockedByShot.Contains(hit.TargetId))
                {
                    // Knocked state is read before the damage so only the pellet that causes the
                    // knock-down adds the target.
                    bool wasKnocked = match.TryGet(hit.TargetId, out IDamageable before) && before.Vitals.Knocked;
                    match.ApplyDamage(new DamageRequest
                    {
                        TargetId = hit.TargetId,
                        InstigatorId = character.EntityId,
                        WeaponId = weaponDef.Id,
                        Amount = WeaponRules.Damage(weaponDef, weapon.DamageMultiplier, hit.Zone,
                            Vector3.Distance(eye, hit.Point)),
                        Type = DamageType.Bullet,
                        Zone = hit.Zone,
                        Point = hit.Point,
                        Direction = direction,
                    });
                    if (before != null && !wasKnocked && before.Vitals.Knocked)
                        _knockedByShot.Add(hit.TargetId);
                }
                else if (hit.Kind == ShotHit.World && hit.Collider != null)
                {
                    match.DamageObject(hit.Collider, new DamageRequest
                    {
                        InstigatorId = character.EntityId,
                        WeaponId = weaponDef.Id,
                        Amount = WeaponRules.Damage(weaponDef, weapon.DamageMultiplier, HitZone.Body,
                            Vector3.Distance(eye, hit.Point)),
                        Type = DamageType.Bullet,
                        Zone = HitZone.Body,
                        Point = hit.Point,
                        Direction = direction,
                    });
                }
                // Published for every pellet, hit or miss; FirstPellet marks one event per trigger
                // pull.
                match.PublishShot(new ShotEvent
                {
                    ShooterId = character.EntityId,
                    WeaponId = weaponDef.Id,
                    Origin = muzzle,
                    End = hit.Point,
                    Normal = hit.Normal,
                    Hit = hit.Kind,
                    TargetId = hit.TargetId,
                    Zone = hit.Zone,
                    FirstPellet = pellet == 0,
                });
            }
        }

        private void Launch(
            SimCharacter character, WeaponState weapon, MatchSimulation match, DeterministicRandom random,
            Vector3 origin, Vector3 aim, double viewTick, Vector3 muzzle, double now)
        {
            WeaponDefinition weaponDef = weapon.Definition;
            float spread = WeaponRules.Spread(weaponDef, weapon, StanceOf(character), now);
            Vector3 direction = WeaponRules.ApplySpread(aim, spread, random);
            // Resolved from the camera so the projectile heads for what the crosshair covers, then
            // launched from the muzzle.
            HitscanResult hit = Hitscan.Resolve(match, character.EntityId, origin, direction, weaponDef.MaxRange, viewTick);
            Vector3 barrel = hit.Point - muzzle;
            // Within one unit of the muzzle the aim point gives an unstable heading, so the spread
            // direction is used instead.
            Vector3 release = barrel.sqrMagnitude > 1f ? barrel.normalized : direction;
            // Damage is not applied here; it comes later from the projectile's own sweep.
            ProjectileSystem.For(match).Spawn(character.EntityId, weaponDef, weapon.DamageMultiplier, muzzle, release, now);

            match.PublishShot(new ShotEvent
            {
                ShooterId = character.EntityId,
                WeaponId = weaponDef.Id,
                Origin = muzzle,
                End = muzzle,
                Normal = -release,
                Hit = ShotHit.None,
                FirstPellet = true,
                Launched = true,
            });
        }

        /// <summary>Broadcasts the swing's start; the strike resolves in LandSwing.</summary>
        private void StartSwing(
            SimCharacter character, WeaponState weapon, MatchSimulation match, Vector3 aim)
        {
            Vector3 eye = character.EyePosition;
            match.PublishShot(new ShotEvent
            {
                ShooterId = character.EntityId,
                WeaponId = weapon.Definition.Id,
                Origin = eye,
                End = eye,
                Normal = -aim,
                Hit = ShotHit.None,
                FirstPellet = true,
                Launched = true,
            });
        }

        /// <summary>
        /// The swing landing — three parallel rays from the eye along the aim: the centre one
        /// on the aim exactly, the other two offset sideways by the melee radius.
        /// </summary>
        private void LandSwing(
            SimCharacter character, WeaponState weapon, in TickContext context)
        {
            WeaponDefinition def = weapon.Definition;
            MatchSimulation match = context.Match;
            AimRay(character, weapon, in context, out Vector3 origin, out Vector3 aim, out double viewTick);
            Vector3 eye = character.EyePosition;

            // Crossing with world up gives a horizontal side vector; aiming straight up or down
            // makes it zero and all three rays coincide.
            Vector3 side = Vector3.Cross(Vector3.up, aim).normalized;
            // Starting at float.MaxValue lets any contact on the first ray win.
            HitscanResult best = new HitscanResult { Distance = float.MaxValue };
            for (int axis = 0; axis < 3; axis++)
            {
                float offset = axis == 0 ? 0f : (axis == 1 ? -def.MeleeRadius : def.MeleeRadius);
                HitscanResult hit = Hitscan.Resolve(
                    match, character.EntityId, eye + side * offset, aim, def.MeleeRange, viewTick);
                // The nearest contact wins, but once a player is struck no block replaces it.
                if (hit.Kind != ShotHit.None && hit.Distance < best.Distance)
                    if (best.Kind != ShotHit.Character || hit.Kind == ShotHit.Character)
                        best = hit;
            }
            // A swing that finds nothing within melee range does nothing and publishes nothing.
            if (best.Kind == ShotHit.None) return;

            DamageRequest damage = new DamageRequest
            {
                TargetId = best.TargetId,
                InstigatorId = character.EntityId,
                WeaponId = def.Id,
                Amount = WeaponRules.Damage(def, 1f, HitZone.Body, 0f),
                Type = DamageType.Melee,
                Zone = HitZone.Body,
                Point = best.Point,
                Direction = aim,
            };
            // A player is hurt; an object is damaged, or harvested when it takes no damage.
            if (best.Kind == ShotHit.Character) match.ApplyDamage(damage);
            else if (best.Collider != null && !match.DamageObject(best.Collider, damage) &&
                     match.Building != null && match.HasAuthority)
                match.Building.Harvest(character.EntityId, best.Collider, best.Point);

            match.PublishShot(new ShotEvent
            {
                ShooterId = character.EntityId,
                WeaponId = weapon.Definition.Id,
                Origin = eye,
                End = best.Point,
                Normal = best.Normal,
                Hit = best.Kind,
                TargetId = best.TargetId,
                Zone = HitZone.Body,
                Impact = true,
            });
        }

        /// <summary>
        /// The barrel is not a lens: a block between the muzzle and the aim must win, or
        /// the shooter shoots through their own wall while the shot reports it hit.
        /// </summary>
        private static HitscanResult BlockAtMuzzle(HitscanResult hit, Vector3 muzzle)
        {
            Vector3 toPoint = hit.Point - muzzle;
            float length = toPoint.magnitude;
            // Too close to the muzzle for anything to be in between.
            if (length > 0.2f &&
                Physics.Raycast(muzzle, toPoint / length, out RaycastHit cover, length - 0.1f, GameLayers.EnvironmentMask,
                    QueryTriggerInteraction.Ignore))
            {
                hit.Kind = ShotHit.World;
                hit.Point = cover.point;
                hit.Normal = cover.normal;
                // Covered means covered: a player at the true point is not a shot that landed.
                hit.TargetId = 0;
                hit.Zone = default;
                hit.Collider = cover.collider;
            }
            return hit;
        }

        private void FinishReload(WeaponState weapon)
        {
            // The shortfall asks for only what the magazine lacks; the inventory may give less, so
            // the magazine can stay short.
            int shortfall = weapon.Definition.MagazineSize - weapon.Magazine;
            weapon.Magazine += Inventory.TakeAmmo(weapon.Definition.Ammo, shortfall);
            weapon.Reloading = false;
            // The charge is written back so the slot keeps the reloaded count after a swap or
            // holster.
            if (_heldSlot >= 0) Inventory.SetCharge(_heldSlot, weapon.Magazine);
        }

        private WeaponRules.Stance StanceOf(SimCharacter character)
        {
            CharacterMotor motor = character.Motor;
            return new WeaponRules.Stance
            {
                Aiming = Aiming,
                Moving = MathUtil.Flat(motor.Velocity).sqrMagnitude > 1f,
                Airborne = motor.Mode == MoveMode.Airborne,
                Crouched = motor.Crouched,
            };
        }

        public void OnEliminated(SimCharacter character)
        {
            Aiming = false;
            // Whatever was in hand is gone with the body — a reload in flight must not
            // restock the corpse.
            // A swing in flight is cancelled with the body — the windup never bites.
            _swingLandsAt = 0d;
            // Clearing Reloading drops a reload in progress without calling FinishReload, so no
            // ammo is taken.
            if (Weapon != null) Weapon.Reloading = false;
        }

        public void OnBoarded(SimCharacter character) => OnEliminated(character);

        public void OnKnocked(SimCharacter character)
        {
            OnEliminated(character);
            // Knocked also forgets the held slot so recovery re-equips through a fresh sync.
            _heldSlot = int.MinValue;
        }

        public void OnRespawned(SimCharacter character)
        {
            // Forget what was held so the next sync equips afresh.
            _heldSlot = int.MinValue;
            // Clearing HeldItem as well guarantees the next sync sees a change even if the same
            // slot is selected.
            HeldItem = null;
        }

        void ICharacterAbility.TickActions(SimCharacter character, in TickContext context) =>
            TickActions(character, in context);
    }
}
