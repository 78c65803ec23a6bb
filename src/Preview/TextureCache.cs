/*
 * Decodes level textures from TGA, PSD and common GDI+ raster formats into RGBA byte arrays,
 * builds a mip chain by repeated 2×2 averaging, and samples it bilinearly with a blend between two
 * adjacent levels. TextureStore.Get resolves a path through the resolver and keys its cache by
 * that path together with a stamp made of the resolved file, its size and its write time. It
 * rereads the file only when the stamp changes, and caches a failed or unsupported load as an
 * error message beside a null result. LoadThumbnail uses the same decoders to draw a letterboxed
 * square bitmap. Large images are held to MaxSize on their longer side: TGA and PSD drop top mip
 * levels, while other formats are resized through GDI+ before the chain is built.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using WarhoundsModEditor.Core;

namespace WarhoundsModEditor.Preview;

/// <summary>Полная текстура уровня. Хранится mip-цепочка: дальние поверхности сэмплят меньший уровень.</summary>
public sealed class TextureData
{
    /// <summary>
    /// Level 0 is the full image, and each later level halves the one before until 1×1. Width and
    /// Height read level 0, so they need at least one level.
    /// </summary>
    public TextureLevel[] Levels = Array.Empty<TextureLevel>();
    public int Width => Levels[0].Width;
    public int Height => Levels[0].Height;

    /// <summary>
    /// rgba must hold width*height*4 bytes, row by row from the top, in R,G,B,A order. The array
    /// becomes level 0 as is. Example: 5×3 gives the levels 5×3, 2×1 and 1×1.
    /// </summary>
    public static TextureData FromRgba(int width, int height, byte[] rgba)
    {
        var levels = new List<TextureLevel> { new TextureLevel { Width = width, Height = height, Rgba = rgba } };
        // Downsample never goes below 1, so a non-square image keeps halving its longer side until
        // both sides reach 1. Example: 8×2 gives 4×1, then 2×1, then 1×1.
        while (levels[^1].Width > 1 || levels[^1].Height > 1)
            levels.Add(Downsample(levels[^1]));
        return new TextureData { Levels = [.. levels] };
    }

    private static TextureLevel Downsample(TextureLevel source)
    {
        int w = Math.Max(1, source.Width / 2), h = Math.Max(1, source.Height / 2);
        var dst = new TextureLevel { Width = w, Height = h, Rgba = new byte[w * h * 4] };
        for (int y = 0; y < h; y++)
        {
            // The clamp lets a source that is one row tall read row 0 twice. Example: 4×1 to 2×1
            // uses sy0 = sy1 = 0.
            int sy0 = Math.Min(source.Height - 1, y * 2), sy1 = Math.Min(source.Height - 1, y * 2 + 1);
            for (int x = 0; x < w; x++)
            {
                int sx0 = Math.Min(source.Width - 1, x * 2), sx1 = Math.Min(source.Width - 1, x * 2 + 1);
                for (int c = 0; c < 4; c++)
                {
                    int sum = source.Rgba[(sy0 * source.Width + sx0) * 4 + c] + source.Rgba[(sy0 * source.Width + sx1) * 4 + c]
                        + source.Rgba[(sy1 * source.Width + sx0) * 4 + c] + source.Rgba[(sy1 * source.Width + sx1) * 4 + c];
                    // Adding 2 before the shift rounds the mean of four samples to the nearest
                    // value, with halves rounding up. Example: 10+10+11+11 = 42, and (42+2)>>2 =
                    // 11.
                    dst.Rgba[(y * w + x) * 4 + c] = (byte)((sum + 2) >> 2);
                }
            }
        }
        return dst;
    }

    /// <summary>Билинейная выборка в дробном mip-уровне.</summary>
    public void Sample(float u, float v, float lod, out float r, out float g, out float b, out float a)
    {
        // lod is clamped to [0, last]. Its integer part picks the finer level and its fraction t
        // weights the next coarser one. Example: lod 1.25 gives 0.75 × level 1 + 0.25 × level 2.
        // Each output lies in 0..1.
        int last = Levels.Length - 1;
        lod = lod < 0 ? 0 : lod > last ? last : lod;
        int i0 = (int)lod;
        float t = lod - i0;
        Bilinear(i0, u, v, out r, out g, out b, out a);
        if (t > 0.02f && i0 < last)    // почти целый уровень — второй отсчёт без нужды
        {
            Bilinear(i0 + 1, u, v, out float r1, out float g1, out float b1, out float a1);
            r += (r1 - r) * t; g += (g1 - g) * t; b += (b1 - b) * t; a += (a1 - a) * t;
        }
    }

    /// <summary>
    /// v is flipped because row 0 of every level is the top of the image. The −0.5 puts samples at
    /// texel centres. Example: w = 4 and u = 0.5 give fx = 1.5, which averages columns 1 and 2
    /// equally.
    /// </summary>
    private void Bilinear(int levelIndex, float u, float v, out float r, out float g, out float b, out float a)
    {
        var lvl = Levels[levelIndex];
        int w = lvl.Width, h = lvl.Height;
        float fx = u * w - 0.5f, fy = (1 - v) * h - 0.5f;
        int x0 = (int)MathF.Floor(fx), y0 = (int)MathF.Floor(fy);
        float tx = fx - x0, ty = fy - y0;
        // Both neighbours are wrapped, so the texture repeats. Example: u = 1.0 with w = 4 gives
        // fx = 3.5, which blends column 3 with column 0.
        int ax = Wrap(x0, w), bx = Wrap(x0 + 1, w), ay = Wrap(y0, h), by = Wrap(y0 + 1, h);
        var rgba = lvl.Rgba;
        // Индексы пикселей считаются по ширине этого уровня.
        int p00 = (ay * w + ax) * 4, p10 = (ay * w + bx) * 4, p01 = (by * w + ax) * 4, p11 = (by * w + bx) * 4;
        // The four weights always add up to 1, so the filtered value stays within the range of its
        // samples.
        float w00 = (1 - tx) * (1 - ty), w10 = tx * (1 - ty), w01 = (1 - tx) * ty, w11 = tx * ty;
        r = (rgba[p00] * w00 + rgba[p10] * w10 + rgba[p01] * w01 + rgba[p11] * w11) * (1f / 255f);
        g = (rgba[p00 + 1] * w00 + rgba[p10 + 1] * w10 + rgba[p01 + 1] * w01 + rgba[p11 + 1] * w11) * (1f / 255f);
        b = (rgba[p00 + 2] * w00 + rgba[p10 + 2] * w10 + rgba[p01 + 2] * w01 + rgba[p11 + 2] * w11) * (1f / 255f);
        a = (rgba[p00 + 3] * w00 + rgba[p10 + 3] * w10 + rgba[p01 + 3] * w01 + rgba[p11 + 3] * w11) * (1f / 255f);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int Wrap(int i, int n)
    {
        // In C# the result of % takes the sign of the dividend. Example: −1 % 4 is −1, and adding
        // n gives 3. n must be positive.
        int m = i % n;
        return m < 0 ? m + n : m;
    }
}

/// <summary>Распакованные текстуры уровня. Большие изображения уменьшаются при загрузке: предпросмотр даётся дёшево.</summary>
public sealed class TextureStore(AssetResolver resolver)
{
    private const int MaxSize = 1024;
    /// <summary>
    /// The key is the path as the caller wrote it, compared without regard to case. A failed load
    /// is stored with its error, so it is not tried again until the stamp changes.
    /// </summary>
    private readonly Dictionary<string, (string Stamp, TextureData? Data, string? Error)> cache
        = new(StringComparer.OrdinalIgnoreCase);

    public TextureData? Get(string path, out string? error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(path)) return null;
        // An unresolved path is not cached, so the resolver is asked again on every call for that
        // path.
        string? file = resolver.Resolve(path);
        if (file == null) { error = Loc.F($"текстура «{path}» не найдена"); return null; }
        var info = new FileInfo(file);
        // A new stamp forces a reload if the path now resolves to a different file, or if the
        // file's size or write time has changed.
        string stamp = $"{file}|{info.Length}|{info.LastWriteTimeUtc.Ticks}";
        if (cache.TryGetValue(path, out var hit) && hit.Stamp == stamp)
        {
            error = hit.Error;   // ошибка кэшируется вместе с результатом
            return hit.Data;
        }
        TextureData? data = null;
        try
        {
            data = Load(file);
            // Load returns null both for an unknown extension and for a TGA or PSD it could not
            // decode. Both cases get this message.
            if (data == null) error = Loc.F($"формат текстуры «{Path.GetExtension(file)}» не поддерживается превью ({path})");
        }
        catch (Exception ex)
        {
            // Exceptions from reading or decoding become the error text, and data stays null. The
            // cache entry below still records the attempt.
            error = Loc.F($"текстура «{path}» не открылась: {ex.Message}");
        }
        cache[path] = (stamp, data, error);
        return data;
    }

    /// <summary>Превью для окна выбора: вписано в квадрат size × size.</summary>
    public static Bitmap? LoadThumbnail(string file, int size)
    {
        // The whole file is read first. Exceptions from reading are not caught here and reach the
        // caller.
        byte[] bytes = File.ReadAllBytes(file);
        string ext = Path.GetExtension(file).ToLowerInvariant();
        Bitmap? source = null;
        try
        {
            // TGA and PSD go through the decoders in this class. The listed extensions go to GDI+,
            // and any other extension gives null.
            if (ext is ".tga" or ".psd")
            {
                int width, height;
                byte[] rgba;
                if (!(ext == ".tga" ? TryDecodeTga(bytes, out width, out height, out rgba) : TryDecodePsd(bytes, out width, out height, out rgba)))
                    return null;
                source = new Bitmap(width, height, PixelFormat.Format32bppArgb);
                BitmapData data = source.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                try
                {
                    byte[] bgra = new byte[width * height * 4];
                    // Format32bppArgb keeps pixels in memory as B,G,R,A, so the decoder's R and B
                    // are swapped.
                    for (int i = 0; i < width * height; i++)
                    {
                        bgra[i * 4] = rgba[i * 4 + 2]; bgra[i * 4 + 1] = rgba[i * 4 + 1];
                        bgra[i * 4 + 2] = rgba[i * 4]; bgra[i * 4 + 3] = rgba[i * 4 + 3];
                    }
                    // At 4 bytes per pixel the stride equals width*4, so one copy fills every row.
                    Marshal.Copy(bgra, 0, data.Scan0, bgra.Length);
                }
                finally { source.UnlockBits(data); }
            }
            else if (ext is ".png" or ".jpg" or ".bmp" or ".tif" or ".gif" or ".jpeg" or ".tiff")
            {
                using var ms = new MemoryStream(bytes);
                using var image = new Bitmap(ms);
                // The copy frees the image from the MemoryStream, which GDI+ needs to stay open
                // for a bitmap built from a stream and which is disposed at the end of this block.
                source = new Bitmap(image);
            }
            else return null;

            // k fits the longer side to size and can also enlarge. Example: 256×128 into 128 gives
            // k = 0.5, a 128×64 image drawn 32 pixels down, and the rest of the canvas left blank.
            float k = size / (float)Math.Max(source.Width, source.Height);
            int w = Math.Max(1, (int)Math.Round(source.Width * k)), h = Math.Max(1, (int)Math.Round(source.Height * k));
            var canvas = new Bitmap(size, size, PixelFormat.Format32bppArgb);
            using var g = Graphics.FromImage(canvas);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            g.DrawImage(source, new Rectangle((size - w) / 2, (size - h) / 2, w, h));
            // The caller owns the returned canvas. source is disposed in the finally block on
            // every path.
            return canvas;
        }
        finally
        {
            source?.Dispose();
        }
    }

    private static TextureData? Load(string file)
    {
        byte[] bytes = File.ReadAllBytes(file);
        switch (Path.GetExtension(file).ToLowerInvariant())
        {
            case ".tga":
            {
                if (!TryDecodeTga(bytes, out int tw, out int th, out byte[] trgba)) return null;
                var full = TextureData.FromRgba(tw, th, trgba);
                // SkipWhile drops leading levels whose longer side is above MaxSize but always
                // keeps the last level. Example: 4096×2048 keeps the chain from 1024×512 down.
                return new TextureData { Levels = [.. full.Levels.SkipWhile((level, index) => index < full.Levels.Length - 1 && Math.Max(level.Width, level.Height) > MaxSize)] };
            }
            case ".psd":
            {
                if (!TryDecodePsd(bytes, out int pw, out int ph, out byte[] prgba)) return null;
                var full = TextureData.FromRgba(pw, ph, prgba);
                return new TextureData { Levels = [.. full.Levels.SkipWhile((level, index) => index < full.Levels.Length - 1 && Math.Max(level.Width, level.Height) > MaxSize)] };
            }
            case ".png" or ".jpg" or ".bmp" or ".tif" or ".gif" or ".jpeg" or ".tiff":
            {
                using var ms = new MemoryStream(bytes);
                using var image = new Bitmap(ms);
                return FromBitmap(image);
            }
        }
        return null;
    }

    /// <summary>
    /// The caller keeps ownership of source. Only a resized copy made here is disposed here.
    /// </summary>
    private static TextureData FromBitmap(Bitmap source)
    {
        int width = source.Width, height = source.Height;
        Bitmap work = source;
        if (Math.Max(width, height) > MaxSize)
        {
            // The longer side becomes MaxSize and the other side is scaled with it, truncated and
            // kept at least 1. Example: 2048×1000 gives scale 0.5 and 1024×500.
            float scale = (float)MaxSize / Math.Max(width, height);
            width = Math.Max(1, (int)(width * scale));
            height = Math.Max(1, (int)(height * scale));
            work = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            using Graphics g = Graphics.FromImage(work);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            // SourceCopy writes source alpha directly instead of blending it over the empty
            // target.
            g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
            g.DrawImage(source, new Rectangle(0, 0, width, height));
        }
        try
        {
            // Пиксели копируются построчно через LockBits.
            var rect = new Rectangle(0, 0, width, height);
            // Locking with Format32bppArgb makes GDI+ present any pixel format as 32-bit B,G,R,A
            // for reading.
            BitmapData data = work.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            byte[] rgba = new byte[width * height * 4]; // .NET: BGRA в памяти
            try
            {
                var row = new byte[width * 4];
                for (int y = 0; y < height; y++)
                {
                    // Each row starts at Scan0 + y*Stride, so rows are read correctly whatever
                    // padding the bitmap uses.
                    Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                    for (int x = 0; x < width; x++)
                    {
                        int o = (y * width + x) * 4;
                        rgba[o] = row[x * 4 + 2]; rgba[o + 1] = row[x * 4 + 1]; rgba[o + 2] = row[x * 4]; rgba[o + 3] = row[x * 4 + 3];
                    }
                }
            }
            finally { work.UnlockBits(data); }
            return TextureData.FromRgba(width, height, rgba);
        }
        finally
        {
            if (!ReferenceEquals(work, source)) work.Dispose();
        }
    }

    /// <summary>PSD 8/16-бит, RGB или Grayscale, raw/RLE. Альфа — следующий канал после цветовых, иначе непрозрачно.</summary>
    private static bool TryDecodePsd(byte[] data, out int width, out int height, out byte[] rgba)
    {
        // The outputs are set first, so every early false leaves zero sizes and an empty array.
        width = height = 0; rgba = Array.Empty<byte>(); byte[][] planes;
        int bytesPerSample;
        // PSD numbers are big-endian.
        int ReadU16(int at) => (data[at] << 8) | data[at + 1];
        long ReadU32(int at) => ((long)data[at] << 24) | ((long)data[at + 1] << 16) | ((long)data[at + 2] << 8) | data[at + 3];
        // For 16-bit samples, pixel*bytesPerSample lands on the first byte, which is the high byte
        // of a big-endian sample. 16-bit data is thereby cut down to 8 bits.
        byte Sample(int channel, int pixel) => planes[channel][pixel * bytesPerSample];

        // The header is 26 bytes. After the signature and version come 6 unused bytes, then
        // channels at 12, height at 14, width at 18, depth at 22 and colour mode at 24. Mode 3 is
        // RGB and mode 1 is grayscale.
        if (data.Length < 30 || data[0] != '8' || data[1] != 'B' || data[2] != 'P' || data[3] != 'S') return false;
        int version = ReadU16(4), channels = ReadU16(12);
        height = (int)ReadU32(14);
        width = (int)ReadU32(18);
        int depth = ReadU16(22), mode = ReadU16(24);
        const int MaxDimension = 30000, MaxChannels = 56;   // пределы формата PSD (версия 1)
        if (version != 1 || width <= 0 || height <= 0 || width > MaxDimension || height > MaxDimension
            || channels < 1 || channels > MaxChannels || (depth != 8 && depth != 16) || (mode != 3 && mode != 1)) return false;
        // This keeps the RGBA output within the largest array length allowed.
        if ((long)width * height * 4 > Array.MaxLength) return false;

        long offset = 26;
        // Each of the three sections starts with a 4-byte length, and both the length and the
        // section are skipped.
        for (int section = 0; section < 3; section++)       // color mode data, resources, layer/mask data
        {
            if (offset + 4 > data.Length) return false;
            offset += 4 + ReadU32((int)offset);
        }
        if (offset + 2 > data.Length) return false;
        int compression = ReadU16((int)offset);
        offset += 2;
        bytesPerSample = depth / 8;
        int rowBytes = width * bytesPerSample;
        int planeLength = height * rowBytes;
        // Grayscale reads the gray and alpha planes, and RGB reads three colour planes and alpha.
        // Planes past used stay null.
        int used = Math.Min(channels, mode == 1 ? 2 : 4);   // каналы сверх цвета и альфы не читаются
        planes = new byte[channels][];
        if (compression == 0)
        {
            // Raw data stores the planes one after another, each height*rowBytes long, and all of
            // them must be present.
            if (offset + (long)channels * planeLength > data.Length) return false;
            for (int i = 0; i < channels; i++)
            {
                if (i < used)
                {
                    planes[i] = new byte[planeLength];
                    Array.Copy(data, offset, planes[i], 0, planeLength);
                }
                offset += planeLength;
            }
        }
        else if (compression == 1)
        {
            // For RLE, a table of 2-byte packed lengths, one per row per channel and channel by
            // channel, comes before the data. Example: 2 rows and 3 channels give a 12-byte table.
            long countTableOffset = offset; offset += (long)height * channels * 2;
            if (offset > data.Length) return false;
            for (int i = 0; i < used; i++) planes[i] = new byte[planeLength];
            for (int channel = 0; channel < channels; channel++)
            for (int y = 0; y < height; y++)
            {
                int packed = ReadU16((int)(countTableOffset + ((long)channel * height + y) * 2));
                if (offset + packed > data.Length) return false;
                long end = offset + packed;
                if (channel >= used) { offset = end; continue; }
                int x = 0, row = y * rowBytes;
                while (offset < end && x < rowBytes)
                {
                    // This is PackBits. n from 0 to 127 copies n+1 literal bytes, n from −127 to
                    // −1 repeats the next byte 1−n times, and −128 does nothing. Example: 0xFE
                    // (−2) repeats the next byte 3 times.
                    int n = (sbyte)data[offset++];
                    if (n >= 0) { for (int k = n + 1; k > 0 && x < rowBytes && offset < end; k--) planes[channel][row + x++] = data[offset++]; }
                    else if (n != -128) { int count = 1 - n; byte b = offset < end ? data[offset++] : (byte)0; for (int k = 0; k < count && x < rowBytes; k++) planes[channel][row + x++] = b; }
                }
                // Jumping to end makes each row use exactly its listed byte count, even if the
                // packets decode to more or fewer bytes.
                offset = end;
            }
        }
        else return false;
        bool gray = mode == 1;
        int alpha = gray ? 1 : 3;
        rgba = new byte[width * height * 4];
        for (int i = 0; i < width * height; i++)
        {
            byte r = Sample(0, i);
            // An RGB file with fewer than three channels repeats channel 0 for the missing
            // colours.
            byte g = gray ? r : (channels > 1 ? Sample(1, i) : r);
            byte b = gray ? r : (channels > 2 ? Sample(2, i) : r);
            rgba[i * 4] = r; rgba[i * 4 + 1] = g; rgba[i * 4 + 2] = b;
            // Alpha is the channel right after the colour channels, that is index 1 for grayscale
            // and 3 for RGB. If it is absent, the pixel is opaque.
            rgba[i * 4 + 3] = channels > alpha ? Sample(alpha, i) : (byte)255;
        }
        return true;
    }

    /// <summary>Несжатый и RLE TGA (8/24/32 бит).</summary>
    private static bool TryDecodeTga(byte[] data, out int width, out int height, out byte[] rgba)
    {
        width = height = 0;
        rgba = Array.Empty<byte>();
        // The header is 18 bytes and little-endian. It holds the ID length at 0, the colour map
        // type at 1, the image type at 2, width at 12, height at 14, bits per pixel at 16 and the
        // descriptor at 17.
        if (data.Length < 18) return false;
        int idLength = data[0], colorMapType = data[1], type = data[2];
        width = data[12] | data[13] << 8;
        height = data[14] | data[15] << 8;
        int bits = data[16];
        bool topDown = (data[17] & 0x20) != 0;
        bool rle = type is 10 or 11;
        bool gray = type is 3 or 11;
        // Accepted are types 2 and 10 (colour, 24 or 32 bits) and types 3 and 11 (gray, 8 bits)
        // with no colour map. 10 and 11 are the RLE forms.
        if (colorMapType != 0 || (type is not (2 or 3 or 10 or 11)) || width <= 0 || height <= 0
            || bits is not (8 or 24 or 32) || (gray && bits != 8) || (!gray && bits == 8)) return false;
        if ((long)width * height * 4 > Array.MaxLength) return false;
        int bytesPerPixel = bits / 8;
        // Pixel data starts after the header and the image ID field.
        int offset = 18 + idLength;
        byte[] pixels = new byte[width * height * 4];

        // TGA stores colour as B,G,R(,A), and Put reorders it to R,G,B,A. 24-bit pixels become
        // opaque.
        void Put(int index, byte[] source)
        {
            int o = index * 4;
            if (gray) { pixels[o] = pixels[o + 1] = pixels[o + 2] = source[0]; pixels[o + 3] = 255; return; }
            pixels[o] = source[2]; pixels[o + 1] = source[1]; pixels[o + 2] = source[0];
            pixels[o + 3] = bytesPerPixel == 4 ? source[3] : (byte)255;
        }

        byte[] temp = new byte[4];
        int total = width * height, pixel = 0;
        while (pixel < total)
        {
            if (offset >= data.Length) return false;
            if (rle)
            {
                byte header = data[offset++];
                // The low 7 bits hold the pixel count minus 1, and the high bit marks a repeated
                // pixel rather than literal pixels. Example: 0x83 repeats one pixel 4 times, and
                // 0x03 reads 4 literal pixels.
                int run = (header & 0x7f) + 1;
                if ((header & 0x80) != 0)
                {
                    if (offset + bytesPerPixel > data.Length) return false;
                    Array.Copy(data, offset, temp, 0, bytesPerPixel);
                    offset += bytesPerPixel;
                    // Pixels of a packet that run past the image end are dropped.
                    for (int i = 0; i < run && pixel < total; i++) Put(pixel++, temp);
                }
                else
                {
                    for (int i = 0; i < run && pixel < total; i++)
                    {
                        if (offset + bytesPerPixel > data.Length) return false;
                        Array.Copy(data, offset, temp, 0, bytesPerPixel);
                        offset += bytesPerPixel;
                        Put(pixel++, temp);
                    }
                }
            }
            else
            {
                if (offset + bytesPerPixel > data.Length) return false;
                Array.Copy(data, offset, temp, 0, bytesPerPixel);
                offset += bytesPerPixel;
                Put(pixel++, temp);
            }
        }
        if (!topDown)
        {
            // Строки начинают с нижней (Image Origin bit 5 = 0).
            var flipped = new byte[pixels.Length];
            int stride = width * 4;
            for (int y = 0; y < height; y++)
                Array.Copy(pixels, (height - 1 - y) * stride, flipped, y * stride, stride);
            pixels = flipped;
        }
        rgba = pixels;
        return true;
    }
}
