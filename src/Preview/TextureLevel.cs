namespace WarhoundsModEditor.Preview;

/// <summary>One mip level, RGBA, four bytes per texel.</summary>
public sealed class TextureLevel
{
    /// <summary>
    /// Rgba is expected to hold Width * Height * 4 bytes.
    /// </summary>
    public int Width, Height;
    public byte[] Rgba = Array.Empty<byte>();
}
