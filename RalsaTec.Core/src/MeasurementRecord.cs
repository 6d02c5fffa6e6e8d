/*
 * Bundles one measurement's input, result and company profile with up to three pieces of reading
 * evidence and version stamps; identifiers, receipt number and timestamps default at construction
 * unless set.
 */
using System.Globalization;

namespace RalsaTec.Core;

public sealed record ReadingEvidence(
    string Source,
    string Unit,
    DateTimeOffset CapturedAt,
    string? RawFrame = null,
    bool? Stable = null,
    string? ConnectionId = null,
    string? ProfileJson = null,
    string? Resolution = null);

public sealed record MeasurementRecord
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// AQ-, local time as yyyyMMdd-HHmmss under invariant culture, a dash, then four uppercase hex
    /// characters from a fresh GUID.
    /// </summary>
    public string ReceiptNumber { get; init; } = "AQ-" + DateTimeOffset.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N")[..4].ToUpperInvariant();
    public string SampleCode { get; init; } = "";
    public string Notes { get; init; } = "";
    public DateTimeOffset MeasuredAt { get; init; } = DateTimeOffset.Now;
    /// <summary>
    /// Required: initializers must set Input, Result and Company.
    /// </summary>
    public required MeasurementInput Input { get; init; }
    public required MeasurementResult Result { get; init; }
    public required CompanyProfile Company { get; init; }
    public ReadingEvidence? EvidenceA { get; init; }
    public ReadingEvidence? EvidenceB { get; init; }
    public ReadingEvidence? EvidenceC { get; init; }
    public string BaselinePairId { get; init; } = Guid.NewGuid().ToString("N");
    public string CalculationVersion { get; init; } = MeasurementResult.FormulaVersion;
    public string ConversionVersion { get; init; } = MeasurementResult.ConversionVersion;
    public string AppVersion { get; init; } = typeof(MeasurementRecord).Assembly.GetName().Version?.ToString() ?? "1.0.0.0";
}
