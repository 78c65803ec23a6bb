/*
 * Describes a preview request and its resulting frame, and runs editor rendering on one background
 * thread. Submit keeps only the newest request; the worker loop takes it, calls Render, and raises
 * FrameReady with the frame, or with an error frame built from any exception. Render resolves the
 * config's sourceFbx through the AssetResolver, reloads the model only when that file's path, size
 * or write time changes, builds materials for the chosen tier and colour, and rasterises with the
 * SoftwareRenderer. Render can also be called directly, as the command-line tools do.
 */
using WarhoundsModEditor.Core;

namespace WarhoundsModEditor.Preview;

/// <summary>Запрос превью: конфиг одежды и в нём сами выборы — тиры и цвета по ключу,
/// слот, который следует подсветить, и параметры изображения.</summary>
public sealed class PreviewRequest
{
    /// <summary>
    /// Null makes Render return a prompt frame without pixels.
    /// </summary>
    public Newtonsoft.Json.Linq.JObject? Config;
    public RenderSettings Settings = new();
    /// <summary>
    /// Used only when HighlightSlot is true; otherwise -1 goes to MaterialBuilder.
    /// </summary>
    public int Slot;
    public bool HighlightSlot;
    /// <summary>
    /// A null TierKey means base values with no overrides; ColorKey is passed alongside it.
    /// </summary>
    public string? TierKey;
    public string? ColorKey;
}

/// <summary>Готовый кадр превью: пиксели ARGB и пометка о том, что показана ошибка.</summary>
public sealed class PreviewFrame
{
    public int Width;
    public int Height;
    /// <summary>
    /// Null when no image was produced; otherwise Width×Height ARGB values from the renderer.
    /// </summary>
    public int[]? Pixels;
    /// <summary>
    /// Also set when a render succeeded with warnings, so Pixels can be present while IsError is
    /// true.
    /// </summary>
    public bool IsError;
    public bool HighQuality;
    public string Message = "";
}

/// <summary>Превью в редакторе: модель грузится однажды, запросы идут в фоновый поток,
/// и свежий запрос заменяет устаревший — тем, кого игнорируют, кадр не возвращается.</summary>
public sealed class PreviewEngine : IDisposable
{
    private readonly object sync = new();
    private readonly System.Threading.ManualResetEventSlim wake = new(false);
    private readonly SoftwareRenderer renderer = new();
    private readonly AssetResolver resolver;
    private readonly TextureStore textures;
    private readonly System.Threading.Thread worker;
    /// <summary>
    /// Only the newest request is held; each Submit overwrites it under the lock.
    /// </summary>
    private PreviewRequest? pending;
    private bool disposed;
    /// <summary>
    /// Path and size|write-time stamp of the last model file tried, with the loaded model or its
    /// load error; Render compares against these to skip reloading.
    /// </summary>
    private string? modelPath;
    private string? modelStamp;
    private PreviewModel? model;
    private string? modelError;

    public event Action<PreviewFrame>? FrameReady;

    public PreviewEngine(AssetResolver resolver)
    {
        this.resolver = resolver;
        textures = new TextureStore(resolver);
        worker = new System.Threading.Thread(Loop) { IsBackground = true, Name = "ClothesPreview" };
        worker.Start();
    }

    /// <summary>Заявка: считается только свежая, и только одна — без них очередь убегает от окна.</summary>
    public void Submit(PreviewRequest request)
    {
        lock (sync) pending = request;
        // The request is stored before the event is set, so the worker finds it once it wakes.
        wake.Set();
    }

    private void Loop()
    {
        while (!disposed)
        {
            // Reset comes before pending is read, so a Submit arriving after the read sets the
            // event again and the next Wait returns at once; a signal set between Wait and Reset
            // is cleared, but its request is still taken by the read below.
            wake.Wait();
            wake.Reset();
            PreviewRequest? request;
            lock (sync)
            {
                request = pending;
                pending = null;
            }
            // Dispose sets disposed and wakes the loop, so it exits here without rendering.
            if (request == null || disposed) continue;
            PreviewFrame frame;
            try { frame = Render(request); }
            catch (Exception ex)
            {
                frame = new PreviewFrame
                {
                    Width = request.Settings.Width, Height = request.Settings.Height, IsError = true,
                    Message = Loc.F($"Превью не получилось: {ex.Message}")
                };
            }
            // Handlers run on the worker thread.
            if (!disposed) FrameReady?.Invoke(frame);
        }
    }

    public PreviewFrame Render(PreviewRequest request)
    {
        var settings = request.Settings;
        // HighQuality reflects a supersample factor above 1.
        var frame = new PreviewFrame { Width = settings.Width, Height = settings.Height, HighQuality = settings.Supersample > 1 };
        var config = request.Config;
        if (config == null)
        {
            frame.Message = Loc.T("Выберите конфиг одежды в дереве слева");
            return frame;
        }
        string sourceFbx = (string?)config["sourceFbx"] ?? "";
        string? modelPath = resolver.Resolve(sourceFbx);
        if (modelPath == null)
        {
            frame.IsError = true;
            frame.Message = sourceFbx.Length == 0 ? Loc.T("В конфиге не задан sourceFbx")
                : Loc.F($"Файл модели не найден: {sourceFbx}. Файл мода превью ищет от папки Mods («папка_мода/…»), ассет игры — в проекте Unity (Assets рядом с StreamingAssets).");
            return frame;
        }
        // Модель перечитывается только когда файл изменился (размер или время записи).
        var info = new FileInfo(modelPath);
        // E.g. a 2048-byte file gives "2048|" followed by its write-time ticks; any change in size
        // or write time forces a reload.
        string stamp = $"{info.Length}|{info.LastWriteTimeUtc.Ticks}";
        if (modelPath != this.modelPath || modelStamp != stamp)
        {
            this.modelPath = modelPath;
            modelStamp = stamp;
            model = null;
            modelError = null;
            // A failed load leaves model null and stores the message, which is reused until the
            // file's stamp changes, so an unreadable file is not parsed again on every request.
            try { model = PreviewModel.Load(modelPath); }
            catch (Exception ex) { modelError = Loc.F($"Модель {sourceFbx} не открылась: {ex.Message}"); }
        }
        if (model == null)
        {
            frame.IsError = true;
            frame.Message = modelError ?? "";
            return frame;
        }

        var warnings = new List<string>();
        int configSlots = ClothesTextures.MaterialCount(config);
        // A mismatch still renders; it only adds a warning.
        if (configSlots != model.SlotCount)
            warnings.Add(Loc.F($"в FBX материалов {model.SlotCount}, а в конфиге слотов {configSlots}: слоты могут не совпадать"));
        // Highlighting passes the requested slot, -1 for none; MaterialBuilder may append further
        // warnings.
        var materials = MaterialBuilder.Build(config, request.TierKey, request.ColorKey, model.SlotCount, textures,
            request.HighlightSlot ? request.Slot : -1, warnings);
        frame.Pixels = renderer.Render(model, materials, settings);
        string tier = request.TierKey != null ? Loc.F($"Подмена: тир {request.TierKey}, цвет {request.ColorKey}") : Loc.T("Базовые значения, без подмен");
        // Only the first three warnings go into the message.
        frame.Message = Loc.F($"{tier}. Слотов {model.SlotCount}, треугольников {model.TriangleCount}.")
            + (warnings.Count > 0 ? " " + string.Join("; ", warnings.Take(3)) : "");
        frame.IsError = warnings.Count > 0;
        return frame;
    }

    public void Dispose()
    {
        disposed = true;
        wake.Set();
    }
}
