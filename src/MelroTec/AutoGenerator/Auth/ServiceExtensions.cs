/*
 * Registers authentication, Swagger, CORS, authorization and HTTP client services from the static
 * AutoAuthConfig.Options object. AddAutoAuthWasm reads the options once and prints console
 * warnings for missing settings. It then runs its helpers in order: Swagger only when enabled,
 * then JWT bearer authentication, then HTTP clients, then CORS and authorization, and finally
 * registers the options object as a singleton. JWT setup builds an RSA public key from base64url
 * modulus and exponent, or falls back to a freshly generated key when either part is empty.
 */
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using Microsoft.OpenApi.Models;
using System.Security.Cryptography;

namespace MelroTec.AutoGenerator.Auth;

public static class ServiceExtensions
{
    /// <summary>
    /// Returns the same collection so calls can be chained. Missing settings only produce warnings
    /// here and do not stop registration.
    /// </summary>
    public static IServiceCollection AddAutoAuthWasm(this IServiceCollection services)
    {
        var autoAuthWasmOptions = AutoAuthConfig.Options;
        var apiOptions = autoAuthWasmOptions.ApiOptions;
        var apiSallaOptions = autoAuthWasmOptions.ApiSalla;
        var apiOAuthOptions = autoAuthWasmOptions.ApiOAuth;
        var jwtOptions = autoAuthWasmOptions.JwtSettings;

        Console.WriteLine("Initializing AutoAuthWasm...");

        // Validate required configuration
        if (string.IsNullOrEmpty(apiOAuthOptions.IdentityServerBaseUrl))
        {
            Console.WriteLine("⚠️ Warning: IdentityServerBaseUrl is not configured");
        }

        // This check only informs the console; AddJwtAuthentication repeats the same test to
        // choose the fallback key.
        if (string.IsNullOrEmpty(jwtOptions.Modulus) || string.IsNullOrEmpty(jwtOptions.Exponent))
        {
            Console.WriteLine("⚠️ Warning: JWT RSA keys are not configured");
        }

        // Configure Swagger
        if (apiOptions.EnableSwagger)
        {
            AddSwaggerConfiguration(services, apiOptions, apiOAuthOptions);
        }

        // Configure JWT Authentication with proper RSA key handling
        try
        {
            AddJwtAuthentication(services, apiOAuthOptions, jwtOptions);
        }
        catch (Exception ex)
        {
            // Wraps any setup failure so the caller sees which stage failed, keeping the original
            // exception as the inner exception.
            throw new InvalidOperationException($"Failed to configure JWT authentication: {ex.Message}", ex);
        }

        // Add HTTP clients and services
        AddHttpServices(services, apiSallaOptions, apiOAuthOptions);

        // UseAutoAuthWasm adds the CORS and authorization middleware, which need these services
        services.AddCors();
        services.AddAuthorization();

        // Register AutoAuthWasmOptions for dependency injection
        services.AddSingleton(autoAuthWasmOptions);

        Console.WriteLine("✅ AutoAuthWasm initialized successfully");

        return services;
    }

