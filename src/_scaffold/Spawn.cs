// TEMPORARY scaffold (issue 7): signatures only; replaced by UI/SpawnPanel.cs.
using Newtonsoft.Json.Linq;
using WarhoundsModEditor.Core;
namespace WarhoundsModEditor.UI;

public sealed class SpawnPanel : UserControl
{
    public SpawnPanel(Workspace workspace) { }
    public event Action? Changed;
    public event Action<string, string>? Navigate;
    public static bool Supports(string configName) => false;
    public void ShowEntry(ConfigDocument document, ConfigEntry? entry, bool readOnly) { Changed?.Invoke(); Navigate?.Invoke("", ""); }
    public static string RuleTitle(JObject rule) => "";
}
