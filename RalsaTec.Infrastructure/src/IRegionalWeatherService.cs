/*
 * Declares how to fetch regional weather for a company address.
 */
namespace RalsaTec.Infrastructure;
public interface IRegionalWeatherService { Task<RegionalWeather> GetAsync(string companyAddress, CancellationToken cancellationToken=default); }
