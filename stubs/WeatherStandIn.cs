// Stand-in for two outside servers this machine cannot reach: the Photon geocoder (OpenStreetMap)
// and MET Norway's Locationforecast 2.0. It answers the two requests RegionalWeatherService makes,
// in the same shapes, from a small table of Vietnamese places and a temperature computed from the
// latitude and hour asked for. Not the real services.
// Run: dotnet run stubs/WeatherStandIn.cs -- <port>   (listens on 127.0.0.1 only)
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

var port = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 8085;
Place[] places =
[
    new("Hà Nội", null, "Hà Nội", 21.0285, 105.8542),
    new("TP. Hồ Chí Minh", null, "TP. Hồ Chí Minh", 10.7769, 106.7009),
    new("Đà Nẵng", null, "Đà Nẵng", 16.0544, 108.2022),
    new("Cần Thơ", null, "Cần Thơ", 10.0452, 105.7469),
    new("Hải Phòng", null, "Hải Phòng", 20.8449, 106.6881),
    new("Huế", null, "Huế", 16.4637, 107.5909),
    new("Quận 1", null, "TP. Hồ Chí Minh", 10.7756, 106.7019),
    new("Quận Hoàn Kiếm", null, "Hà Nội", 21.0288, 105.8525),
    new("Quận Ninh Kiều", null, "Cần Thơ", 10.0341, 105.7852),
    new("Nha Trang", null, "Khánh Hòa", 12.2388, 109.1967),
    new("Phường Hải Châu", "Quận Hải Châu", "Đà Nẵng", 16.0678, 108.2208),
];

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Weather and geocoding stand-in on http://127.0.0.1:{port}");
while (true)
{
    var context = await listener.GetContextAsync();
    var query = context.Request.QueryString;
    JsonNode? body = context.Request.Url!.AbsolutePath switch
    {
        "/api" => Geocode(query["q"] ?? ""),
        "/weatherapi/locationforecast/2.0/compact" when double.TryParse(query["lat"], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat) && double.TryParse(query["lon"], NumberStyles.Float, CultureInfo.InvariantCulture, out var lon) => Forecast(lat, lon),
        _ => null
    };
    Console.WriteLine($"{context.Request.HttpMethod} {Uri.UnescapeDataString(context.Request.Url.PathAndQuery)} -> {(body is null ? 404 : 200)}");
    context.Response.StatusCode = body is null ? 404 : 200;
    context.Response.ContentType = "application/json";
    if (body is not null) context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(body.ToJsonString()));
    context.Response.Close();
}

// A place matches when every comma part of the query names it, its district or its province/city.
JsonNode Geocode(string q)
{
    var parts = q.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
    var place = places.FirstOrDefault(p => parts.Length > 0 && parts.All(part => new[] { p.Name, p.District, p.State }.Contains(part, StringComparer.OrdinalIgnoreCase)));
    var features = new JsonArray();
    if (place is not null)
    {
        var properties = new JsonObject { ["name"] = place.Name, ["state"] = place.State, ["country"] = "Việt Nam" };
        if (place.District is not null) properties["district"] = place.District;
        features.Add((JsonNode)new JsonObject { ["type"] = "Feature", ["geometry"] = new JsonObject { ["type"] = "Point", ["coordinates"] = new JsonArray(place.Lon, place.Lat) }, ["properties"] = properties });
    }
    return new JsonObject { ["type"] = "FeatureCollection", ["features"] = features };
}

// Hourly entries for the next 24 hours: cooler further north, warmest at 14:00 local solar time.
JsonNode Forecast(double lat, double lon)
{
    var hour = DateTimeOffset.UtcNow;
    hour = new DateTimeOffset(hour.Year, hour.Month, hour.Day, hour.Hour, 0, 0, TimeSpan.Zero);
    var series = new JsonArray();
    for (var i = 0; i < 24; i++)
    {
        var time = hour.AddHours(i);
        var solarHour = (time.Hour + lon / 15 + 24) % 24;
        var celsius = Math.Round(33 - 0.45 * (Math.Abs(lat) - 10) + 4 * Math.Cos(2 * Math.PI * (solarHour - 14) / 24), 1);
        series.Add((JsonNode)new JsonObject { ["time"] = time.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture), ["data"] = new JsonObject { ["instant"] = new JsonObject { ["details"] = new JsonObject { ["air_temperature"] = celsius } } } });
    }
    return new JsonObject { ["type"] = "Feature", ["properties"] = new JsonObject { ["timeseries"] = series } };
}

record Place(string Name, string? District, string State, double Lat, double Lon);
