using System.Runtime.CompilerServices;

namespace System
{
    /// <summary>The float maths of newer .NET, computed in double and rounded back as MathF does.</summary>
    internal static class MathF
    {
        public const float PI = (float)Math.PI;
        public static float Abs(float x) => Math.Abs(x);
        public static float Atan(float x) => (float)Math.Atan(x);
        public static float Ceiling(float x) => (float)Math.Ceiling(x);
        public static float Cos(float x) => (float)Math.Cos(x);
        public static float Exp(float x) => (float)Math.Exp(x);
        public static float Floor(float x) => (float)Math.Floor(x);
        public static float Log2(float x) => (float)Math.Log(x, 2);
        public static float Max(float x, float y) => Math.Max(x, y);
        public static float Min(float x, float y) => Math.Min(x, y);
        public static float Pow(float x, float y) => (float)Math.Pow(x, y);
        public static float Round(float x) => (float)Math.Round(x);
        public static float Round(float x, int digits) => (float)Math.Round(x, digits);
        public static float Sin(float x) => (float)Math.Sin(x);
        public static float Tan(float x) => (float)Math.Tan(x);
    }
}

namespace System.Windows.Forms
{
    public enum HighDpiMode { Unaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }
}

namespace WarhoundsModEditor
{
    /// <summary>
    /// Members of newer .NET that net48 and Mono lack and Polyfill does not give, as on .NET.
    /// Lives in the root namespace so its Split wins over Polyfill's, which ignores TrimEntries.
    /// </summary>
    internal static class Compat
    {
        private static readonly ConditionalWeakTable<FolderBrowserDialog, object> DescriptionTitles = new();
        private static readonly ConditionalWeakTable<TextBox, string> Placeholders = new();

        extension(Application)
        {
            /// <summary>Mono has no per-process DPI mode: nothing is changed.</summary>
            public static bool SetHighDpiMode(HighDpiMode mode) => false;
        }

        extension(FolderBrowserDialog dialog)
        {
            public bool UseDescriptionForTitle
            {
                get => DescriptionTitles.TryGetValue(dialog, out _);
                set { DescriptionTitles.Remove(dialog); if (value) DescriptionTitles.Add(dialog, dialog); }
            }
        }

        extension(TextBox box)
        {
            /// <summary>The grey hint shown while the box is empty and has no focus.</summary>
            public string PlaceholderText
            {
                get => Placeholders.TryGetValue(box, out var text) ? text : "";
                set
                {
                    bool first = !Placeholders.TryGetValue(box, out _);
                    Placeholders.Remove(box);
                    Placeholders.Add(box, value ?? "");
                    if (first) { box.GotFocus += (_, _) => ShowPlaceholder(box); box.LostFocus += (_, _) => ShowPlaceholder(box); box.TextChanged += (_, _) => ShowPlaceholder(box); }
                    ShowPlaceholder(box);
                }
            }
        }

        /// <summary>Mono's TextBox paints itself, so the hint is drawn by a label over the empty box.</summary>
        private static void ShowPlaceholder(TextBox box)
        {
            var hint = box.Controls.OfType<Label>().FirstOrDefault(l => l.Name == "placeholder");
            if (hint is null)
            {
                hint = new Label { Name = "placeholder", AutoSize = true, ForeColor = SystemColors.GrayText, BackColor = Color.Transparent, Location = new Point(1, 1), Enabled = false };
                box.Controls.Add(hint);
            }
            hint.Text = box.PlaceholderText;
            hint.Visible = box.Text.Length == 0 && !box.Focused && hint.Text.Length > 0;
        }

        extension(Array)
        {
            public static int MaxLength => 0x7FFFFFC7;
            public static void Clear(Array array) => Array.Clear(array, 0, array.Length);
            public static void Fill<T>(T[] array, T value) { for (int i = 0; i < array.Length; i++) array[i] = value; }
        }

        extension(Environment)
        {
            /// <summary>Milliseconds of a monotonic clock, as a 64-bit count that does not wrap.</summary>
            public static long TickCount64 => System.Diagnostics.Stopwatch.GetTimestamp() / (System.Diagnostics.Stopwatch.Frequency / 1000);
        }

        extension(StringSplitOptions)
        {
            public static StringSplitOptions TrimEntries => (StringSplitOptions)2;
        }

        extension(string text)
        {
            /// <summary>Honours TrimEntries: parts are trimmed before RemoveEmptyEntries looks at them.</summary>
            public string[] Split(char separator, StringSplitOptions options)
            {
                var parts = text.Split([separator], options & StringSplitOptions.RemoveEmptyEntries);
                if ((options & StringSplitOptions.TrimEntries) == 0) return parts;
                var trimmed = parts.Select(p => p.Trim());
                return (options & StringSplitOptions.RemoveEmptyEntries) != 0 ? trimmed.Where(p => p.Length > 0).ToArray() : trimmed.ToArray();
            }
        }

        extension(float)
        {
            public static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
