/*
 * Rarity asset carrying a display name and colour, multipliers for weapon damage and reload time,
 * and an accent material that ApplyAccent puts onto weapon models.
 */
using UnityEngine;

namespace Squall.Simulation
{
    [CreateAssetMenu(menuName = "Squall/Rarity Definition", fileName = "Rarity")]
    public sealed class RarityDefinition : ScriptableObject
    {
        public Rarity Rarity;
        public string DisplayName = "Common";
        public Color Color = Color.grey;

        [Tooltip("Multiplies the weapon's base damage.")]
        public float DamageMultiplier = 1f;

        [Tooltip("Multiplies the weapon's reload time (below 1 reloads faster).")]
        public float ReloadTimeMultiplier = 1f;

        [Tooltip("Palette material for the rarity-coloured parts of weapon models.")]
        public Material AccentMaterial;

        /// <summary>Swaps the rarity-pipeline materials for this rarity's accent in
        /// all of a weapon model's renderers.</summary>
        public void ApplyAccent(System.Collections.Generic.IEnumerable<Renderer> renderers)
        {
            if (AccentMaterial == null || renderers == null)
                return;
            foreach (Renderer renderer in renderers)
            {
                // sharedMaterials returns an array copy, so edits take effect only when written
                // back; working on shared materials avoids creating per-renderer material
                // instances.
                Material[] materials = renderer.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < materials.Length; i++)
                {
                    // Only slots whose material name begins with Rarity_ are swapped; slots
                    // already using this accent are left alone.
                    if (materials[i] != null && materials[i] != AccentMaterial
                        && materials[i].name.StartsWith("Rarity_"))
                    {
                        materials[i] = AccentMaterial;
                        changed = true;
                    }
                }
                // Renderers with no matching slot are not reassigned.
                if (changed)
                    renderer.sharedMaterials = materials;
            }
        }
    }
}
