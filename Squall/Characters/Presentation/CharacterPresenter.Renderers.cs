using Squall.Simulation;

namespace Squall.Characters.Presentation
{
    public sealed partial class CharacterPresenter
    {
        /// <summary>Shows a recorded state instead of the live one; the first
        /// call starts the replay.</summary>
        public void ShowReplay(in CharacterSnapshot state, bool aiming)
        {
            ReplayAiming = aiming;
            // Only the first call marks the snap; later calls just replace the shown state.
            if (!Replaying)
            {
                Replaying = true;
                // The knock tracking snaps to the replayed state.
                _snapKnock = true;
            }
            _replayState = state;
        }

        /// <summary>Returns the avatar to live display: a death during the
        /// replay plays the live death variant, otherwise the dead pose follows
        /// whether the character is alive.</summary>
        public void EndReplay(int? liveDeathVariant, int recordedDeathVariant)
        {
            if (!Replaying) return;
            Replaying = false;
            // The knock tracking snaps to the live state.
            _snapKnock = true;
            // Read before ShowDead or PlayDeath changes ShownDead.
            bool diedDuringReplay = !_character.IsAlive && !ShownDead;
            if (diedDuringReplay && liveDeathVariant.HasValue)
                PlayDeath(liveDeathVariant.Value);
            else
                ShowDead(!_character.IsAlive, recordedDeathVariant);

            // A death during the replay is run forward to its settled pose.
            if (diedDuringReplay)
                for (int i = 0; i < 10; i++)
                    _animator.Update(0.5f);
        }

        /// <summary>Shows or clears the dead pose.</summary>
        public void ShowDead(bool dead, int deathVariant)
        {
            // Unchanged state is ignored, so the death or the rebind never replays.
            if (dead == ShownDead) return;
            if (dead) PlayDeath(DeathVariantShown(deathVariant));
            else OnRespawned(_character);
        }

        /// <summary>The death variant to show: the given one, or -1 for a
        /// crawling body.</summary>
        private int DeathVariantShown(int deathVariant)
            => _wasCrawling ? CharacterAnimatorParams.CrawlDeathVariant : deathVariant;

        private void PlayDeath(int deathVariant)
        {
            _animator.SetInteger(CharacterAnimatorParams.DeathVariant, deathVariant);
            _animator.SetBool(CharacterAnimatorParams.Dead, true);
            ShownDead = true;
            // The upper-body layer and the aim are dropped for the dead pose.
            _animator.SetLayerWeight(CharacterAnimatorParams.UpperBodyLayer, 0f);
            _upperWeight = 0f;
            _aimWeight = 0f;
        }

        private void OnRespawned(SimCharacter character)
        {
            // Rebind resets the animator, clearing the death and any queued triggers.
            _animator.Rebind();
            _animator.SetBool(CharacterAnimatorParams.Dead, false);
            ShownDead = false;

            _legOffset = 0f;
            _wasKnocked = _wasCrawling = false;
            _gettingUp = 0f;
        }

        private void OnLanded(SimCharacter character, float fallHeight)
        {
            // A live, upright body landing from the hard-landing height or more
            // plays the hard landing.
            if (character.IsAlive && !character.Knocked
                && Detail != PresentationDetail.Hidden
                && fallHeight >= character.Movement.HardLandingHeight)
                _animator.SetTrigger(CharacterAnimatorParams.HardLand);
        }

        private void OnDamaged(SimCharacter character, DamageEvent damage)
        {
            // Eliminations, explosions, falls, knocked bodies and hidden bodies play no hit
            // reaction.
            if (!damage.Eliminated && damage.Type != DamageType.Explosion
                                   && damage.Type != DamageType.Fall && !character.Knocked
                                   && Detail != PresentationDetail.Hidden)
                _animator.SetTrigger(CharacterAnimatorParams.Hit);
        }

        private void OnEliminated(SimCharacter character, EliminationEvent elimination)
            => PlayDeath(DeathVariantShown(elimination.DeathVariant));
    }
}
