/*
 * Converts between sRGB-encoded and linear colour values using the standard sRGB transfer curve,
 * with lookup tables of Size + 1 entries built once at type initialisation. ToLinear maps an sRGB
 * float to linear, and ToByte maps a linear float to an 8-bit sRGB value.
 */
namespace WarhoundsModEditor.Preview;

/// <summary>Преобразования между sRGB и линейным цветом.</summary>
public static class Srgb
{
    /// <summary>Размер таблиц, заменяющих Pow.</summary>
    private const int Size = 4096;

    private static readonly float[] ToLinearTable = BuildToLinear();
    private static readonly byte[] ToSrgbTable = BuildToSrgb();

    private static float[] BuildToLinear()
    {
        var table = new float[Size + 1];
        for (var i = 0; i <= Size; i++)
            table[i] = ToLinearExact(i / (float)Size);

        return table;
    }

    private static byte[] BuildToSrgb()
    {
        var table = new byte[Size + 1];
        for (var i = 0; i <= Size; i++)
        {
            var linear = i / (float)Size;
            // Обратное к ToLinearExact преобразование.
            var srgb = linear <= 0.0031308f ? linear * 12.92f : 1.055f * MathF.Pow(linear, 1f / 2.4f) - 0.055f;
            table[i] = (byte)Math.Clamp((int)(srgb * 255f + 0.5f), 0, 255);
        }

        return table;
    }

    /// <summary>Из sRGB в линейный цвет.</summary>
    private static float ToLinearExact(float s) => s <= 0.04045f ? s / 12.92f : MathF.Pow((s + 0.055f) / 1.055f, 2.4f);

    public static float ToLinear(float s)
    {
        if (s <= 0f) return 0f;
        if (s >= 1f) return ToLinearExact(s);
        // Rounds to the nearest of the 4097 entries, so 0.5 reads index 2048; inputs of 1 or more
        // use the exact formula above.
        return ToLinearTable[(int)(s * Size + 0.5f)];
    }

    public static byte ToByte(float linear)
    {
        // The negated test also maps NaN to 0.
        if (!(linear > 0f)) return 0;
        if (linear >= 1f) return 255;
        return ToSrgbTable[(int)(linear * Size + 0.5f)];
    }
}
