/*
 * Checks the measurement arithmetic and input rules against fixed numbers: the density, gold
 * fraction, karat and equivalent weight that DensityCalculator returns, the warnings and error
 * codes it gives, GoldConverter's fraction bound, the WaterDensityModel temperature window and
 * which texts NumberInput accepts. Each failure case is identified by the Code of the
 * MeasurementException thrown, so these strings must match the codes the Core code uses.
 */
using System.Globalization;
using RalsaTec.Core;

namespace RalsaTec.Tests;

public class CalculationTests
{
    /// <summary>
    /// Test data arrives as strings because decimal cannot be an attribute argument, and parsing
    /// with the invariant culture keeps "0.0000001" independent of the machine's culture.
    /// </summary>
    private static decimal D(string text) => decimal.Parse(text, CultureInfo.InvariantCulture);

    [Fact]
    public void ExampleReadingsGiveDensityGoldContentAndEquivalent()
    {
        // With a = 100 and c − b = 506.25 − 500 = 6.25, the relative density is 100 / 6.25 = 16,
        // and water density 1 leaves the density at 16.
        var result = DensityCalculator.Calculate(new MeasurementInput(100m, 500m, 506.25m, "g", 1m, EstimateAuAg: true));
        Assert.Equal(6.25m, result.Difference);
        Assert.Equal(16m, result.RelativeDensity);
        Assert.Equal(16m, result.Density);
        Assert.Equal(0.7535m, Math.Round(result.GoldFraction!.Value, 4));
        // The asserted values fit karat = 24 × gold fraction: 24 × 0.7535 = 18.084, which rounds
        // to 18.08.
        Assert.Equal(18.08m, Math.Round(result.Karat!.Value, 2));
        Assert.Equal(79.315m, Math.Round(result.EquivalentWeight!.Value, 3));
        Assert.Null(result.Warning);
    }

    [Theory]
    [InlineData(false, "CheckSupport")]
    [InlineData(true, "AlloyOutOfRange")]
    public void LowDensityWarns(bool estimate, string warning)
    {
        // c - b = 9 is at least 80% of a = 10, so the support is suspect; density 1.11 is outside Au-Ag.
        var result = DensityCalculator.Calculate(new MeasurementInput(10m, 0m, 9m, "g", 1m, estimate));
        // The same inputs give a different warning depending on EstimateAuAg, and in both cases no
        // gold fraction or equivalent weight is produced.
        Assert.Equal(warning, result.Warning);
        Assert.Null(result.GoldFraction);
        Assert.Null(result.EquivalentWeight);
    }

    [Fact]
    public void ConversionOffLeavesNoEquivalentWeight()
    {
        // ConvertWeight false still estimates the gold fraction but suppresses only the equivalent
        // weight.
        var result = DensityCalculator.Calculate(new MeasurementInput(100m, 500m, 506.25m, "g", 1m, true, 95m, ConvertWeight: false));
        Assert.NotNull(result.GoldFraction);
        Assert.Null(result.EquivalentWeight);
    }

    /// <summary>
    /// Each row breaks one rule: a blank unit, a dry weight of zero, c equal to b, zero water
    /// density, and a percent above 100. The last row uses decimal.MaxValue divided by a difference
    /// of 0.0000001, which overflows decimal.
    /// </summary>
    [Theory]
    [InlineData("1", "0", "1", " ", "1", "95", "UnitRequired")]
    [InlineData("0", "0", "1", "g", "1", "95", "DryPositive")]
    [InlineData("1", "5", "5", "g", "1", "95", "LoadedGreater")]
    [InlineData("1", "0", "1", "g", "0", "95", "WaterDensityInvalid")]
    [InlineData("1", "0", "1", "g", "1", "100.5", "ConversionPercentInvalid")]
    [InlineData("79228162514264337593543950335", "0", "0.0000001", "g", "1", "95", "NumberOutOfRange")]
    public void InvalidInputsThrowTheirCodes(string a, string b, string c, string unit, string water, string percent, string code)
    {
        var input = new MeasurementInput(D(a), D(b), D(c), unit, D(water), true, D(percent));
        Assert.Equal(code, Assert.Throws<MeasurementException>(() => DensityCalculator.Calculate(input)).Code);
    }

    [Fact]
    public void GoldConverterRejectsFractionOutsideZeroToOne()
    {
        // A fraction of 1.1 lies above the accepted 0 to 1 range.
        Assert.Equal("InvalidGoldFraction", Assert.Throws<MeasurementException>(() => GoldConverter.Convert(10m, 1.1m)).Code);
    }

    [Fact]
    public void WaterDensityFollowsTemperatureWithinTwentyToForty()
    {
        // Both ends are checked just outside the window (19.9 and 40.1), and water at 40 °C must
        // be lighter than at 20 °C.
        Assert.Equal(0.998204m, Math.Round(WaterDensityModel.AtTemperature(20m), 6));
        Assert.True(WaterDensityModel.AtTemperature(40m) < WaterDensityModel.AtTemperature(20m));
        Assert.Equal("WaterTemperatureInvalid", Assert.Throws<MeasurementException>(() => WaterDensityModel.AtTemperature(19.9m)).Code);
        Assert.Equal("WaterTemperatureInvalid", Assert.Throws<MeasurementException>(() => WaterDensityModel.AtTemperature(40.1m)).Code);
    }

    /// <summary>
    /// A comma is read as the decimal point, and a trailing or leading point is allowed. Exponents,
    /// grouping spaces, two separators, empty text and a 41-digit number are refused. A refused
    /// text leaves the value at 0.
    /// </summary>
    [Theory]
    [InlineData("1,5", true, "1.5")]
    [InlineData(" -5. ", true, "-5")]
    [InlineData(".5", true, "0.5")]
    [InlineData("1e3", false, "0")]
    [InlineData("1 000", false, "0")]
    [InlineData("1.000.5", false, "0")]
    [InlineData("", false, "0")]
    [InlineData("12345678901234567890123456789012345678901", false, "0")]
    public void NumberInputAcceptsPlainDecimalsOnly(string text, bool ok, string expected)
    {
        Assert.Equal(ok, NumberInput.TryParse(text, out var value));
        Assert.Equal(D(expected), value);
        // Parse reports a refused text with whatever code the caller passes in, here "InvalidA".
        if (!ok) Assert.Equal("InvalidA", Assert.Throws<MeasurementException>(() => NumberInput.Parse(text, "InvalidA")).Code);
    }
}
