using Newtonsoft.Json.Linq;

namespace WarhoundsModEditor.UI;

/// <summary>
/// Callers must compare against this instance by reference. A null result is different: it means
/// "remove the field".
/// </summary>
public static class DialogResults
{
    // Униформенные диалоги могут вернуть "ничего не меняем" вместо JSON-значения.
    public static readonly JToken Cancelled = new JValue("\0cancelled");
}
