/*
 * Keeps a character's build-mode state: whether it is on, the chosen piece kind and rotation, and
 * the aimed slot with its last check result. The ability hooks reset it; elimination and boarding
 * switch the mode off, drop the target and clear the character's Building flag, while respawn only
 * switches the mode off and zeroes the rotation, leaving the piece kind and target as they were.
 */
using Squall.Characters;
using Squall.Simulation;
using UnityEngine;

namespace Squall.Building
{
    /// <summary>
    /// A character's building ability: whether build mode is on, the piece kind and rotation, and the
    /// slot it aims at.
    /// </summary>
    public sealed partial class CharacterBuilder : MonoBehaviour, ICharacterAbility
    {
        [SerializeField] private BuildingSettings _settings;

        private CharacterInventory _inventory;
        private double _nextPlace;

        public bool Active { get; private set; }
        public int Rotation { get; private set; }
        public BuildPieceKind Piece { get; private set; } = BuildPieceKind.Wall;

        public PieceSlot Target { get; private set; }
        public bool HasTarget { get; private set; }
        public PlacementResult TargetResult { get; private set; }
        /// <summary>
        /// Any other result, such as Occupied or NoMaterial, keeps placing off even with a target.
        /// </summary>
        public bool CanPlace => HasTarget && TargetResult == PlacementResult.Ok;
        public BuildingSettings Settings => _settings;

        public void Configure(BuildingSettings settings)
        {
            _settings = settings;
        }

        private void Awake()
        {
            _inventory = GetComponent<CharacterInventory>();
        }

        public void OnEliminated(SimCharacter character)
        {
            Active = false;
            HasTarget = false;
            character.Building = false;
        }

        public void OnBoarded(SimCharacter character)
        {
            // Boarding a vehicle uses the same reset as being eliminated.
            OnEliminated(character);
        }

        public void OnRespawned(SimCharacter character)
        {
            Active = false;
            Rotation = 0;
        }
    }
}
