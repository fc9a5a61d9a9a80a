using System;
using Squall.Characters;
using Squall.Core;
using Squall.Simulation;
using UnityEngine;

namespace Squall.Weapons
{
    public sealed partial class CharacterWeapons
    {
        /// <summary>
        /// Equips what the inventory selects, then runs the trigger, reload and swing of the
        /// weapon in hand, and settles spread and recoil for the tick.
        /// </summary>
        private void TickActions(SimCharacter character, in TickContext context)
        {
            double now = context.Tick * (double)context.DeltaTime;
            CharacterCommand command = character.Command;
            SyncHeldItem(now);
            FollowInventory();
            WeaponState weapon = Weapon;
            WeaponDefinition definition = weapon?.Definition;
            bool trigger = command.IsHeld(CommandButtons.Fire) || command.WasPressed(CommandButtons.Fire);
            Aiming = weapon != null && definition.Ballistics != Ballistics.Melee && command.IsHeld(CommandButtons.Aim);

            if (weapon != null)
            {
                // The pending swing lands before a new one can start this tick.
                if (_swingLandsAt > 0d && now >= _swingLandsAt)
                {
                    _swingLandsAt = 0d;
                    LandSwing(character, weapon, in context);
                }

                if (weapon.Reloading)
                {
                    if (now >= weapon.ReloadEndTime) FinishReload(weapon);
                }
                else if (definition.UsesAmmo && weapon.Magazine < definition.MagazineSize && ReserveAmmo > 0
                         && (weapon.Magazine == 0 || command.WasPressed(CommandButtons.Reload)))
                {
                    weapon.Reloading = true;
                    weapon.ReloadEndTime = now + weapon.ReloadDuration;
                    ReloadStarted?.Invoke(this);
                }

                if (!trigger)
                {
                    weapon.TriggerReleased = true;
                    weapon.SpinStart = -1d;
                }
                else if (!weapon.Reloading)
                {
                    // A spin-up weapon fires only once its barrels have turned for SpinUpTime.
                    if (definition.SpinUpTime > 0f && weapon.SpinStart < 0d) weapon.SpinStart = now;
                    bool spun = definition.SpinUpTime <= 0f || now - weapon.SpinStart >= definition.SpinUpTime;
                    bool armed = definition.FireMode == FireMode.Automatic || weapon.TriggerReleased;
                    if (definition.UsesAmmo && weapon.Magazine <= 0)
                    {
                        if (weapon.TriggerReleased) DryFired?.Invoke(this);
                        weapon.TriggerReleased = false;
                    }
                    else if (spun && armed && now >= weapon.NextFireTime)
                    {
                        Fire(character, weapon, in context, now);
                        weapon.TriggerReleased = false;
                    }
                }

                WeaponRules.Recover(definition, weapon, now, context.DeltaTime);
            }

            SpreadPrevious = SpreadCurrent;
            SpreadCurrent = weapon != null ? WeaponRules.Spread(definition, weapon, StanceOf(character), now) : 0f;
            RecoilPrevious = RecoilCurrent;
            RecoilCurrent = weapon != null ? new Vector2(weapon.RecoilPitch, weapon.RecoilYaw) : Vector2.zero;

            // "While spinning or firing the carrier walks" (WeaponDefinition.SpinUpTime).
            character.Limits.ForceWalk = weapon != null && weapon.SpinStart >= 0d;
            if (weapon != null)
                character.UpperBody = _swingLandsAt > 0d ? UpperBodyAction.Swing
                    : weapon.Reloading ? UpperBodyAction.Reload
                    : trigger && definition.Ballistics != Ballistics.Melee ? UpperBodyAction.Fire
                    : Aiming ? UpperBodyAction.Aim
                    : UpperBodyAction.None;
            // Empty hands leave a consumable's use pose to ConsumableUser.
            else if (character.UpperBody is not (UpperBodyAction.UseDrink or UpperBodyAction.UseHeal))
                character.UpperBody = UpperBodyAction.None;
        }

        /// <summary>
        /// The ray a shot is aimed along: from the camera's line as the command gives it, taken to
        /// the eye's depth and kept within MaxAimOriginSide of the eye, turned by the recoil; the
        /// view tick is bounded to the last MaxRewindTicks.
        /// </summary>
        private void AimRay(SimCharacter character, WeaponState weapon, in TickContext context,
            out Vector3 origin, out Vector3 direction, out double viewTick)
        {
            CharacterCommand command = character.Command;
            direction = MathUtil.Direction(command.LookYaw + weapon.RecoilYaw, command.LookPitch + weapon.RecoilPitch);
            Vector3 eye = character.EyePosition;
            origin = eye;
            if (command.HasAimOrigin)
            {
                Vector3 side = command.AimOrigin - eye;
                side -= direction * Vector3.Dot(side, direction);
                origin = eye + Vector3.ClampMagnitude(side, MaxAimOriginSide);
            }
            // Zero or less means no view tick: the current one.
            viewTick = command.ViewTick > 0d
                ? Math.Clamp(command.ViewTick, context.Tick - MaxRewindTicks, context.Tick)
                : context.Tick;
        }
    }
}
