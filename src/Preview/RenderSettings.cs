/*
 * Holds preview snapshot options: image size, supersample factor, yaw, pitch, zoom, pan offsets
 * and light value.
 */
namespace WarhoundsModEditor.Preview;

/// <summary>
/// Настройки снимка превью.
/// </summary>
public sealed class RenderSettings
{
    public int Width = 400;
    public int Height = 400;
    public int Supersample = 1;
    public float Yaw = 30f;
    public float Pitch = 12f;
    public float Zoom = 1f;
    public float PanX, PanY;
    public float Light = 1f;
}
