/*
 * Chooses a run mode from the first argument and exits with the chosen handler's integer code. The
 * self-test, rig and preview modes return before any WinForms setup. The UI test mode gets that
 * setup but no settings load. With no recognized mode, the interface language comes from saved
 * settings and the editor window runs until it closes, then returns 0.
 */
using System;
using System.Windows.Forms;

namespace WarhoundsModEditor;

/// <summary>
/// Warhounds Mod Editor — точка входа: окно редактора или консольные режимы.
/// </summary>
internal static class Program
{
    /// <summary>--selftest &lt;путь к tools&gt; [&lt;путь к игре&gt;] [&lt;путь к логу&gt;]: прогнать проверку ядра без окна.</summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // Each mode checks the argument count before indexing, so a flag with too few arguments
        // falls through to the editor window.
        if (args.Length >= 2 && args[0] == "--selftest")
        {
            // The log path is optional; without a fourth argument the log goes to the user's temp
            // folder.
            string logPath = args.Length >= 4
                ? args[3]
                : System.IO.Path.Combine(System.IO.Path.GetTempPath(), "WarhoundsModEditor.selftest.txt");
            return Core.SelfTest.Run(args[1], args.Length >= 3 ? args[2] : null, logPath);
        }

        // rig-инструменты
        if (args.Length >= 5 && args[0] == "--rig-extract")
            return Rig.RigCli.Extract(args);
        if (args.Length >= 4 && args[0] == "--prepare-fbx")
            return Rig.RigCli.Prepare(args);
        if (args.Length >= 3 && args[0] == "--rig-template")
            return Rig.RigCli.Template(args);
        if (args.Length >= 3 && args[0] == "--rig-matrix")
            return Rig.RigCli.Matrix(args);
        if (args.Length >= 2 && args[0] == "--fbx-info")
            return Rig.RigCli.Info(args);

        // превью без окна
        if (args.Length >= 3 && args[0] == "--previewtest")
        {
            // Preview modes pin Russian instead of reading settings, so their output does not
            // depend on the user's choice.
            Core.Loc.SetLanguage(Core.Loc.Russian);
            return Preview.PreviewCli.RunAll(args);
        }
        if (args.Length >= 4 && args[0] == "--preview")
        {
            Core.Loc.SetLanguage(Core.Loc.Russian);
            return Preview.PreviewCli.Run(args);
        }

        // The WinForms defaults must be set before the first form is created, so this runs ahead
        // of both the UI test and the main window.
        ApplicationConfiguration.Initialize();
        if (args.Length >= 4 && args[0] == "--uitest")
        {
            // An optional fifth argument overrides the language, otherwise Russian.
            Core.Loc.SetLanguage(args.Length >= 5 ? args[4] : Core.Loc.Russian);
            return UI.UiTest.Run(args[1], args[2], args[3]);
        }

        string lang = UI.AppSettings.Load().UiLanguage;          // язык интерфейса — выбирают в редакторе
        // An empty saved value means the system language.
        Core.Loc.SetLanguage(string.IsNullOrEmpty(lang) ? Core.Loc.SystemDefault : lang);
        Application.Run(new UI.MainForm());
        return 0;
    }
}
