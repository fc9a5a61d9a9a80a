using UnityEngine;

namespace Squall.Characters.Presentation
{
    /// <summary>
    /// Detail levels of every character by the distance to the camera. Without this, several
    /// hundred agents are a lot of animated bones at once; far away, a cut-down model suffices.
    /// The player always stays in full.
    /// </summary>
    public sealed class PresentationLod : MonoBehaviour
    {
        [SerializeField, Tooltip("Always shown in full (the player).")]
        private CharacterPresenter _focus;
        [SerializeField] private float _fullRange = 150f;
        [SerializeField] private float _reducedRange = 400f;
        [SerializeField, Tooltip("Seconds between updates of the levels.")]
        private float _interval = 0.25f;

        private float _nextUpdate;

        public void Configure(CharacterPresenter focus) => _focus = focus;

        private void LateUpdate()
        {
            // Unscaled time keeps the levels updating while the game is paused or slowed; at most
            // one pass runs per interval.
            if (Time.unscaledTime < _nextUpdate) return;
            _nextUpdate = Time.unscaledTime + _interval;

            var camera = Camera.main;
            // With no camera tagged main there is no origin, so every presenter keeps its last
            // level until one appears.
            if (camera == null) return;

            var origin = camera.transform.position;
            // Squared ranges avoid a square root per character; 150 m becomes 22500 against
            // sqrMagnitude.
            var fullSquared = _fullRange * _fullRange;
            var reducedSquared = _reducedRange * _reducedRange;

            foreach (var presenter in CharacterPresenter.All)
            {
                // Checked before distance so the focus stays full even when the camera is far from
                // it, such as in a spectator view.
                if (presenter == _focus)
                {
                    presenter.SetDetail(PresentationDetail.Full);
                    continue;
                }

                var distanceSquared =
                    (presenter.transform.position - origin).sqrMagnitude;
                // A presenter exactly at 150 m is Reduced and exactly at 400 m is Hidden, since
                // both tests are strict.
                presenter.SetDetail(distanceSquared < fullSquared
                    ? PresentationDetail.Full
                    : distanceSquared < reducedSquared
                        ? PresentationDetail.Reduced
                        : PresentationDetail.Hidden);
            }
        }
    }
}
