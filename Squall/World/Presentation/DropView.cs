using Squall.Audio;
using Squall.Characters;
using Squall.Characters.Presentation;
using UnityEngine;

namespace Squall.World.Presentation
{
    /// <summary>
    /// The drop's show (DESIGN.md 11, 12.2): the jump, the wind of the freefall, the glider held
    /// in the hands with its opening and loop, and the landing.
    /// </summary>
    [DefaultExecutionOrder(25)]
    public sealed class DropView : MonoBehaviour
    {
        [SerializeField] CharacterPresenter _presenter;
        [SerializeField] GameObject _gliderPrefab;
        [SerializeField] SoundSet _jump, _windLoop, _gliderLoop, _gliderOpen, _landing;

        Transform _glider, _leftHand, _rightHand;
        AudioSource _loop;
        MoveMode _shownMode;

        public void Configure(CharacterPresenter presenter, GameObject gliderPrefab,
            SoundSet jump, SoundSet windLoop, SoundSet gliderLoop, SoundSet gliderOpen, SoundSet landing)
        {
            _presenter = presenter;
            _gliderPrefab = gliderPrefab;
            _jump = jump;
            _windLoop = windLoop;
            _gliderLoop = gliderLoop;
            _gliderOpen = gliderOpen;
            _landing = landing;
        }

        void Start()
        {
            // The hands the glider is held between
            _leftHand = _presenter.Bone(HumanBodyBones.LeftHand);
            _rightHand = _presenter.Bone(HumanBodyBones.RightHand);
        }

        void OnDisable()
        {
            AudioPlayer.StopLoop(_loop);
            _loop = null;
        }

        void LateUpdate()
        {
            // DefaultExecutionOrder 25 makes this run after the presenter has placed the bones.
            MoveMode mode = _presenter.State.Mode;
            bool alive = _presenter.State.Alive;
            // A dead character drops the glider and loop at once. Because alive is false, no
            // landing sound plays.
            if (!alive) mode = MoveMode.Grounded; // the presenter eases it out; this has to let go at once
            if (mode != _shownMode) ChangeMode(mode, alive);
            if (_glider != null && _leftHand != null && _rightHand != null)
            {
                // Held midway between the hands, facing the character's heading
                Vector3 grip = (_leftHand.position + _rightHand.position) * 0.5f;
                _glider.SetPositionAndRotation(grip, Quaternion.Euler(0f, _presenter.transform.eulerAngles.y, 0f));
            }
        }

        void ChangeMode(MoveMode mode, bool alive)
        {
            MoveMode from = _shownMode;
            _shownMode = mode;
            // Every mode change ends the current loop. A new loop starts only for falling or gliding.
            AudioPlayer.StopLoop(_loop);
            _loop = null;

            // The glider sits in the hands while gliding
            bool held = mode == MoveMode.Gliding;
            if (held && _glider == null && _gliderPrefab != null)
            {
                _glider = Instantiate(_gliderPrefab, transform).transform;
                _glider.name = "Glider";
            }
            else if (!held && _glider != null)
            {
                Destroy(_glider.gameObject);
                _glider = null;
            }

            if (mode == MoveMode.Skydiving)
            {
                // The jump sound plays only when freefall starts from the drop jump. Other falls
                // get only the wind.
                if (from == MoveMode.Riding) AudioPlayer.Play(_jump, transform.position);
                _loop = AudioPlayer.PlayLoop(_windLoop, transform);
            }
            else if (held)
            {
                AudioPlayer.Play(_gliderOpen, transform.position + Vector3.up * 2f);
                _loop = AudioPlayer.PlayLoop(_gliderLoop, transform);
            }
            else if (alive && (from == MoveMode.Skydiving || from == MoveMode.Gliding)
                && mode == MoveMode.Grounded)
            {
                AudioPlayer.Play(_landing, transform.position);
            }
        }
    }
}
