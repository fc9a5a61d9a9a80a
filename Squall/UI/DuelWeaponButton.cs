/*
 * Works as an interactable wall button tied to a duel arena. On enable it registers with the match
 * simulation and gets an id through AssignId. Interact accepts only the arena's player and selects
 * the button's weapon. Update repaints the face colour through a property block whenever the
 * arena's selection changes whether this button is the chosen one.
 */
using Squall.Simulation;
using UnityEngine;

namespace Squall.UI
{
    /// <summary>
    /// A wall button that names its weapon and picks it for the duel when used. Reads as lit
    /// while it is the selected one.
    /// </summary>
    public sealed class DuelWeaponButton : MonoBehaviour, ISimEntity, IInteractable
    {
        [SerializeField] BotDuelArena _arena;
        [SerializeField] [Tooltip("Which of the arena's weapons it picks.")] int _weapon;
        [SerializeField] [Tooltip("The face that lights up when its weapon is picked.")] Renderer _face;

        public int EntityId { get; private set; }
        public Vector3 Position => transform.position;
        public bool IsAvailable => true;
        public float HoldTime => 0f;
        public string Prompt => "Duel with " + _arena.Weapons[_weapon].DisplayName;

        MatchSimulation _match;
        MaterialPropertyBlock _block;
        bool _lit;
        bool _painted;

        /// <summary>
        /// Sets the serialized fields from code instead of the inspector.
        /// </summary>
        public void Configure(BotDuelArena arena, int weapon, Renderer face)
        {
            _arena = arena;
            _weapon = weapon;
            _face = face;
        }

        public void AssignId(int id) { EntityId = id; }

        void OnEnable()
        {
            // Prefers the current match and falls back to a scene search.
            _match = MatchSimulation.Current != null ? MatchSimulation.Current : FindAnyObjectByType<MatchSimulation>();
            _match.Register(this);
        }

        void OnDisable()
        {
            if (_match != null) _match.Unregister(this);
        }

        public bool Interact(int characterId, MatchSimulation match)
        {
            // Characters other than the arena's player are refused with false.
            if (characterId != _arena.Player.EntityId) return false;
            _arena.SelectWeapon(_weapon);
            return true;
        }

        void Update()
        {
            bool lit = _arena.WeaponIndex == _weapon;
            // _painted forces the first paint; after that the face is repainted only when the lit
            // state flips. Without a face nothing is painted.
            if (_face == null || _painted && lit == _lit) return;
            _lit = lit;
            _painted = true;
            _block ??= new MaterialPropertyBlock();
            // The block is read back first, so other per-renderer values on the face are kept.
            _face.GetPropertyBlock(_block);
            _block.SetColor(BaseColor, lit ? Picked : Idle);
            _face.SetPropertyBlock(_block);
        }

        static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        static readonly Color Picked = new Color(1f, 0.78f, 0.2f);
        static readonly Color Idle = new Color(0.35f, 0.38f, 0.45f);
    }
}
