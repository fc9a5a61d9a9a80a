namespace Squall.Building
{
    /// <summary>
    /// None is the first member, so it is the default value of the enum.
    /// </summary>
    public enum HarvestKind { None, Wood, Stone, Other }

    /// <summary>How a placement request resolved.</summary>
    public enum PlacementResult { Ok, Occupied, Unsupported, Blocked, NoMaterial }
}
