/*
 * Three preview shader kinds: lit, hair and digital human.
 */
namespace WarhoundsModEditor.Preview;

public enum PreviewShaderKind { Lit, Hair, DigitalHuman }
