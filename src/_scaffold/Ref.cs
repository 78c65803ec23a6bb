// TEMPORARY scaffold (issue 3): signatures only; replaced by Core/ReferenceIndex.cs and Core/Validator.cs.
namespace WarhoundsModEditor.Core;

public sealed class ReferenceIndex
{
    public Dictionary<string, HashSet<string>> Sources { get; } = new();
    public void Rebuild(Workspace workspace) { }
}

public sealed class ValidationIssue
{
    public string Config { get; set; } = "";
    public string Group { get; set; } = "";
    public string Entry { get; set; } = "";
    public IssueSeverity Severity { get; set; }
    public string Message { get; set; } = "";
}

public static class Validator
{
    public static List<ValidationIssue> Run(Workspace workspace, IEnumerable<ConfigDocument> documents, bool includeOpen) => new();
}