    /// <summary>
    /// Builds the OAuth2 scope table for the Swagger document. The security definition and
    /// requirement are added only when an identity server URL and at least one scope exist.
    /// </summary>
    private static void AddSwaggerConfiguration(IServiceCollection services, ApiOptions apiOptions, ApiOAuthOptions apiOAuth)
    {
        services.AddSwaggerGen(c =>
        {
            c.SwaggerDoc("v1", new OpenApiInfo 
            { 
                Title = apiOptions.Title, 
                Version = apiOptions.Version 
            });

            // Keys are the exact scope strings, with ApiScope inserted first and repeats from
            // AllowScopes skipped. For example, ApiScope "salla_api_app" with AllowScopes
            // ["openid", "salla_api_app", ""] gives the keys salla_api_app and openid.
            var scopeDictionary = new Dictionary<string, string>();
            
            // Add ApiScope if exists
            if (!string.IsNullOrEmpty(apiOAuth.ApiScope))
            {
                scopeDictionary[apiOAuth.ApiScope] = GetScopeDescription(apiOAuth.ApiScope);
            }

            // Add AllowScopes if exist
            if (apiOAuth.AllowScopes != null)
            {
                foreach (var scope in apiOAuth.AllowScopes)
                {
                    if (!string.IsNullOrEmpty(scope) && !scopeDictionary.ContainsKey(scope))
                    {
                        scopeDictionary[scope] = GetScopeDescription(scope);
                    }
                }
            }

            if (!string.IsNullOrEmpty(apiOAuth.IdentityServerBaseUrl) && scopeDictionary.Any())
            {
                // The authorization-code flow appends /connect/authorize and /connect/token
                // directly to the configured base URL.
                c.AddSecurityDefinition("oauth2", new OpenApiSecurityScheme
                {
                    Type = SecuritySchemeType.OAuth2,
                    Flows = new OpenApiOAuthFlows
                    {
                        AuthorizationCode = new OpenApiOAuthFlow
                        {
                            AuthorizationUrl = new Uri($"{apiOAuth.IdentityServerBaseUrl}/connect/authorize"),
                            TokenUrl = new Uri($"{apiOAuth.IdentityServerBaseUrl}/connect/token"),
                            Scopes = scopeDictionary
                        }
                    }
                });

                // This list is built separately and can repeat a scope. For the example above it
                // holds salla_api_app, openid, salla_api_app until Distinct reduces it to two
                // entries.
                var securityScopes = new List<string>();
                if (!string.IsNullOrEmpty(apiOAuth.ApiScope))
                {
                    securityScopes.Add(apiOAuth.ApiScope);
                }
                if (apiOAuth.AllowScopes != null)
                {
                    securityScopes.AddRange(apiOAuth.AllowScopes.Where(s => !string.IsNullOrEmpty(s)));
                }

                // A document-level requirement, so every operation in the Swagger UI asks for the
                // oauth2 scheme with these scopes.
                c.AddSecurityRequirement(new OpenApiSecurityRequirement
                {
                    {
                        new OpenApiSecurityScheme
                        {
                            Reference = new OpenApiReference
                            {
                                Type = ReferenceType.SecurityScheme,
                                Id = "oauth2"
                            }
                        },
                        securityScopes.Distinct().ToList()
                    }
                });
            }
        });

        // Lets minimal-API endpoints appear in the generated Swagger document as well as
        // controllers.
        services.AddEndpointsApiExplorer();
    }

