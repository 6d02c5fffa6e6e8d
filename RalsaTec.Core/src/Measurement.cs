/*
 * Turns three weighings into relative density and density, and optionally into an Au/Ag gold
 * fraction, karat value and equivalent-gold weight. NumberInput turns text into decimals, and
 * DensityCalculator.Calculate checks a MeasurementInput before computing. Calculate calls
 * GoldConverter.Convert only when a gold fraction exists and ConvertWeight is set. Failures
 * surface as MeasurementException with a short code.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Text.Json.Serialization;

namespace RalsaTec.Core;

/// <summary>
/// The code is also passed as the exception message.
/// </summary>
public sealed class MeasurementException(string code) : Exception(code) { public string Code { get; } = code; }

public static partial class NumberInput
{
    /// <summary>
    /// Accepts an optional sign and digits with an optional '.' or ',' fraction, as in "1," or
    /// ",5"; exponents and grouping separators fail.
    /// </summary>
    [GeneratedRegex(@"^[+-]?(?:\d+(?:[.,]\d*)?|[.,]\d+)$", RegexOptions.CultureInvariant)]
    private static partial Regex Syntax();
    public static bool TryParse(string? text, out decimal value)
    {
        var trimmed = text?.Trim() ?? ""; value = 0;
        // A comma becomes a dot so both separators parse under the invariant culture; on any
        // failure value stays 0.
        return trimmed.Length is > 0 and <= 40 && Syntax().IsMatch(trimmed) && decimal.TryParse(trimmed.Replace(',', '.'), NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value);
    }
    public static decimal Parse(string? text, string errorCode) => TryParse(text, out var value) ? value : throw new MeasurementException(errorCode);
}

public sealed record MeasurementInput(decimal DryWeight, decimal SuspendedWeight, decimal LoadedWeight, string Unit, decimal WaterDensity = 1m, bool EstimateAuAg = false, decimal ConversionPercent = 95m, bool ConvertWeight = true)
{
    public decimal? WaterTemperatureC { get; init; }
    public string WaterDensitySource { get; init; } = "manual-or-approximate";
    public string WaterTemperatureSource { get; init; } = "unspecified";
}

/// <summary>
/// The equivalent weight is written to JSON as "Equivalent95" whatever ConversionPercent was used.
/// </summary>
public sealed record MeasurementResult(decimal Difference, decimal RelativeDensity, decimal Density, decimal? GoldFraction, decimal? Karat, [property: JsonPropertyName("Equivalent95")] decimal? EquivalentWeight, string? Warning)
{
    public const string FormulaVersion = "external-mesh-abc-v2";
    public const string ConversionVersion = "equivalent-gold-target-v2";
}

/// <summary>
/// External-mesh ABC method:
/// Difference = LoadedWeight - SuspendedWeight; RelativeDensity = DryWeight / Difference;
/// Density = WaterDensity × RelativeDensity.
/// </summary>
public static class DensityCalculator
{
    public const decimal SilverDensity = 10.49m, GoldDensity = 19.32m;

    public static MeasurementResult Calculate(MeasurementInput input)
    {
        if (string.IsNullOrWhiteSpace(input.Unit)) throw new MeasurementException("UnitRequired");
        if (input.DryWeight <= 0) throw new MeasurementException("DryPositive");
        // Keeps the difference positive, so the later division has a non-zero divisor.
        if (input.LoadedWeight <= input.SuspendedWeight) throw new MeasurementException("LoadedGreater");
        if (input.WaterDensity is <= 0 or > 2) throw new MeasurementException("WaterDensityInvalid");
        if (input.ConversionPercent is <= 0 or > 100) throw new MeasurementException("ConversionPercentInvalid");
        try {
        var difference = input.LoadedWeight - input.SuspendedWeight;
        var relative = input.DryWeight / difference;
        var density = input.WaterDensity * relative;
        decimal? fraction = null; string? warning = null;
        // Triggers when relative density is at most 1.25; for example dry 10 and difference 8 give
        // exactly 1.25. An AlloyOutOfRange result below replaces this warning.
        if (difference >= input.DryWeight * 0.8m) warning = "CheckSupport";
        // The constant 8.83 is GoldDensity minus SilverDensity, so density 10.49 gives fraction 0
        // and density 19.32 gives 19.32×8.83/(19.32×8.83) = 1.
        if (input.EstimateAuAg)
        {
            // Au/Ag alloy model: gold mass fraction between silver 10.49 and gold 19.32 g/cm³.
            if (density is < SilverDensity or > GoldDensity) warning = "AlloyOutOfRange";
            else fraction = GoldDensity * (density - SilverDensity) / (density * 8.83m);
        }
        // Karat scales the fraction to 24; for example 0.75 gives 18.
        var karat = fraction.HasValue ? fraction.Value * 24m : (decimal?)null;
        // For example, dry 10, fraction 0.75 and 95 percent give 7.5 / 0.95 ≈ 7.8947.
        var equivalent = karat.HasValue && input.ConvertWeight ? GoldConverter.Convert(input.DryWeight, fraction!.Value, input.ConversionPercent) : (decimal?)null;
        return new(difference, relative, density, fraction, karat, equivalent, warning);
        } catch (OverflowException) { throw new MeasurementException("NumberOutOfRange"); } catch (DivideByZeroException) { throw new MeasurementException("NumberOutOfRange"); }
    }
}

public static class GoldConverter
{
    /// <summary>Equivalent-gold-target formula: alloy mass × alloy fraction / target fraction.</summary>
    public static decimal Convert(decimal dryWeight, decimal goldFraction, decimal targetPercent = 95m)
    {
        // The fraction must lie within 0 to 1 inclusive.
        if (dryWeight <= 0 || goldFraction is < 0 or > 1) throw new MeasurementException("InvalidGoldFraction");
        if (targetPercent is <= 0 or > 100) throw new MeasurementException("ConversionPercentInvalid");
        return dryWeight * goldFraction / (targetPercent / 100m);
    }
}
/// <summary>
/// Fixes the target at 95 percent.
/// </summary>
public static class Gold95Converter
{
    public static decimal Convert(decimal dryWeight, decimal goldFraction) =>
        GoldConverter.Convert(dryWeight, goldFraction, 95m);
}
