/*
 * Names the two games, Warhounds and Sparta 2035, as enum values.
 */
namespace WarhoundsModEditor.Core;

public enum GameKind
{
    /// <summary>Warhounds</summary>
    Warhounds,
    /// <summary>Sparta 2035</summary>
    Sparta2035,
}
