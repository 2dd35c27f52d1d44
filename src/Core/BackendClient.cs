/*
 * Reaches the FenriVan site and the proxy checker site. ServiceAddresses is the one place that
 * reads where they are, so the replacement server can stand in for both. BackendClient reads the
 * site's health answer and the checker's version text.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;

namespace FenriVan.Core;

public static class ServiceAddresses
{
    /// <summary>
    /// FENRIVAN_URL and FENRIVAN_CHECKER_URL point the client elsewhere, such as at the replacement
    /// server; the trailing slash keeps relative paths under the given address.
    /// </summary>
    public static Uri Site { get; } = Read("FENRIVAN_URL", "https://fenrivan.example/");
    public static Uri Checker { get; } = Read("FENRIVAN_CHECKER_URL", "https://proxies.fenrivan.example/");
    public static Uri Api(string path) => new(Site, "api/" + path);
    private static Uri Read(string variable, string fallback)
        => new((Environment.GetEnvironmentVariable(variable) ?? fallback).TrimEnd('/') + "/");
}

public sealed record BackendHealth(string Service, string Status, string Version);

public sealed class BackendClient
{
    private readonly HttpClient http;
    public BackendClient(HttpClient http) => this.http = http;

    /// <summary>
    /// An answer that parses but does not come from a healthy FenriVan service is refused, so
    /// another site at that address is not reported as available.
    /// </summary>
    public async Task<BackendHealth> CheckHealthAsync()
    {
        var health = await http.GetFromJsonAsync<BackendHealth>(ServiceAddresses.Api("health"));
        if (health is not { Service: "FenriVan", Status: "ok" } || string.IsNullOrWhiteSpace(health.Version))
            throw new InvalidDataException("Réponse inattendue du service FenriVan.");
        return health;
    }

    public async Task<string> CheckProxyAsync()
        => (await http.GetStringAsync(new Uri(ServiceAddresses.Checker, "version"))).Trim();
}
