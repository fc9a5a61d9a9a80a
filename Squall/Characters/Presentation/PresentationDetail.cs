namespace Squall.Characters.Presentation
{
    /// <summary>How much of a character is shown.</summary>
    public enum PresentationDetail
    {
        /// <summary>
        /// Order runs from most to least detail.
        /// </summary>
        Full,
        Reduced,
        Hidden,
    }
}
