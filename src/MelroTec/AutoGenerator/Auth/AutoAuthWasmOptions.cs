/*
 * Plain settings classes that bind to the AutoAuthWasmOptions section of the settings file. Every
 * property has an initializer, so a new instance, or one deserialized from a file that omits
 * fields, holds usable defaults. FullApiUrl, ScopesString and ClockSkew are getter-only values
 * derived from the stored settings.
 */
namespace MelroTec.AutoGenerator.Auth
{
    public class AutoAuthWasmOptions
    {
        public ApiOptions ApiOptions { get; set; } = new ApiOptions();
        public ApiSallaOptions ApiSalla { get; set; } = new ApiSallaOptions();
        public ApiOAuthOptions ApiOAuth { get; set; } = new ApiOAuthOptions();
        public JwtOptions JwtSettings { get; set; } = new JwtOptions();
    }
   
   
    public class ApiOptions
    {
        public string Title { get; set; } = "API";
        public string Version { get; set; } = "v1";
        public bool EnableSwagger { get; set; } = true;
        public bool EnableCors { get; set; } = true;
        public string[] AllowedOrigins { get; set; } = Array.Empty<string>();
        public RateLimitConfig RateLimit { get; set; } = new RateLimitConfig();
    }

    public class ApiSallaOptions
    {
        public string BaseUrl { get; set; } = string.Empty;
        public string ApiVersion { get; set; } = "v2";
        public int TimeoutSeconds { get; set; } = 30;
        public int RetryCount { get; set; } = 3;

        public string FullApiUrl => $"{BaseUrl.TrimEnd('/')}/api/{ApiVersion}";
    }

    public class ApiOAuthOptions
    {
        public string ClientId { get; set; } = string.Empty;
        public string ClientSecret { get; set; } = string.Empty;
        public string AppName { get; set; } = string.Empty;
        public bool UsePkce { get; set; } = true;
        public string ScopeSeparator { get; set; } = " ";

        public string IdentityServerBaseUrl { get; set; } = string.Empty;
        public string ApiScope { get; set; } = string.Empty;
        public string[] AllowScopes { get; set; } = Array.Empty<string>();


        /// <summary>
        /// For example ["openid", "profile"] with a space separator gives "openid profile"; an
        /// empty array gives an empty string.
        /// </summary>
        public string ScopesString => string.Join(ScopeSeparator, AllowScopes);

    }

    public class JwtOptions
    {
        public string KeyId { get; set; } = string.Empty;
        public string Modulus { get; set; } = string.Empty;
        public string Exponent { get; set; } = string.Empty;
        public string Issuer { get; set; } = string.Empty;
        public string Audience { get; set; } = string.Empty;
        public bool ValidateLifetime { get; set; } = true;
        public int ClockSkewMinutes { get; set; } = 5;

        /// <summary>
        /// ClockSkewMinutes 5 becomes a five-minute TimeSpan.
        /// </summary>
        public TimeSpan ClockSkew => TimeSpan.FromMinutes(ClockSkewMinutes);
    }

    public class RateLimitConfig
    {
        /// <summary>
        /// ConfigureRateLimiting reads Enabled to decide whether to add the rate limiter, and only
        /// prints Limit and PeriodMinutes.
        /// </summary>
        public bool Enabled { get; set; } = true;
        public int Limit { get; set; } = 100;
        public int PeriodMinutes { get; set; } = 1;
    }
}
