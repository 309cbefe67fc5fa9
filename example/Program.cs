/*
 * Starts a minimal API host that takes its auth, CORS and Swagger setup from AutoAuthWasm. It also
 * registers one global rate limiter whose figures come from the loaded settings, and maps a public
 * route and a route that needs a signed-in user.
 */
using System.Threading.RateLimiting;
using MelroTec.AutoGenerator.Auth;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddAutoAuthWasm();

// UseAutoAuthWasm turns the limiter on; the host registers it with the figures from the settings.
var rateLimit = AutoAuthConfig.Options.ApiOptions.RateLimit;
builder.Services.AddRateLimiter(options =>
    options.GlobalLimiter = PartitionedRateLimiter.Create<HttpContext, string>(_ =>
        RateLimitPartition.GetFixedWindowLimiter("global", _ => new FixedWindowRateLimiterOptions
        {
            PermitLimit = rateLimit.Limit,
            Window = TimeSpan.FromMinutes(rateLimit.PeriodMinutes)
        })));

var app = builder.Build();

app.UseAutoAuthWasm();

app.MapGet("/", () => "AutoAuthWasm example");
app.MapGet("/me", (HttpContext context) => context.User.Identity?.Name).RequireAuthorization();

app.Run();
