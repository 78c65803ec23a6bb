/*
 * Renders clothing previews from the command line without a window. Run loads one clothing config
 * from the game folder, falling back to a mod's patch, renders it twice through
 * PreviewEngine.Render to print cold and warm timings, and writes a PNG. RunAll renders every
 * clothing config at 160×160 into 1280×1280 contact sheets of 64 cells and writes a text report of
 * failed and blank frames. Both call the engine's synchronous Render directly, not its background
 * queue, and Save and ToBitmap turn a frame's ARGB int array into a GDI+ bitmap.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;
using WarhoundsModEditor.Core;

namespace WarhoundsModEditor.Preview;

/// <summary>Прогон превью без окна: `preview &lt;игра&gt; &lt;config_path|имя&gt; &lt;out.png&gt; [--mod &lt;папка&gt;] [tier color]`</summary>
public static class PreviewCli
{
    public static int Run(string[] args)
    {
        // The --mod flag and its folder can appear anywhere; both are removed so the positional
        // arguments keep fixed slots: args[1] game, args[2] config, args[3] output PNG, then
        // optional tier and colour at 4–5 and yaw and pitch at 6–7.
        ModProject? mod = null;
        int modIndex = Array.IndexOf(args, "--mod");
        if (modIndex >= 0 && modIndex + 1 < args.Length)
        {
            mod = ModProject.Open(args[modIndex + 1]);
            args = args.Where((_, index) => index != modIndex && index != modIndex + 1).ToArray();
        }
        string? gamePath = GameData.FindRoot(args[1]);
        if (gamePath == null) { Console.Error.WriteLine("game folder not found"); return 2; }
        var game = new GameData(gamePath);
        // A bare name is taken as a clothes textures config, e.g. "Coat" becomes
        // "ClothingConfig/ClothesTexturesConfigs/Coat"; a name containing a slash is used as
        // given.
        string name = args[2].Contains('/') ? args[2] : "ClothingConfig/ClothesTexturesConfigs/" + args[2];
        // The game's own config wins; the mod patch is read only when the game has none and --mod
        // was given.
        JToken? config = game.Load(name) ?? (mod == null ? null : mod.ReadPatch(name));
        if (config is not JObject configObject) { Console.Error.WriteLine("config not found: " + name); return 2; }
        // The config is deep-cloned so the render works on its own copy of the JSON.
        var request = new PreviewRequest { Config = (JObject)configObject.DeepClone() };
        request.Settings.Width = 700;
        request.Settings.Height = 700;
        request.Settings.Supersample = 2;
        // Tier and colour are set only as a pair, and yaw and pitch only when tier and colour are
        // present too, since eight arguments imply six.
        if (args.Length >= 6) { request.TierKey = args[4]; request.ColorKey = args[5]; }
        if (args.Length >= 8)
        {
            request.Settings.Yaw = float.Parse(args[6], System.Globalization.CultureInfo.InvariantCulture);
            request.Settings.Pitch = float.Parse(args[7], System.Globalization.CultureInfo.InvariantCulture);
        }
        using var engine = new PreviewEngine(new AssetResolver(game, mod));
        var stopwatch = Stopwatch.StartNew();
        // The first render includes loading the model; the second reuses the engine's cached model
        // for the same unchanged file, so the two timings separate load cost from render cost.
        // Only the first frame is saved.
        var frame = engine.Render(request);
        long first = stopwatch.ElapsedMilliseconds;
        stopwatch.Restart();
        engine.Render(request);
        Console.WriteLine($"{frame.Message}  [first {first} ms, second {stopwatch.ElapsedMilliseconds} ms]");
        // Exit code 1 when no image was produced, 2 for a missing game folder or config, 0 after
        // saving.
        if (frame.Pixels == null) return 1;
        Save(frame, args[3]);
        return 0;
    }

    /// <summary>Превью всех конфигов в игре: сетки по 64, для проверки.
    /// `preview &lt;игра&gt; all &lt;папка&gt;`</summary>
    public static int RunAll(string[] args)
    {
        string? gamePath = GameData.FindRoot(args[1]);
        if (gamePath == null) return 2;
        // args[2] is the output folder for the sheets and report.txt.
        Directory.CreateDirectory(args[2]);
        var game = new GameData(gamePath);
        using var engine = new PreviewEngine(new AssetResolver(game, null));
        var configs = game.ConfigNames.Where(ClothesTextures.IsConfig).ToList();
        var report = new System.Text.StringBuilder();
        Bitmap? sheet = null;
        Graphics? graphics = null;
        int failed = 0, empty = 0;
        var stopwatch = Stopwatch.StartNew();
        for (int index = 0; index < configs.Count; index++)
        {
            // Every 64 configs start a new sheet, since 8×8 cells of 160 px fill exactly
            // 1280×1280. The previous sheet is saved first as number index/64 − 1, e.g. at index
            // 128 the sheet holding configs 64–127 becomes sheet_1; at index 0 there is no sheet
            // yet, so the null-conditional calls do nothing.
            if (index % 64 == 0)
            {
                graphics?.Dispose();
                sheet?.Save(Path.Combine(args[2], $"sheet_{index / 64 - 1}.png"), ImageFormat.Png);
                sheet?.Dispose();
                sheet = new Bitmap(1280, 1280, PixelFormat.Format32bppArgb);
                graphics = Graphics.FromImage(sheet);
                graphics.Clear(Color.FromArgb(48, 48, 48));
            }
            // Names come from ConfigNames filtered by IsConfig, so Load is expected to return an
            // object here.
            var request = new PreviewRequest { Config = (JObject)game.Load(configs[index])!.DeepClone() };
            request.Settings.Width = 160;
            request.Settings.Height = 160;
            request.Settings.Supersample = 2;
            var frame = engine.Render(request);
            string label = ClothesTextures.ShortName(configs[index]);
            // A failed frame draws nothing, leaving its cell in the grey background.
            if (frame.Pixels == null)
            {
                failed++;
                report.AppendLine($"FAIL {label}: {frame.Message}");
            }
            else
            {
                // Пустой кадр — почти один фон, без силуэта модели
                int drawn = frame.Pixels.Count(pixel =>
                    Math.Abs(((pixel >> 16) & 255) - 48) > 3 || Math.Abs(((pixel >> 8) & 255) - 48) > 3 || Math.Abs((pixel & 255) - 48) > 3);
                // A pixel counts as drawn when any RGB channel is more than 3 away from 48, the
                // sheet's background grey; fewer than 20 such pixels marks the frame EMPTY. Frames
                // with warnings are still drawn but reported as WARN.
                if (drawn < 20) { empty++; report.AppendLine($"EMPTY {label}: {frame.Message}"); }
                else if (frame.IsError) report.AppendLine($"WARN {label}: {frame.Message}");
                using var cell = ToBitmap(frame);
                // The cell comes from the index within the sheet: column index%64%8, row
                // index%64/8, e.g. config 75 is cell 11, column 3, row 1, drawn at (480, 160).
                graphics!.DrawImage(cell, (index % 64 % 8) * 160, (index % 64 / 8) * 160, 160, 160);
                using var font = new Font("Segoe UI", 7f);
                // Labels are cut to 30 characters to fit the cell.
                graphics.DrawString(label.Length > 30 ? label[..30] : label, font, Brushes.White,
                    (index % 64 % 8) * 160 + 2, (index % 64 / 8) * 160 + 2);
            }
        }
        graphics?.Dispose();
        // The last, possibly partial sheet gets number (Count − 1)/64, e.g. 130 configs give
        // sheet_2 after sheet_0 and sheet_1 were written in the loop.
        sheet?.Save(Path.Combine(args[2], $"sheet_{(configs.Count - 1) / 64}.png"), ImageFormat.Png);
        sheet?.Dispose();
        report.AppendLine($"configs {configs.Count}, failures {failed}, empty {empty}, total {stopwatch.ElapsedMilliseconds} ms");
        File.WriteAllText(Path.Combine(args[2], "report.txt"), report.ToString());
        // Any failure or empty frame makes the exit code 1.
        return failed + empty == 0 ? 0 : 1;
    }

    public static void Save(PreviewFrame frame, string path)
    {
        using var bitmap = ToBitmap(frame);
        bitmap.Save(path, ImageFormat.Png);
    }

    /// <summary>
    /// The caller owns and disposes the returned bitmap; Pixels must be non-null and hold
    /// Width×Height values row by row.
    /// </summary>
    public static Bitmap ToBitmap(PreviewFrame frame)
    {
        var bitmap = new Bitmap(frame.Width, frame.Height, PixelFormat.Format32bppArgb);
        var rect = new Rectangle(0, 0, frame.Width, frame.Height);
        var data = bitmap.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        // Copies one row at a time because rows in the locked bitmap lie Stride bytes apart, which
        // need not equal Width×4.
        try { for (int row = 0; row < frame.Height; row++) Marshal.Copy(frame.Pixels!, row * frame.Width, data.Scan0 + row * data.Stride, frame.Width); }
        finally { bitmap.UnlockBits(data); }
        return bitmap;
    }
}
