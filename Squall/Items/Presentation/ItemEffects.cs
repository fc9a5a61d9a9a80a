/*
 * Plays positional sounds when the match simulation reports a pickup or a heal. On enable it takes
 * the current MatchSimulation, or searches the scene for one, and subscribes to PickedUp and
 * Healed. On disable it unsubscribes from that same stored instance. Pickup sounds are picked by
 * item category, and heal sounds by whether shield or health went up.
 */
using UnityEngine;
using Squall.Audio;
using Squall.Simulation;

namespace Squall.Items.Presentation
{
    /// <summary>
    /// Sound feedback for what is collected and healed. It listens to the match's
    /// pickup and heal events rather than to the input.
    /// </summary>
    public sealed class ItemEffects : MonoBehaviour
    {
        [SerializeField] private SoundSet _pickupWeapon;
        [SerializeField] private SoundSet _pickupAmmo;
        [SerializeField] private SoundSet _pickupConsumable;
        [SerializeField] private SoundSet _healthGained;
        [SerializeField] private SoundSet _shieldGained;
        private MatchSimulation _match;

        public void Configure(SoundSet pickupWeapon, SoundSet pickupAmmo,
            SoundSet pickupConsumable, SoundSet healthGained, SoundSet shieldGained)
        {
            _pickupWeapon = pickupWeapon;
            _pickupAmmo = pickupAmmo;
            _pickupConsumable = pickupConsumable;
            _healthGained = healthGained;
            _shieldGained = shieldGained;
        }

        private void OnEnable()
        {
            _match = MatchSimulation.Current != null ? MatchSimulation.Current : FindAnyObjectByType<MatchSimulation>();
            // With no match found nothing is subscribed, and OnDisable returns early on the same
            // null.
            if (_match == null) return;
            _match.PickedUp += OnPickedUp;
            _match.Healed += OnHealed;
        }

        private void OnDisable()
        {
            if (_match == null) return;
            _match.PickedUp -= OnPickedUp;
            _match.Healed -= OnHealed;
        }

        private void OnPickedUp(PickupEvent pickup)
        {
            if (pickup.Stack.Item == null) return;
            // Any category other than Weapon or Consumable falls through to the ammo sound.
            var sound = pickup.Stack.Item.Category switch
            {
                ItemCategory.Weapon => _pickupWeapon,
                ItemCategory.Consumable => _pickupConsumable,
                _ => _pickupAmmo
            };
            AudioPlayer.Play(sound, pickup.Position + Vector3.up * 0.5f);
        }

        private void OnHealed(HealEvent heal)
        {
            // A heal whose target can't be resolved as an IDamageable plays nothing.
            if (!_match.TryGet<IDamageable>(heal.TargetId, out var subject)) return;
            var position = subject.Position + Vector3.up * 1.2f;
            // If both shield and health rose, only the shield sound plays; if neither is above
            // zero, nothing plays.
            if (heal.ShieldGained > 0)
                AudioPlayer.Play(_shieldGained, position);
            else if (heal.HealthGained > 0)
                AudioPlayer.Play(_healthGained, position);
        }
    }
}
