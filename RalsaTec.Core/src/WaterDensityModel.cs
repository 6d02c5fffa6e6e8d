/*
 * Computes air-saturated water density for 20–40 °C as an air-free density formula plus a small
 * linear air-saturation correction. The version and source constants identify which model produced
 * a value.
 */
namespace RalsaTec.Core;

public static class WaterDensityModel
{
    public const string Version = "nist-glp10-2019-air-saturated-v1";
    public const string Source = "https://www.nist.gov/system/files/documents/2019/05/14/glp-10-purity-water-20190507.pdf";

    public static decimal AtTemperature(decimal temperatureC)
    {
        // Temperatures outside 20–40 °C throw instead of extrapolating.
        if (temperatureC is < 20 or > 40) throw new MeasurementException("WaterTemperatureInvalid");
        var airFreeDensity = 0.999974950m * (1 - (temperatureC - 3.983035m) * (temperatureC - 3.983035m) * (temperatureC + 301.797m) / (522528.9m * (temperatureC + 69.34881m)));
        // At 20 °C the correction is (-4.612 + 2.12) / 1,000,000 = -0.000002492.
        var airSaturationCorrection = (-4.612m + 0.106m * temperatureC) / 1000000m;
        return airFreeDensity + airSaturationCorrection;
    }
}
