using System.Text.Json;
using RalsaTec.Core;
namespace RalsaTec.Infrastructure;
public sealed record RegionalWeather(decimal TemperatureC, string Location, DateTimeOffset ForecastAt, DateTimeOffset RetrievedAt);
/// <summary>
/// Photon (OpenStreetMap) finds the company address, MET Norway Locationforecast 2.0 gives the air
/// temperature nearest to now. Errors propagate as thrown; an address nothing matches throws
/// CompanyLocationNotFound.
/// </summary>
public sealed class RegionalWeatherService(HttpClient http, string geocoderUrl, string weatherUrl) : IRegionalWeatherService
{ private (string Address, RegionalWeather Weather)? _cached;
 /// <summary>
 /// RALSATEC_GEOCODER_URL and RALSATEC_WEATHER_URL replace the public services, e.g. with a local stand-in.
 /// </summary>
 public static RegionalWeatherService CreateDefault()=>new(new HttpClient{Timeout=TimeSpan.FromSeconds(15),DefaultRequestHeaders={{"User-Agent","RalsaTec-AquaGold/1.0"}}},Environment.GetEnvironmentVariable("RALSATEC_GEOCODER_URL")??"https://photon.komoot.io",Environment.GetEnvironmentVariable("RALSATEC_WEATHER_URL")??"https://api.met.no");
 /// <summary>
 /// A result for the same address younger than 3 hours is returned without a request. With no match,
 /// the first comma part is dropped and the rest asked again, down to the last part.
 /// </summary>
 public async Task<RegionalWeather> GetAsync(string companyAddress,CancellationToken cancellationToken=default)
 { var address=companyAddress.Trim();if(_cached is {} cached&&cached.Address==address&&DateTimeOffset.UtcNow-cached.Weather.RetrievedAt<TimeSpan.FromHours(3))return cached.Weather;
  var parts=address.Split(',',StringSplitOptions.TrimEntries|StringSplitOptions.RemoveEmptyEntries);JsonElement? feature=null;
  for(int i=0;i<parts.Length&&feature is null;i++){using var found=JsonDocument.Parse(await http.GetStringAsync(geocoderUrl.TrimEnd('/')+"/api?q="+Uri.EscapeDataString(string.Join(", ",parts[i..]))+"&limit=1",cancellationToken));var features=found.RootElement.GetProperty("features");if(features.GetArrayLength()>0)feature=features[0].Clone();}
  if(feature is not {} place)throw new MeasurementException("CompanyLocationNotFound");
  var coordinates=place.GetProperty("geometry").GetProperty("coordinates");var properties=place.GetProperty("properties");
  var location=string.Join(", ",new[]{"name","district","city","county","state","country"}.Select(key=>properties.TryGetProperty(key,out var value)&&value.ValueKind==JsonValueKind.String?value.GetString():null).Where(text=>!string.IsNullOrWhiteSpace(text)).Distinct());
  using var forecast=JsonDocument.Parse(await http.GetStringAsync(FormattableString.Invariant($"{weatherUrl.TrimEnd('/')}/weatherapi/locationforecast/2.0/compact?lat={Math.Round(coordinates[1].GetDecimal(),4)}&lon={Math.Round(coordinates[0].GetDecimal(),4)}"),cancellationToken));
  var now=DateTimeOffset.UtcNow;var nearest=forecast.RootElement.GetProperty("properties").GetProperty("timeseries").EnumerateArray().MinBy(entry=>(entry.GetProperty("time").GetDateTimeOffset()-now).Duration());
  var weather=new RegionalWeather(nearest.GetProperty("data").GetProperty("instant").GetProperty("details").GetProperty("air_temperature").GetDecimal(),location,nearest.GetProperty("time").GetDateTimeOffset(),now);
  _cached=(address,weather);return weather;
 }
}