    /// <summary>
    /// Sets up the "Bearer" scheme against a fixed RSA key from configuration. Empty key parts
    /// divert to the test-key path and return early.
    /// </summary>
    private static void AddJwtAuthentication(IServiceCollection services, ApiOAuthOptions apiOAuth, JwtOptions jwtOptions)
    {
        // Validate JWT configuration first
        if (string.IsNullOrEmpty(jwtOptions.Modulus) || string.IsNullOrEmpty(jwtOptions.Exponent))
        {
            Console.WriteLine("⚠️ JWT RSA keys not configured - using development test keys");
            
            // Use test keys for development
            UseTestKeysForDevelopment(services, apiOAuth, jwtOptions);
            return;
        }

        try
        {
            // Create RSA from MODULUS and EXPONENT
            var rsa = RSA.Create();
            // Only the public modulus and exponent are imported, so this key can verify token
            // signatures but not create them. Both values are decoded as base64url, not plain
            // base64.
            var parameters = new RSAParameters
            {
                Modulus = Base64UrlEncoder.DecodeBytes(jwtOptions.Modulus),
                Exponent = Base64UrlEncoder.DecodeBytes(jwtOptions.Exponent)
            };

            rsa.ImportParameters(parameters);

            // Create SecurityKey with the configured KeyId
            var rsaSecurityKey = new RsaSecurityKey(rsa)
            {
                KeyId = jwtOptions.KeyId
            };

            // The scheme name "Bearer" becomes the default authentication scheme for the app.
            services.AddAuthentication("Bearer")
                .AddJwtBearer(options =>
                {
                    // Issuer and audience fall back to IdentityServerBaseUrl and ApiScope when
                    // their own settings are empty. Lifetime checking and clock skew come directly
                    // from configuration.
                    options.TokenValidationParameters = new TokenValidationParameters
                    {
                        ValidateIssuer = true,
                        ValidIssuer = !string.IsNullOrEmpty(jwtOptions.Issuer) ? jwtOptions.Issuer : apiOAuth.IdentityServerBaseUrl,

                        ValidateAudience = true,
                        ValidAudience = !string.IsNullOrEmpty(jwtOptions.Audience) ? jwtOptions.Audience : apiOAuth.ApiScope,

                        ValidateIssuerSigningKey = true,
                        IssuerSigningKey = rsaSecurityKey,

                        ValidateLifetime = jwtOptions.ValidateLifetime,
                        ClockSkew = jwtOptions.ClockSkew
                    };

                    // Both handlers only log and return a completed task, so the default success
                    // or failure outcome is unchanged.
                    options.Events = new JwtBearerEvents
                    {
                        OnAuthenticationFailed = context =>
                        {
                            Console.WriteLine($"JWT Authentication Failed: {context.Exception.Message}");
                            return Task.CompletedTask;
                        },
                        OnTokenValidated = context =>
                        {
                            Console.WriteLine($"JWT Token Validated for: {context.Principal?.Identity?.Name}");
                            return Task.CompletedTask;
                        }
                    };
                });

            Console.WriteLine("✅ JWT Authentication configured");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"❌ Error configuring JWT: {ex.Message}");
            // Rethrows with the stack intact; AddAutoAuthWasm then wraps it in
            // InvalidOperationException.
            throw;
        }
    }

    /// <summary>
    /// Generates a new key pair on each call with a random eight-character KeyId. Only tokens
    /// signed with this in-process key pass signature validation, while issuer, audience and
    /// lifetime are not checked.
    /// </summary>
    private static void UseTestKeysForDevelopment(IServiceCollection services, ApiOAuthOptions apiOAuth, JwtOptions jwtOptions)
    {
        // Create RSA key for development/testing purposes
        var rsa = RSA.Create();
        var key = new RsaSecurityKey(rsa)
        {
            KeyId = "TestKey_" + Guid.NewGuid().ToString("N")[..8]
        };

        services.AddAuthentication("Bearer")
            .AddJwtBearer(options =>
            {
                options.TokenValidationParameters = new TokenValidationParameters
                {
                    ValidateIssuer = false,
                    ValidateAudience = false,
                    ValidateIssuerSigningKey = true,
                    IssuerSigningKey = key,
                    ValidateLifetime = false
                };

                // Prints when the options delegate runs, which happens when the JWT options are
                // first resolved, not at registration time.
                Console.WriteLine("⚠️ Using development/test JWT configuration");
            });
    }

    /// <summary>
    /// Registers IHttpContextAccessor and the default IHttpClientFactory. The named "SallaApi"
    /// client is added only when a base URL is configured.
    /// </summary>
    private static void AddHttpServices(IServiceCollection services, ApiSallaOptions apiSalla, ApiOAuthOptions apiOAuth)
    {
        services.AddHttpContextAccessor();
        services.AddHttpClient();

        // Register Salla API HttpClient if BaseUrl is configured
        if (!string.IsNullOrEmpty(apiSalla.BaseUrl))
        {
            services.AddHttpClient("SallaApi", client =>
            {
                // The URI is parsed each time a client is created, so an invalid BaseUrl fails at
                // client creation rather than during startup.
                client.BaseAddress = new Uri(apiSalla.BaseUrl);
                // TimeoutSeconds maps directly, so 30 gives a 30-second timeout. HttpClient
                // rejects a zero or negative timeout.
                client.Timeout = TimeSpan.FromSeconds(apiSalla.TimeoutSeconds);
                client.DefaultRequestHeaders.Add("Accept", "application/json");
                
                // Add User-Agent if available
                if (!string.IsNullOrEmpty(apiOAuth.AppName))
                {
                    client.DefaultRequestHeaders.Add("User-Agent", apiOAuth.AppName);
                }
            });
            
            Console.WriteLine($"✅ Salla API HttpClient configured with base URL: {apiSalla.BaseUrl}");
        }
        else
        {
            Console.WriteLine("⚠️ Salla API BaseUrl not configured - SallaApi HttpClient not registered");
        }
    }

    /// <summary>
    /// Matching is case-insensitive through ToLower, so "OpenID" gets the openid description.
    /// Unknown scopes fall back to "Access to" followed by the scope in its original casing.
    /// </summary>
    private static string GetScopeDescription(string scope)
    {
        return scope.ToLower() switch
        {
            "lahja_api_app" => "Access Lahja API",
            "salla_api_app" => "Access Salla API", 
            "offline_access" => "Offline access with refresh tokens",
            "openid" => "OpenID Connect authentication",
            "profile" => "User profile information",
            "email" => "Email address",
            _ => $"Access to {scope}"
        };
    }
}
