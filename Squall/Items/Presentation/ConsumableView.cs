using Squall.Audio;
using UnityEngine;

namespace Squall.Items.Presentation
{
    /// <summary>
    /// The wearer's use-time audio: the looping use sound while a consumable is being
    /// used, the completion sound when it finishes, and the cancel sound when the use was broken off.
    /// </summary>
    public sealed class ConsumableView : MonoBehaviour
    {
        [SerializeField] private ConsumableUser _user;
        [SerializeField] private SoundSet _cancelSound;

        private AudioSource _loop;

        public void Configure(ConsumableUser user, SoundSet cancelSound)
        {
            _user = user;
            _cancelSound = cancelSound;
        }

        private void OnEnable()
        {
            _user.Started += OnStarted;
            _user.Completed += OnCompleted;
            _user.Cancelled += OnCancelled;
        }

        private void OnDisable()
        {
            // Unsubscribing mirrors OnEnable, and any running loop is stopped, so no sound
            // outlives the view.
            _user.Started -= OnStarted;
            _user.Completed -= OnCompleted;
            _user.Cancelled -= OnCancelled;
            StopLoop();
        }

        private void OnStarted(ConsumableUser user)
        {
            // Any earlier loop is stopped first, so a restart never leaves two loops playing.
            StopLoop();
            _loop = AudioPlayer.PlayLoop(user.Using.UseSound, transform);
        }

        private void OnCompleted(ConsumableUser user, ConsumableDefinition used)
        {
            StopLoop();
            // The completion sound plays at about head height (1.2 up). The cancel sound below
            // uses the same height.
            AudioPlayer.Play(used.CompleteSound, transform.position + Vector3.up * 1.2f);
        }

        private void OnCancelled(ConsumableUser user)
        {
            StopLoop();
            AudioPlayer.Play(_cancelSound, transform.position + Vector3.up * 1.2f);
        }

        private void StopLoop()
        {
            AudioPlayer.StopLoop(_loop);
            _loop = null;
        }
    }
}
