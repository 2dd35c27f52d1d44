/*
 * DesktopApi and BackendClient against a handler inside the test that plays the FenriVan site and
 * the checker: requests are recorded and each answer is the one the test sets.
 */
using System.Net;
using System.Text;
using FenriVan.Core;
using Xunit;

namespace FenriVan.Tests;

public class ApiTests
{
    private sealed class Site : HttpMessageHandler
    {
        public HttpStatusCode Status = HttpStatusCode.OK;
        public string Body = "";
        public readonly List<(HttpRequestMessage Request, string Body)> Requests = [];
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
        {
            Requests.Add((request, request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellation)));
            return new HttpResponseMessage(Status) { Content = new StringContent(Body, Encoding.UTF8, "application/json") };
        }
    }

    private static readonly DesktopSession Session = new("jeton", new DesktopUser("a@example.com", "Alice", "Premium"), null);

    [Fact]
    public async Task LoginReadsTheSessionAndRefusesAWrongPassword()
    {
        var site = new Site { Body = """{"token":"t1","user":{"email":"a@example.com","name":"Alice","plan":"Premium"},"expiresAt":"2030-01-01T00:00:00Z"}""" };
        var api = new DesktopApi(new HttpClient(site));

        var session = await api.LoginAsync("a@example.com", "secret");

        Assert.Equal(new DesktopSession("t1", new DesktopUser("a@example.com", "Alice", "Premium"), DateTimeOffset.Parse("2030-01-01T00:00:00Z")), session);
        Assert.Equal(HttpMethod.Post, site.Requests[0].Request.Method);
        Assert.Contains("\"password\":\"secret\"", site.Requests[0].Body);
        site.Status = HttpStatusCode.Unauthorized;
        var refused = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => api.LoginAsync("a@example.com", "faux"));
        Assert.Equal("Adresse e-mail ou mot de passe incorrect.", refused.Message);
    }

    [Fact]
    public async Task CatalogSendsTheTokenAndLogsOutOnUnauthorized()
    {
        var site = new Site { Body = """[{"id":"fr","label":"Paris","countryName":"France","latencyMs":18,"host":"127.0.0.1","port":1080,"username":"u","password":"p"}]""" };
        var api = new DesktopApi(new HttpClient(site));

        var proxies = await api.GetProxiesAsync(Session);

        Assert.Equal([new ProxyEndpoint("fr", "Paris", "France", 18, "127.0.0.1", 1080, "u", "p")], proxies);
        Assert.Equal("Bearer jeton", site.Requests[0].Request.Headers.Authorization?.ToString());
        site.Status = HttpStatusCode.Unauthorized;
        var revoked = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => api.GetProxiesAsync(Session));
        Assert.Contains("Session révoquée", revoked.Message);
    }

    [Fact]
    public async Task ValidateAndLogoutSendTheTokenAndRefuseRedirects()
    {
        var site = new Site { Status = HttpStatusCode.NoContent };
        var api = new DesktopApi(new HttpClient(site));

        await api.ValidateAsync(Session);
        await api.LogoutAsync(Session);

        Assert.All(site.Requests, r => Assert.Equal("Bearer jeton", r.Request.Headers.Authorization?.ToString()));
        Assert.NotEqual(site.Requests[0].Request.RequestUri, site.Requests[1].Request.RequestUri);
        site.Status = HttpStatusCode.Found;
        await Assert.ThrowsAsync<HttpRequestException>(() => api.ValidateAsync(Session));
    }

    [Fact]
    public async Task HealthReadsTheVersionAndRefusesAnotherService()
    {
        var site = new Site { Body = """{"service":"FenriVan","status":"ok","version":"2.4.1"}""" };
        var backend = new BackendClient(new HttpClient(site));

        Assert.Equal("2.4.1", (await backend.CheckHealthAsync()).Version);
        site.Body = """{"service":"autre","status":"ok","version":"1.0"}""";
        await Assert.ThrowsAsync<InvalidDataException>(backend.CheckHealthAsync);
    }

    [Fact]
    public async Task CheckerAnswersItsTrimmedText()
    {
        var site = new Site { Body = " checker 1.3\n" };

        Assert.Equal("checker 1.3", await new BackendClient(new HttpClient(site)).CheckProxyAsync());
        Assert.Equal(ServiceAddresses.Checker, new Uri(site.Requests[0].Request.RequestUri!, "/"));
    }
}
