/*
 * Stores the look as five PlayerPrefs strings, keyed by the prefix plus the field name. Load and
 * Save use the same keys, so a saved look reads back unchanged, except that null fields come back
 * empty.
 */
using UnityEngine;

namespace Squall.Characters.Presentation
{
    /// <summary>
    /// The local player's chosen look, stored in PlayerPrefs under the "Look."
    /// prefix. Empty strings are the defaults.
    /// </summary>
    public static class PlayerLook
    {
        private const string Prefix = "Look.";

        /// <summary>
        /// Keys that were never written read back as empty, so a first load gives the default for
        /// every slot.
        /// </summary>
        public static CharacterLook Load() => new CharacterLook
        {
            Body = PlayerPrefs.GetString(Prefix + "Body", string.Empty),
            Style = PlayerPrefs.GetString(Prefix + "Style", string.Empty),
            Hat = PlayerPrefs.GetString(Prefix + "Hat", string.Empty),
            Face = PlayerPrefs.GetString(Prefix + "Face", string.Empty),
            Back = PlayerPrefs.GetString(Prefix + "Back", string.Empty),
        };

        public static void Save(CharacterLook look)
        {
            // Null fields are written as empty strings, which is the same default value that Load
            // returns.
            PlayerPrefs.SetString(Prefix + "Body", look.Body ?? string.Empty);
            PlayerPrefs.SetString(Prefix + "Style", look.Style ?? string.Empty);
            PlayerPrefs.SetString(Prefix + "Hat", look.Hat ?? string.Empty);
            PlayerPrefs.SetString(Prefix + "Face", look.Face ?? string.Empty);
            PlayerPrefs.SetString(Prefix + "Back", look.Back ?? string.Empty);
            // Writes the changed keys to storage now instead of waiting for the application to
            // quit.
            PlayerPrefs.Save();
        }
    }
}
