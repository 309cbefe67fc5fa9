/*
 * Adds middleware to the ASP.NET Core pipeline according to AutoAuthConfig.Options, which reads
 * the settings file on first use. UseAutoAuthWasm calls the helpers in a fixed order: Swagger UI
 * when enabled, CORS, authentication then authorization, rate limiting, and finally the developer
 * exception page, a console request logger, HSTS and HTTPS redirection. Middleware runs in the
 * order it is added, and anything earlier can answer a request before later steps see it. Moving a
 * call therefore changes which requests are logged, limited or authenticated.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
namespace MelroTec.AutoGenerator.Auth
{
    public static class ApplicationBuilderExtensions
    {
        public static IApplicationBuilder UseAutoAuthWasm(this IApplicationBuilder app)
        {
            // Load config from file or fallback
            var config = AutoAuthConfig.Options;

            var apiOptions = config.ApiOptions;
            var apiOAuth = config.ApiOAuth;

            Console.WriteLine("Configuring AutoAuthWasm middleware...");

            // Configure Swagger if enabled
            if (apiOptions.EnableSwagger)
            {
                // Swagger goes first, so the UI and the swagger.json document are answered before
                // CORS, authentication and rate limiting are reached.
                ConfigureSwagger(app, apiOptions, apiOAuth);
            }

            // Configure CORS if enabled
            ConfigureCors(app, apiOptions);

            // Configure Authentication & Authorization
            ConfigureAuthentication(app);

            // Configure Rate Limiting if enabled
            ConfigureRateLimiting(app, apiOptions);

            // Add request/response logging and security features
            ConfigureDevelopmentFeatures(app);

            Console.WriteLine("✅ AutoAuthWasm middleware configured");

            return app;
        }

        private static void ConfigureSwagger(IApplicationBuilder app, ApiOptions apiOptions, ApiOAuthOptions apiOAuth)
        {
            app.UseSwagger();
            app.UseSwaggerUI(uiOptions =>
            {
                // The label shown in the UI is built from title and version, e.g. Title "API" and
                // Version "v1" give "API v1". The path must match where the document is served.
                uiOptions.SwaggerEndpoint("/swagger/v1/swagger.json", $"{apiOptions.Title} {apiOptions.Version}");

                // Empty OAuth strings are skipped so the UI is not given blank client values.
                if (!string.IsNullOrEmpty(apiOAuth.ClientId))
                    uiOptions.OAuthClientId(apiOAuth.ClientId);

                if (!string.IsNullOrEmpty(apiOAuth.ClientSecret))
                    uiOptions.OAuthClientSecret(apiOAuth.ClientSecret);

                if (!string.IsNullOrEmpty(apiOAuth.AppName))
                    uiOptions.OAuthAppName(apiOAuth.AppName);

                if (apiOAuth.UsePkce)
                    uiOptions.OAuthUsePkce();

                // The UI uses this to join the scopes the user picks; the default is a single
                // space.
                uiOptions.OAuthScopeSeparator(apiOAuth.ScopeSeparator);

                uiOptions.DisplayRequestDuration();
                uiOptions.EnableFilter();
                uiOptions.EnableDeepLinking();
                uiOptions.ShowExtensions();
                // -1 hides the models (schemas) section of the UI.
                uiOptions.DefaultModelsExpandDepth(-1);
                uiOptions.EnableTryItOutByDefault();
            });

            Console.WriteLine("✅ Swagger UI configured");
        }

        private static void ConfigureCors(IApplicationBuilder app, ApiOptions apiOptions)
        {
            if (apiOptions.EnableCors)
            {
                // A null or empty origin list falls to the any-origin branch. Credentials are
                // allowed only with explicit origins, because the CORS library rejects a policy
                // that combines any origin with credentials.
                if (apiOptions.AllowedOrigins != null && apiOptions.AllowedOrigins.Any())
                {
                    app.UseCors(builder =>
                {
                    builder.WithOrigins(apiOptions.AllowedOrigins)
                        .AllowAnyMethod()
                        .AllowAnyHeader()
                        .AllowCredentials();
                });
                    Console.WriteLine($"✅ CORS configured with {apiOptions.AllowedOrigins.Length} allowed origins");
                }
                else
                {
                    app.UseCors(builder =>
                    {
                        builder.AllowAnyOrigin()
                       .AllowAnyMethod()
                              .AllowAnyHeader();
                    });
                    Console.WriteLine("⚠️ CORS configured with AllowAnyOrigin (not recommended for production)");
                }
            }
            else
            {
                Console.WriteLine("ℹ️ CORS is disabled");
            }
        }

        /// <summary>
        /// Authentication must come before authorization so the user is known when authorization
        /// policies are checked. Both rely on schemes and policies registered with the services.
        /// </summary>
        private static void ConfigureAuthentication(IApplicationBuilder app)
        {
            app.UseAuthentication();
          app.UseAuthorization();
            Console.WriteLine("✅ Authentication & Authorization middleware added");
        }

        private static void ConfigureRateLimiting(IApplicationBuilder app, ApiOptions apiOptions)
        {
            // The null-conditional check treats a missing RateLimit section the same as Enabled =
            // false.
            if (apiOptions.RateLimit?.Enabled == true)
            {
                try
                {
                    // No limit values are passed here. Limit and PeriodMinutes are only printed,
                    // so enforcement follows whatever limiter options were registered with the
                    // services. Any exception while adding the middleware is logged and startup
                    // continues without it.
                    app.UseRateLimiter();
                    Console.WriteLine($"✅ Rate limiting enabled: {apiOptions.RateLimit.Limit} requests per {apiOptions.RateLimit.PeriodMinutes} minutes");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"⚠️ Rate limiting not available: {ex.Message}");
                }
            }
            else
            {
                Console.WriteLine("ℹ️ Rate limiting is disabled");
            }
        }

        private static void ConfigureDevelopmentFeatures(IApplicationBuilder app)
        {
                // GetService returns null when no host environment is registered, and the == true
                // test then treats the app as non-development.
                var environment = app.ApplicationServices.GetService<IHostEnvironment>();
                if (environment?.IsDevelopment() == true)
                {
                    // This is added late in the pipeline, so it only catches exceptions thrown by
                    // components added after it, not by Swagger, CORS or authentication above.
                    app.UseDeveloperExceptionPage();
                }

                // Logs each request that reaches this point, then its status when the rest of the
                // pipeline finishes. Requests answered earlier, for example by Swagger or a
                // rate-limit rejection, are not logged.
                app.Use(async (context, next) =>
                {
                    var startTime = DateTime.UtcNow;
                    Console.WriteLine($"→ Request: {context.Request.Method} {context.Request.Path}");

                    await next();

                    // Elapsed time covers everything after this middleware, e.g. a start at .000 s
                    // and an end at .125 s prints "(125.00ms)".
                    var elapsedTime = DateTime.UtcNow - startTime;
                    Console.WriteLine($"← Response: {context.Response.StatusCode} ({elapsedTime.TotalMilliseconds:F2}ms)");
                });

                // HSTS and HTTPS redirection sit after the logger, so a redirected plain-HTTP
                // request is still logged with its redirect status.
                app.UseHsts();
          app.UseHttpsRedirection();
                Console.WriteLine("✅ Security and development features configured");
        }
    }
}
