namespace Squall.World.Presentation
{
    /// <summary>Recognised ground semantics at a sampled point.</summary>
    public enum Surface { Grass, Snow, Sand, Wood, Stone, Water }
}
