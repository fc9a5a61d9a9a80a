/*
 * Holds the gameplay HUD's tunable values as a ScriptableObject asset, created from the Squall/HUD
 * Style entry of the Create Asset menu. Its public fields are grouped under inspector headers:
 * sound sets, the crosshair and hit marker, damage numbers, bars, inventory slots and duo team
 * colours. The field initializers only seed a newly created asset. Once the asset is saved, the
 * serialized values stored in it are what gets read, and editing a default here does not change
 * existing assets.
 */
using Squall.Audio;
using UnityEngine;


namespace Squall.UI
{
    /// <summary>
    /// Colours, sizes and sounds of the gameplay HUD, tunable from an asset.
    /// </summary>
    [CreateAssetMenu(menuName = "Squall/HUD Style", fileName = "HudStyle")]
    public sealed class HudStyle : ScriptableObject
    {
        /// <summary>
        /// None of the sound fields has an initializer, so each stays null until a SoundSet is
        /// assigned in the inspector.
        /// </summary>
        [Header("Sounds")]
        public SoundSet HitSound;
        public SoundSet HeadshotSound;
        public SoundSet EliminationSound;
        [Tooltip("A bullet passing close by the player (positional, at the closest point of its path).")]
        public SoundSet NearMissSound;
        [Tooltip("The team-mate (or the player) knocked down.")]
        public SoundSet KnockedSound;
        [Tooltip("The team-mate (or the player) back on its feet.")]
        public SoundSet RevivedSound;
        [Tooltip("The player knocked an opponent down.")]
        public SoundSet KnockSound;
        [Tooltip("A place marked with the ping key.")]
        public SoundSet PingSound;
        [Tooltip("An enemy marked (by the player or the bot team-mate).")]
        public SoundSet EnemyPingSound;

        [Header("Crosshair")]
        public Color CrosshairColor = new Color(1f, 1f, 1f, 0.9f);
        /// <summary>
        /// The line length and width have no unit tooltip of their own; CrosshairMinGap below is
        /// stated in canvas pixels.
        /// </summary>
        public float CrosshairLineLength = 12f;
        public float CrosshairLineWidth = 2f;
        [Tooltip("Smallest gap between the lines and the centre (canvas pixels).")]
        public float CrosshairMinGap = 5f;

        [Header("Hit marker")]
        public Color BodyHitColor = Color.white;
        /// <summary>
        /// Shares its default yellow with HeadshotDamageColor, so a headshot's marker and its
        /// damage number match until one of them is retuned.
        /// </summary>
        public Color HeadshotColor = new Color(1f, 0.85f, 0.2f, 1f);
        /// <summary>
        /// Same default red (1, 0.25, 0.2) as EnemyPingColor.
        /// </summary>
        public Color EliminationColor = new Color(1f, 0.25f, 0.2f, 1f);
        public float HitMarkerDuration = 0.18f;
        public float HitMarkerSize = 16f;

        [Header("Damage numbers")]
        public Color HealthDamageColor = Color.white;
        public Color ShieldDamageColor = new Color(0.35f, 0.75f, 1f, 1f);
        public Color HeadshotDamageColor = new Color(1f, 0.85f, 0.2f, 1f);
        public float DamageNumberSize = 30f;
        public float DamageNumberDuration = 0.8f;
        [Tooltip("How far damage numbers float upwards (metres).")]
        public float DamageNumberRise = 0.9f;

        [Header("Bars")]
        public Color HealthColor = new Color(0.35f, 0.85f, 0.35f, 1f);
        public Color ShieldColor = new Color(0.3f, 0.65f, 1f, 1f);

        [Header("Inventory")]
        public float SlotSize = 84f;
        public float SlotGap = 8f;
        public Color SlotColor = new Color(0f, 0f, 0f, 0.5f);
        public Color SelectedSlotColor = new Color(1f, 1f, 1f, 0.95f);
        [Tooltip("Tint of slots holding items without a rarity (consumables).")]
        public Color PlainItemColor = new Color(0.55f, 0.6f, 0.68f, 1f);
        public Color PromptColor = Color.white;
        /// <summary>
        /// Its default equals the yellow that HudElements hard-codes for button highlights and
        /// slider fills, so retuning it here leaves those unchanged.
        /// </summary>
        public Color ProgressColor = new Color(1f, 0.85f, 0.35f, 1f);
        [Tooltip("Seconds a pickup line stays on screen.")]
        public float PickupFeedDuration = 2.5f;
        /// <summary>
        /// Sets the range for NearMissSound, measured from the bullet path's closest point to the
        /// player's head.
        /// </summary>
        [Tooltip("How close (m) a bullet must pass to the player's head to be heard going by.")]
        public float NearMissDistance = 3f;

        [Header("Team (duos)")]
        [Tooltip("The team-mate's marker, name and map pip.")]
        public Color TeamColor = new Color(0.35f, 0.95f, 0.85f, 1f);
        [Tooltip("Knocked down: the bars, the marker and the feed lines.")]
        public Color KnockedColor = new Color(1f, 0.42f, 0.2f, 1f);
        [Tooltip("Enemies the team marks.")]
        public Color EnemyPingColor = new Color(1f, 0.25f, 0.2f, 1f);
        [Tooltip("The place marked (the map marker, shown in the world too).")]
        public Color MarkColor = new Color(1f, 0.85f, 0.25f, 1f);
    }
}
