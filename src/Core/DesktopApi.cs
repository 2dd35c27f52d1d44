/*
 * The desktop API of the FenriVan site: sign-in, session check, server catalog and sign-out, JSON
 * over HTTP with the session token sent as a Bearer header.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace FenriVan.Core;

public interface IDesktopApi
{
    Task<DesktopSession> LoginAsync(string email, string password);
    Task ValidateAsync(DesktopSession session);
    Task<ProxyEndpoint[]> GetProxiesAsync(DesktopSession session, CancellationToken cancellation = default);
    Task LogoutAsync(DesktopSession session);
}

/// <summary>
/// A 401 becomes UnauthorizedAccessException with a message the view model shows as it is, and on
/// which it logs out; any other failure, redirects included, becomes HttpRequestException.
/// </summary>
public sealed class DesktopApi : IDesktopApi
{
    private readonly HttpClient http;
    public DesktopApi(HttpClient http) => this.http = http;

    public async Task<DesktopSession> LoginAsync(string email, string password)
    {
        using var response = await http.PostAsJsonAsync(ServiceAddresses.Api("desktop/login"), new { email, password });
        Check(response, "Adresse e-mail ou mot de passe incorrect.");
        return (await response.Content.ReadFromJsonAsync<DesktopSession>())!;
    }

    public async Task ValidateAsync(DesktopSession session)
    {
        using var response = await SendAsync(HttpMethod.Get, "desktop/session", session, default);
    }

    public async Task<ProxyEndpoint[]> GetProxiesAsync(DesktopSession session, CancellationToken cancellation = default)
    {
        using var response = await SendAsync(HttpMethod.Get, "desktop/proxies", session, cancellation);
        return await response.Content.ReadFromJsonAsync<ProxyEndpoint[]>(cancellation) ?? [];
    }

    public async Task LogoutAsync(DesktopSession session)
    {
        using var response = await SendAsync(HttpMethod.Post, "desktop/logout", session, default);
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, DesktopSession session, CancellationToken cancellation)
    {
        using var request = new HttpRequestMessage(method, ServiceAddresses.Api(path));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);
        var response = await http.SendAsync(request, cancellation);
        Check(response, "Session révoquée ou expirée. Reconnectez votre compte.");
        return response;
    }

    private static void Check(HttpResponseMessage response, string unauthorized)
    {
        if (response.StatusCode == HttpStatusCode.Unauthorized)
            throw new UnauthorizedAccessException(unauthorized);
        response.EnsureSuccessStatusCode();
    }
}
