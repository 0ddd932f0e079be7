/*
 * One result of a health analysis: its severity, the area it concerns, a title, what was measured
 * and what to do about it. The levels rise from Correct to Risk, so sorting findings by Severity
 * in descending order puts the risks first.
 */
namespace LanveZa.BridaLio.Services;

public enum HealthLevel
{
    Correct,
    Recommendation,
    Attention,
    Risk
}

public sealed class HealthFinding
{
    public HealthFinding(HealthLevel level, string area, string title, string explanation, string recommendation)
    {
        Severity = level;
        Area = area;
        Title = title;
        Explanation = explanation;
        Recommendation = recommendation;
    }

    public HealthLevel Severity { get; }
    public string Area { get; }
    public string Title { get; }
    public string Explanation { get; }
    public string Recommendation { get; }

    /// <summary>
    /// The line the health list shows for the finding, marked by severity: ✖ risk, ! attention,
    /// • recommendation, ✓ correct.
    /// </summary>
    public override string ToString()
    {
        var mark = Severity switch { HealthLevel.Risk => "✖", HealthLevel.Attention => "!", HealthLevel.Recommendation => "•", _ => "✓" };
        return $"{mark} {Area} — {Title}. {Explanation} {Recommendation}";
    }
}
