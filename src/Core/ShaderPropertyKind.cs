/*
 * Shader property types: textures, colors, numbers, toggles, ranges, vectors, choices and
 * diffusion profiles.
 */
namespace WarhoundsModEditor.Core;

public enum ShaderPropertyKind { Texture, Color, Float, Int, Toggle, Range, Vector, Choice, DiffusionProfile }
