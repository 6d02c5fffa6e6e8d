/*
 * Runs RegionalWeatherService against an HttpListener on a free loopback port that answers both
 * the geocoder and the forecast path. Each request's path and unescaped query is recorded, so the
 * tests can check the exact sequence of requests, the fallback that drops leading address parts,
 * the coordinate rounding and the cache. The geocoder answers only a query of the city part alone.
 * The forecast offers three entries around now, and one switchable status code turns every answer
 * into a failure.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using RalsaTec.Core;
using RalsaTec.Infrastructure;

namespace RalsaTec.Tests;

/// <summary>
/// Answers on loopback as Photon and MET Norway do; CreateDefault is pointed at it through the
/// environment variables.
/// </summary>
public sealed class WeatherTests : IDisposable
{
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Filled from the listener's background task and read by the tests, so writes are locked.
    /// </summary>
    private readonly List<string> _requests = [];
    /// <summary>
    /// Applied to every response; a test sets it to 503 to make the service's requests fail.
    /// </summary>
    private int _status = 200;

    public WeatherTests()
    {
        // HttpListener needs an explicit port, so a TcpListener on port 0 finds a free one and is
        // stopped before the prefix is registered.
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/"; probe.Stop();
        _listener.Prefixes.Add(url); _listener.Start();
        // "geo" without a trailing slash and "met/" with one give the same request paths, because
        // the service trims the trailing slash.
        Environment.SetEnvironmentVariable("RALSATEC_GEOCODER_URL", url + "geo");
        Environment.SetEnvironmentVariable("RALSATEC_WEATHER_URL", url + "met/");
        _ = Task.Run(async () => { while (_listener.IsListening) Answer(await _listener.GetContextAsync()); });
    }

    public void Dispose() => _listener.Close();

    private void Answer(HttpListenerContext context)
    {
        // Unescaped so the recorded queries compare directly with the Vietnamese address text.
        var query = Uri.UnescapeDataString(context.Request.Url!.Query);
        lock (_requests) _requests.Add(context.Request.Url.AbsolutePath + query);
        var now = DateTimeOffset.UtcNow;
        // Builds one timeseries entry by text replacement, with the time offset from now and
        // formatted to whole seconds in UTC.
        string Entry(TimeSpan offset, string celsius) => """{"time":"T","data":{"instant":{"details":{"air_temperature":C}}}}""".Replace("T", (now + offset).ToString("yyyy-MM-ddTHH:mm:ssZ")).Replace("C", celsius);
        // Only a query that starts with the bare city part matches. The forecast entries sit at −2
        // h, +10 min and +3 h, so the +10 min entry (31.4) is the nearest to now.
        var body = context.Request.Url.AbsolutePath == "/geo/api"
            ? query.StartsWith("?q=TP. Hồ Chí Minh&")
                ? """{"type":"FeatureCollection","features":[{"type":"Feature","geometry":{"type":"Point","coordinates":[106.70098765,10.77689]},"properties":{"name":"Thành phố Hồ Chí Minh","country":"Việt Nam"}}]}"""
                : """{"type":"FeatureCollection","features":[]}"""
            : """{"properties":{"timeseries":[E]}}""".Replace("E", string.Join(",", Entry(TimeSpan.FromHours(-2), "25.1"), Entry(TimeSpan.FromMinutes(10), "31.4"), Entry(TimeSpan.FromHours(3), "28")));
        context.Response.StatusCode = _status;
        context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(body));
        context.Response.Close();
    }

    [Fact]
    public async Task CompanyAddressGivesNearestForecastAndIsCached()
    {
        var service = RegionalWeatherService.CreateDefault();
        // The surrounding spaces are trimmed. The first two queries find nothing, and the third,
        // "TP. Hồ Chí Minh" alone, matches.
        var weather = await service.GetAsync(" Phường Bến Nghé, Quận 1, TP. Hồ Chí Minh ");
        Assert.Equal(31.4m, weather.TemperatureC);
        // Only name and country exist in the fake properties, so the location joins just those
        // two.
        Assert.Equal("Thành phố Hồ Chí Minh, Việt Nam", weather.Location);
        // The 8–11 minute window allows for the whole-second time format and the time the test
        // takes.
        Assert.InRange(weather.ForecastAt - DateTimeOffset.UtcNow, TimeSpan.FromMinutes(8), TimeSpan.FromMinutes(11));
        Assert.InRange(DateTimeOffset.UtcNow - weather.RetrievedAt, TimeSpan.Zero, TimeSpan.FromMinutes(1));
        // The coordinates are rounded to 4 places: 10.77689 becomes 10.7769, and 106.70098765
        // becomes 106.7010 with its trailing zero kept.
        Assert.Equal(new[] { "/geo/api?q=Phường Bến Nghé, Quận 1, TP. Hồ Chí Minh&limit=1", "/geo/api?q=Quận 1, TP. Hồ Chí Minh&limit=1", "/geo/api?q=TP. Hồ Chí Minh&limit=1", "/met/weatherapi/locationforecast/2.0/compact?lat=10.7769&lon=106.7010" }, _requests);
        // The same address without spaces hits the cache, returning the very same object and
        // making no new request.
        Assert.Same(weather, await service.GetAsync("Phường Bến Nghé, Quận 1, TP. Hồ Chí Minh"));
        Assert.Equal(4, _requests.Count);
    }

    [Fact]
    public async Task UnknownAddressIsNotFoundAndServerErrorsPropagate()
    {
        var service = RegionalWeatherService.CreateDefault();
        // Both comma parts are tried and fail, and no forecast request follows.
        Assert.Equal("CompanyLocationNotFound", (await Assert.ThrowsAsync<MeasurementException>(() => service.GetAsync("Nowhere, Atlantis"))).Code);
        Assert.Equal(2, _requests.Count);
        _status = 503;
        // With status 503, GetStringAsync throws HttpRequestException, and the service lets it
        // propagate.
        await Assert.ThrowsAsync<HttpRequestException>(() => service.GetAsync("TP. Hồ Chí Minh"));
    }
}
