/*
 * Supplies small square texture thumbnails to a picker without blocking the caller. Get returns
 * whatever image is cached right away, possibly null, and queues a decode when the resolved file's
 * stamp has changed. Up to Workers background tasks take items from the shared queue through
 * TextureStore.LoadThumbnail, store the result and raise Loaded. Loaded is posted to the
 * SynchronizationContext captured at construction when there is one. File checks for a path are
 * limited to one per RecheckMilliseconds. cache, queue and running are accessed only under gate.
 */
using System.Drawing;

namespace WarhoundsModEditor.Preview;

/// <summary>Мини-превью текстур для окна выбора: декод в фоне, список не теряет кадры.</summary>
public sealed class TextureThumbnails(AssetResolver resolver)
{
    public const int ImageSize = 128;
    private const long RecheckMilliseconds = 3000;   // не спрашивать ФС каждый раз, только по таймеру
    private const int Workers = 2;                   // декод в два потока: список не должен тормозить редактор

    private static Bitmap? placeholder;
    public static Bitmap Placeholder
    {
        get
        {
            // The placeholder is created on first use, filled mid-gray and shared by all
            // instances. It is created without a lock.
            if (placeholder == null)
            {
                placeholder = new Bitmap(ImageSize, ImageSize, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                using var g = Graphics.FromImage(placeholder);
                g.Clear(Color.FromArgb(128, 128, 128));
            }
            return placeholder;
        }
    }

    private readonly SynchronizationContext? context = SynchronizationContext.Current;
    private readonly object gate = new();
    private readonly Dictionary<string, Entry> cache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Queue<(string Path, string File, string Stamp)> queue = new();
    private int running;

    public event Action? Loaded;

    public Bitmap? Get(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        lock (gate)
        {
            if (!cache.TryGetValue(path, out var entry)) cache[path] = entry = new Entry();
            long now = Environment.TickCount64;
            // While a load is pending, or within 3 s of the last check, the cached image is
            // returned without touching the file system. Checked == 0 marks a path that was never
            // checked.
            if (entry.Loading || (entry.Checked != 0 && now - entry.Checked <= RecheckMilliseconds)) return entry.Image;
            entry.Checked = now;
            string? file = resolver.Resolve(path);
            if (file == null)
            {
                // Clearing the stamp makes the file load again once it resolves again.
                entry.Stamp = "";
                entry.Image = null;
                return null;
            }
            var info = new FileInfo(file);
            string stamp = $"{file}|{info.Length}|{info.LastWriteTimeUtc.Ticks}";
            if (stamp == entry.Stamp) return entry.Image;
            entry.Loading = true;
            queue.Enqueue((path, file, stamp));
            StartWorkers();
            return entry.Image;
        }
    }

    private void StartWorkers()
    {
        // running is raised here under gate and lowered by a worker only when it finds the queue
        // empty under the same lock. This way no item is left queued with no worker to take it.
        while (running < Workers && queue.Count > 0)
        {
            running++;
            _ = Task.Run(Work);
        }
    }

    private void Work()
    {
        for (; ; )
        {
            (string Path, string File, string Stamp) item;
            lock (gate)
            {
                if (queue.Count == 0) { running--; return; }
                item = queue.Dequeue();
            }
            Bitmap? image = null;
            try { image = TextureStore.LoadThumbnail(item.File, ImageSize); }
            catch (Exception) { /* битый файл: превью остаётся пустым */ }
            lock (gate)
            {
                // The entry exists because Get created it before queuing, and entries are never
                // removed.
                var record = cache[item.Path];
                record.Loading = false;
                // A failed decode stores null under the new stamp, so it is not retried until the
                // file changes.
                record.Stamp = item.Stamp;
                record.Image = image;
            }
            if (context != null) context.Post(_ => Loaded?.Invoke(), null);
            else Loaded?.Invoke();
        }
    }

    private sealed class Entry
    {
        public string Stamp = "";
        public Bitmap? Image;
        public bool Loading;
        public long Checked;
    }
}
