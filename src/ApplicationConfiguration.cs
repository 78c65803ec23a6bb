/*
 * Configures WinForms rendering and DPI handling once per process, before the editor creates any
 * window.
 */
using System.Windows.Forms;

namespace WarhoundsModEditor;

/// <summary>Минимальная замена сгенерированного SDK-стаба ApplicationConfiguration.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // SystemAware scales by the system DPI read at startup.
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}
