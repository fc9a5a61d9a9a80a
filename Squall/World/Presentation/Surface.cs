namespace Squall.World.Presentation
{
    /// <summary>Recognised ground semantics at a sampled point.</summary>
    /// <remarks>
    /// The order matches the six slots of SurfaceEffects._steps, and Step indexes that array by the enum's value,
    /// so a new surface must be added in both places.
    /// </remarks>
    public enum Surface { Grass, Snow, Sand, Wood, Stone, Water }
}
