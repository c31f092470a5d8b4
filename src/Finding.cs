/*
 * A Finding is one scan result: severity, source, name and detail, plus derived text for its label
 * and indicator column.
 */
namespace FlowMonitor;

public sealed record Finding(Level Level, string Source, string Name, string Detail)
{
    public bool HashMatch { get; init; }
    /// <summary>
    /// Error findings show nothing; otherwise "SHA-256 " is prefixed when HashMatch is set, then
    /// the matched terms, e.g. "SHA-256 a, b".
    /// </summary>
    public string IndicatorWords => Level == Level.Error ? "" : (HashMatch ? "SHA-256 " : "") + string.Join(", ", RustIndicators.MatchedTerms(this));
    public bool IsBrowser { get; init; }
    public string Label => Level switch
    {
        Level.Suspicious => "Подозрительно",
        Level.Critical => "Критично",
        Level.Error => "Ограничение",
        Level.Verified => "Подтверждено",
        _ => "Сведения",
    };
}
