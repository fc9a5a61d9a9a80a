using UnityEngine;

namespace Squall.Characters.Presentation
{
    /// <summary>The body position used while holding.</summary>
    public enum HeldPose
    {
        /// <summary>
        /// Default when no item is held.
        /// </summary>
        Unarmed,
        Rifle,
        Pistol,
        Melee,
        Item,
    }

    /// <summary>
    /// What a held item contributes to the character's animation: which pose it asks for,
    /// where the support hand goes, where the shot leaves – and how long the animations
    /// take. The character presentation points at this and knows no item.
    /// </summary>
    public interface IHeldItemView
    {
        /// <summary>
        /// Picks the body pose; the presentation does not inspect the item itself.
        /// </summary>
        HeldPose Pose { get; }

        /// <summary>Where the support hand goes.</summary>
        Transform LeftHandGrip { get; }

        /// <summary>From where shots leave.</summary>
        Transform Muzzle { get; }

        /// <summary>
        /// Time for the reload animation.
        /// </summary>
        float ReloadDuration { get; }
        /// <summary>
        /// Time between swings.
        /// </summary>
        float SwingInterval { get; }
    }
}
