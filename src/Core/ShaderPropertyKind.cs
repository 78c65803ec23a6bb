namespace WarhoundsModEditor.Core;

/// <summary>
/// Texture is the first member, so it is default(ShaderPropertyKind).
/// </summary>
public enum ShaderPropertyKind { Texture, Color, Float, Toggle, Range, Vector, Choice, DiffusionProfile }
