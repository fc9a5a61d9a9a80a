using Squall.Simulation;
using UnityEngine;

namespace Squall.Weapons.Presentation
{
    /// <summary>The weapon's hand-held model: where the muzzle sits and how the weapon is held.</summary>
    public sealed class WeaponModel : MonoBehaviour
    {
        /// <summary>End of the barrel; forward points down the barrel.</summary>
        [Tooltip("End of the barrel; forward points down the barrel.")]
        public Transform Muzzle;
        /// <summary>Where the left wrist goes; null for one-handed weapons.</summary>
        [Tooltip("Where the left wrist goes; null for one-handed weapons.")]
        public Transform LeftHandGrip;
        /// <summary>Held in the left hand instead of the right (drinks: the drinking clip uses
        /// the left hand).</summary>
        [Tooltip("Held in the left hand instead of the right (drinks: the drinking clip uses the left hand).")]
        public bool LeftHand;
        [Header("Pose in the hand bone's space")] public Vector3 HandPosition;
        public Vector3 HandRotation;
        /// <summary>Renderers with a Rarity_* material slot that shows the weapon's rarity.</summary>
        [Tooltip("Renderers with a Rarity_* material slot that shows the weapon's rarity.")]
        public Renderer[] AccentRenderers;
        public MuzzleFlash Flash;

        /// <summary>
        /// Swaps every material whose name starts with "Rarity_" for the rarity's accent material;
        /// does nothing if the rarity, its material or the renderer list is null.
        /// </summary>
        public void ApplyRarity(RarityDefinition rarity)
        {
            if (rarity == null || rarity.AccentMaterial == null || AccentRenderers == null) return;
            foreach (var renderer in AccentRenderers)
            {
                // sharedMaterials returns a copy, so the edited array must be assigned back below
                // or the swap has no effect.
                var materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                    if (materials[i] != null && materials[i].name.StartsWith("Rarity_"))
                        materials[i] = rarity.AccentMaterial;
                // Writes shared materials, so no per-renderer material instances are created.
                renderer.sharedMaterials = materials;
            }
        }

        /// <summary>
        /// Parents the model to the hand bone and applies the pose from HandPosition and
        /// HandRotation (Euler degrees).
        /// </summary>
        public void AttachTo(Transform hand)
        {
            // false keeps the world transform from being preserved, so the local pose below is
            // taken in the hand bone's space.
            transform.SetParent(hand, false);
            transform.localPosition = HandPosition;
            transform.localRotation = Quaternion.Euler(HandRotation);
            // Resets scale so any scale left on the model does not carry over.
            transform.localScale = Vector3.one;
        }
    }
}
