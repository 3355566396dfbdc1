/// <summary>
/// Kinds a board hex can take, from None and Base to Wall.
/// </summary>
public enum HexType
{
    None, Base, Start, Goal, Spread, Retract, Slow, Grouped, Shielded, Unshielded, Disabler, Disable, Disabled, Wall
}
