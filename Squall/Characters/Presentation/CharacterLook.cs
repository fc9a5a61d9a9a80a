namespace Squall.Characters.Presentation
{
    /// <summary>
    /// The avatar's chosen look: which body it uses and which accessories it
    /// wears. Values are catalogue keys; empty means the default for that slot.
    /// </summary>
    public struct CharacterLook
    {
        public string Body;
        public string Style;
        public string Hat;
        public string Face;
        public string Back;

        /// <summary>
        /// Unknown slots and unset values read as empty, the slot's default.
        /// </summary>
        public string Accessory(string slot) => slot switch
        {
            "hat" => Hat ?? string.Empty,
            "face" => Face ?? string.Empty,
            "back" => Back ?? string.Empty,
            _ => string.Empty,
        };

        /// <summary>
        /// Unknown slots are ignored.
        /// </summary>
        public void SetAccessory(string slot, string accessory)
        {
            switch (slot)
            {
                case "hat": Hat = accessory; break;
                case "face": Face = accessory; break;
                case "back": Back = accessory; break;
            }
        }
    }
}
