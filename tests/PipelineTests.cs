/*
 * Each test writes a settings file, then boots an in-memory host through StartHost and calls the
 * example's two routes. One test instead registers the services on a bare container. The tests
 * cover bearer token checks against a configured RSA key, fallback issuer and audience, the
 * development key, the Swagger OAuth flow, CORS echoing, the optional rate limiter and the Salla
 * HttpClient. Order matters: WriteSettings must run before AddAutoAuthWasm, because registration
 * reads the settings, and a bad modulus already throws there. All files live in the temporary
 * folder that TestFolder makes current.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Xunit;

namespace MelroTec.AutoGenerator.Auth.Tests;

public class PipelineTests : IDisposable
{
    /// <summary>
    /// TestFolder switches the process into a new temporary folder, so every settings file these
    /// tests write lands there and is deleted afterwards.
    /// </summary>
    private readonly TestFolder _folder = new();
    /// <summary>
    /// KeySettings publishes only the public half of this key pair, and Token signs with its
    /// private half, so tokens made with it pass only when these settings are loaded.
    /// </summary>
    private readonly RSA _key = RSA.Create(2048);

    public void Dispose()
    {
        _key.Dispose();
        _folder.Dispose();
    }

    /// <summary>Joins the library as a host does, with the two routes of the example.</summary>
    private static async Task<WebApplication> StartHost(object settings, int? permitLimit = null)
    {
        // Registration reads the settings, so the file has to be written and reloaded before
        // AddAutoAuthWasm runs.
        TestFolder.WriteSettings(settings);
        var builder = WebApplication.CreateBuilder();
        // The test server replaces Kestrel, so GetTestClient sends requests in memory with no port
        // opened.
        builder.WebHost.UseTestServer();
        builder.Services.AddAutoAuthWasm();
        // With a null permitLimit no limiter is registered at all. Otherwise a single "all"
        // partition allows that many requests per one-minute window, the same shape the example
        // host uses.
        if (permitLimit is int permits)
        {
            builder.Services.AddRateLimiter(options =>
                options.GlobalLimiter = PartitionedRateLimiter.Create<HttpContext, string>(_ =>
                    RateLimitPartition.GetFixedWindowLimiter("all", _ => new FixedWindowRateLimiterOptions
                    {
                        PermitLimit = permits,
                        Window = TimeSpan.FromMinutes(1)
                    })));
        }

        var app = builder.Build();
        // The pipeline is joined before the routes are mapped, in the same order as the example.
        app.UseAutoAuthWasm();
        app.MapGet("/", () => "public");
        app.MapGet("/me", (HttpContext context) => context.User.Identity?.Name).RequireAuthorization();
        await app.StartAsync();
        return app;
    }

    private object KeySettings(string issuer, string audience)
    {
        // Passing false exports only the public modulus and exponent.
        var parameters = _key.ExportParameters(false);
        // The shape matches the jwtSettings section. Both numbers are base64url text, which the
        // loader decodes at registration.
        return new
        {
            keyId = "key-1",
            modulus = Base64UrlEncoder.Encode(parameters.Modulus),
            exponent = Base64UrlEncoder.Encode(parameters.Exponent),
            issuer,
            audience
        };
    }

    /// <summary>
    /// NotBefore and IssuedAt are always exactly 20 minutes before Expires, so the window is never
    /// inverted. With the default 10, the token is valid from 10 minutes ago to 10 minutes ahead.
    /// With -60, it ran from 80 minutes ago and expired an hour ago.
    /// </summary>
    private static string Token(RSA key, string issuer, string audience, int expiresInMinutes = 10)
    {
        var now = DateTime.UtcNow;
        // The unique_name claim is what /me returns as the identity name, which the "alice"
        // assertion checks.
        return new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Issuer = issuer,
            Audience = audience,
            Claims = new Dictionary<string, object> { ["unique_name"] = "alice" },
            IssuedAt = now.AddMinutes(expiresInMinutes - 20),
            NotBefore = now.AddMinutes(expiresInMinutes - 20),
            Expires = now.AddMinutes(expiresInMinutes),
            SigningCredentials = new SigningCredentials(new RsaSecurityKey(key), SecurityAlgorithms.RsaSha256)
        });
    }

    private static async Task<HttpResponseMessage> GetMe(WebApplication app, string? token)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "/me");
        // A null token sends no Authorization header, which tests the anonymous case.
        if (token != null)
            request.Headers.Authorization = new("Bearer", token);
        return await app.GetTestClient().SendAsync(request);
    }

    [Fact]
    public async Task ConfiguredKeyAcceptsOnlyMatchingTokens()
    {
        await using var app = await StartHost(new { jwtSettings = KeySettings("https://id.test", "api") });
        using var otherKey = RSA.Create(2048);

        // The only accepted token; each later call changes one thing (missing token, audience,
        // issuer, signing key, expiry) and must get 401.
        var ok = await GetMe(app, Token(_key, "https://id.test", "api"));
        Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
        Assert.Equal("alice", await ok.Content.ReadAsStringAsync());
        // The root route has no RequireAuthorization, so it stays open while /me is protected.
        Assert.Equal(HttpStatusCode.OK, (await app.GetTestClient().GetAsync("/")).StatusCode);

        Assert.Equal(HttpStatusCode.Unauthorized, (await GetMe(app, null)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await GetMe(app, Token(_key, "https://id.test", "other"))).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await GetMe(app, Token(_key, "https://evil.test", "api"))).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await GetMe(app, Token(otherKey, "https://id.test", "api"))).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await GetMe(app, Token(_key, "https://id.test", "api", -60))).StatusCode);
    }

    [Fact]
    public async Task EmptyIssuerAndAudienceFallBackToIdentityServerAndApiScope()
    {
        // With empty issuer and audience, identityServerBaseUrl becomes the expected issuer and
        // apiScope the expected audience, so each mismatch below fails.
        await using var app = await StartHost(new
        {
            apiOAuth = new { identityServerBaseUrl = "https://login.test", apiScope = "shop_api" },
            jwtSettings = KeySettings("", "")
        });

        var ok = await GetMe(app, Token(_key, "https://login.test", "shop_api"));
        Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await GetMe(app, Token(_key, "https://id.test", "shop_api"))).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await GetMe(app, Token(_key, "https://login.test", "api"))).StatusCode);
    }

    [Fact]
    public async Task WithoutModulusTheDevelopmentKeysAreUsed()
    {
        // With no modulus, the library makes its own development key, so a token signed by the
        // test key is refused.
        await using var app = await StartHost(new { jwtSettings = new { issuer = "https://id.test" } });

        // The bearer options are a named option, read under the JwtBearer scheme name to inspect
        // the key actually in use.
        var parameters = app.Services.GetRequiredService<IOptionsMonitor<JwtBearerOptions>>()
            .Get(JwtBearerDefaults.AuthenticationScheme).TokenValidationParameters;
        Assert.StartsWith("TestKey_", parameters.IssuerSigningKey.KeyId);
        Assert.Equal(HttpStatusCode.Unauthorized, (await GetMe(app, Token(_key, "https://id.test", "api"))).StatusCode);
    }

    [Fact]
    public async Task SwaggerDocumentCarriesTheOAuthFlowOnlyWithAnIdentityServer()
    {
        // Given an identity server, the document gains an authorization-code flow. Its endpoints
        // are the base URL plus /connect/authorize and /connect/token.
        await using (var app = await StartHost(new
        {
            apiOptions = new { title = "Shop API", version = "2.5" },
            apiOAuth = new { identityServerBaseUrl = "https://login.test", apiScope = "shop_api", allowScopes = new[] { "openid", "shop_api", "profile" } }
        }))
        {
            var client = app.GetTestClient();
            using var document = JsonDocument.Parse(await client.GetStringAsync("/swagger/v1/swagger.json"));
            var root = document.RootElement;
            Assert.Equal("Shop API", root.GetProperty("info").GetProperty("title").GetString());
            Assert.Equal("2.5", root.GetProperty("info").GetProperty("version").GetString());

            var oauth2 = root.GetProperty("components").GetProperty("securitySchemes").GetProperty("oauth2");
            Assert.Equal("oauth2", oauth2.GetProperty("type").GetString());
            var flow = oauth2.GetProperty("flows").GetProperty("authorizationCode");
            Assert.Equal("https://login.test/connect/authorize", flow.GetProperty("authorizationUrl").GetString());
            Assert.Equal("https://login.test/connect/token", flow.GetProperty("tokenUrl").GetString());
            // The apiScope is described as "Access to" plus its name; openid and profile get fixed
            // descriptions.
            var scopes = flow.GetProperty("scopes").EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetString());
            Assert.Equal(new Dictionary<string, string?>
            {
                ["shop_api"] = "Access to shop_api",
                ["openid"] = "OpenID Connect authentication",
                ["profile"] = "User profile information"
            }, scopes);

            // The required scopes list apiScope first, then the allowScopes without it. For
            // example, openid, shop_api, profile becomes shop_api, openid, profile, with no
            // duplicate.
            var requirement = Assert.Single(root.GetProperty("security").EnumerateArray()).GetProperty("oauth2");
            Assert.Equal(new[] { "shop_api", "openid", "profile" }, requirement.EnumerateArray().Select(s => s.GetString()));

            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/swagger/index.html")).StatusCode);
        }

        // With no identityServerBaseUrl, the word oauth2 must not appear anywhere in the document.
        await using (var app = await StartHost(new { apiOAuth = new { apiScope = "shop_api" } }))
        {
            var json = await app.GetTestClient().GetStringAsync("/swagger/v1/swagger.json");
            Assert.DoesNotContain("oauth2", json);
        }
    }

    [Fact]
    public async Task CorsEchoesListedOriginsOrAllowsAnyWhenTheListIsEmpty()
    {
        static HttpRequestMessage FromOrigin(string origin)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "/");
            request.Headers.Add("Origin", origin);
            return request;
        }

        // A listed origin is echoed back with credentials allowed; an unlisted origin gets no
        // allow-origin header.
        await using (var app = await StartHost(new { apiOptions = new { allowedOrigins = new[] { "https://app.test" } } }))
        {
            var listed = await app.GetTestClient().SendAsync(FromOrigin("https://app.test"));
            Assert.Equal("https://app.test", Assert.Single(listed.Headers.GetValues("Access-Control-Allow-Origin")));
            Assert.Equal("true", Assert.Single(listed.Headers.GetValues("Access-Control-Allow-Credentials")));

            var other = await app.GetTestClient().SendAsync(FromOrigin("https://other.test"));
            Assert.False(other.Headers.Contains("Access-Control-Allow-Origin"));
        }

        // An empty list allows any origin with "*" and sends no credentials header.
        await using (var app = await StartHost(new { apiOptions = new { allowedOrigins = Array.Empty<string>() } }))
        {
            var any = await app.GetTestClient().SendAsync(FromOrigin("https://other.test"));
            Assert.Equal("*", Assert.Single(any.Headers.GetValues("Access-Control-Allow-Origin")));
            Assert.False(any.Headers.Contains("Access-Control-Allow-Credentials"));
        }
    }

    [Fact]
    public async Task RateLimitingAppliesTheHostsLimiterOnlyWhenEnabled()
    {
        // With two permits in a minute, the third request gets 503, the limiter's default
        // rejection status.
        await using (var app = await StartHost(new { apiOptions = new { rateLimit = new { enabled = true } } }, permitLimit: 2))
        {
            var client = app.GetTestClient();
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/")).StatusCode);
            Assert.Equal(HttpStatusCode.ServiceUnavailable, (await client.GetAsync("/")).StatusCode);
        }

        // The host registers the same limiter, but with enabled false UseAutoAuthWasm does not
        // apply it, so four requests, twice the permits, all pass.
        await using (var app = await StartHost(new { apiOptions = new { rateLimit = new { enabled = false } } }, permitLimit: 2))
        {
            var client = app.GetTestClient();
            for (var i = 0; i < 4; i++)
                Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/")).StatusCode);
        }
    }

    [Fact]
    public void SallaClientIsConfiguredAndABadModulusThrows()
    {
        // No host is built here; AddAutoAuthWasm on a bare ServiceCollection is enough to get the
        // named "SallaApi" client.
        TestFolder.WriteSettings(new
        {
            apiSalla = new { baseUrl = "https://store.test/", timeoutSeconds = 45 },
            apiOAuth = new { appName = "ShopApp" }
        });
        using var provider = new ServiceCollection().AddAutoAuthWasm().BuildServiceProvider();
        var client = provider.GetRequiredService<IHttpClientFactory>().CreateClient("SallaApi");
        Assert.Equal(new Uri("https://store.test/"), client.BaseAddress);
        Assert.Equal(TimeSpan.FromSeconds(45), client.Timeout);
        Assert.Equal("application/json", Assert.Single(client.DefaultRequestHeaders.Accept).MediaType);
        // The appName from apiOAuth becomes the client's User-Agent.
        Assert.Equal("ShopApp", client.DefaultRequestHeaders.UserAgent.ToString());

        TestFolder.WriteSettings(new { jwtSettings = new { modulus = "not base64url!", exponent = "AQAB" } });
        // The bad modulus fails during registration with InvalidOperationException, before any
        // request is served.
        Assert.Throws<InvalidOperationException>(() => new ServiceCollection().AddAutoAuthWasm());
    }
}
