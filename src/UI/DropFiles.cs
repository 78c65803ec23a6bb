namespace WarhoundsModEditor.UI;

/// <summary>Приём файла, брошенного из проводника на поле.</summary>
public static class DropFiles
{
    /// <summary>
    /// Copy is offered only while canDrop() holds and a file is dragged; canDrop is checked again
    /// at the drop, and onDrop gets the first file's path.
    /// </summary>
    public static void Enable(Control control, Func<bool> canDrop, Action<string> onDrop)
    {
        control.AllowDrop = true;
        control.DragEnter += (_, e) =>
            e.Effect = canDrop() && First(e.Data) != null ? DragDropEffects.Copy : DragDropEffects.None;
        control.DragDrop += (_, e) =>
        {
            string? file = First(e.Data);
            if (file != null && canDrop()) onDrop(file);
        };
    }

    /// <summary>Путь первого брошенного файла или null.</summary>
    public static string? First(IDataObject? data) =>
        data?.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } files ? files[0] : null;
}
