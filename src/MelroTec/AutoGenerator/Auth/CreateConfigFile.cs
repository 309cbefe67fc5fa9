/*
 * Writes settings files in the shape AutoAuthConfig reads: a root object with an
 * autoAuthWasmOptions property holding the settings sections. GenerateEmptyWasmConfig fills in a
 * development preset with localhost origins, placeholder credentials and rate limiting turned off.
 * GenerateEmptyConfig writes blank values matching the class defaults, and GenerateBothConfigs
 * writes only the development preset into a given directory. Each goes through SaveConfig, which
 * serializes with camelCase names and overwrites any existing file.
 */
using System.Text.Json;

namespace MelroTec.AutoGenerator.Auth
{
    public static class CreateConfigFile
    {
        /// <summary>
        /// Generate WASM config with development defaults
        /// </summary>
        public static void GenerateEmptyWasmConfig(string outputPath = "autoauthapisettings.json")
        {
            // Because AllowedOrigins is non-empty, ConfigureCors takes the explicit-origin branch
            // that also allows credentials. With RateLimit.Enabled false, no rate limiter is
            // added.
            var config = new AutoAuthWasmOptions
            {
                ApiOptions = new ApiOptions
                {
                    Title = "Name API - ",
                    Version = "v1",
                    EnableSwagger = true,
                    EnableCors = true,
                    AllowedOrigins = new[]
                    {
                        "http://localhost:3000",
                        "http://localhost:4200",
                        "http://localhost:5000",
                        "https://localhost:5001"
                    },
                    RateLimit = new RateLimitConfig
                    {
                        Enabled = false,
                        Limit = 1000,
                        PeriodMinutes = 1
                    }
                },
                ApiSalla = new ApiSallaOptions
                {
                    BaseUrl = "https://store-api.example",
                    ApiVersion = "v2",
                    TimeoutSeconds = 60,
                    RetryCount = 5
                },
                ApiOAuth = new ApiOAuthOptions
                {
                    ClientId = "dev_client_id",
                    ClientSecret = "dev_client_secret",
                    AppName = "dev",
                    UsePkce = true,
                    ScopeSeparator = " ",
                    IdentityServerBaseUrl = "https://auth-dev.example",
                    ApiScope = "API_SCOPE",
                    AllowScopes = new[] { "offline_access", "openid", "profile", "email" }
                },
                JwtSettings = new JwtOptions
                {
                    KeyId = "YOUR_KEY_ID",
                    Modulus = "YOUR_RSA_MODULUS",
                    Exponent = "AQAB",
                    Issuer = "https://auth.example",
                    Audience = "API_SCOPE",
                    ValidateLifetime = true,
                    ClockSkewMinutes = 5,
                }
            };

            SaveConfig(config, outputPath);
            Console.WriteLine($"Generated: {outputPath}");
        }

        /// <summary>
        /// Generate empty API config
        /// </summary>
        public static void GenerateEmptyConfig(string outputPath = "autoauthapisettings.json")
        {
            // The empty AllowedOrigins list makes ConfigureCors use the any-origin policy without
            // credentials.
            var config = new AutoAuthWasmOptions
            {
                ApiOptions = new ApiOptions
                {
                    Title = "",
                    Version = "v1",
                    EnableSwagger = true,
                    EnableCors = true,
                    AllowedOrigins = Array.Empty<string>(),
                    RateLimit = new RateLimitConfig
                    {
                        Enabled = true,
                        Limit = 100,
                        PeriodMinutes = 1
                    }
                },
                ApiSalla = new ApiSallaOptions
                {
                    BaseUrl = "",
                    ApiVersion = "v2",
                    TimeoutSeconds = 30,
                    RetryCount = 3
                },
                ApiOAuth = new ApiOAuthOptions
                {
                    ClientId = "",
                    ClientSecret = "",
                    AppName = "",
                    UsePkce = true,
                    ScopeSeparator = " ",
                    IdentityServerBaseUrl = "",
                    ApiScope = "",
                    AllowScopes = Array.Empty<string>()
                },
                JwtSettings = new JwtOptions
                {
                    KeyId = "",
                    Modulus = "",
                    Exponent = "",
                    Issuer = "",
                    Audience = "",
                    ValidateLifetime = true,
                    ClockSkewMinutes = 5,
                }
            };

            SaveConfig(config, outputPath);
            Console.WriteLine($"Generated empty: {outputPath}");
        }


        /// <summary>
        /// Generate the WASM config in the given directory
        /// </summary>
        public static void GenerateBothConfigs(string directory = ".")
        {
            // With the default directory this writes ./autoauthapisettings.json, the relative path
            // AutoAuthConfig reads when the process runs from that directory.
            GenerateEmptyWasmConfig(Path.Combine(directory, "autoauthapisettings.json"));
            Console.WriteLine("Generated both config files successfully!");
        }

        private static void SaveConfig(AutoAuthWasmOptions config, string outputPath)
        {
            // The anonymous wrapper supplies the root property, which camelCase writes as
            // autoAuthWasmOptions.
            var wrapper = new { AutoAuthWasmOptions = config };

            // Getter-only values such as FullApiUrl, ScopesString and ClockSkew are serialized
            // too. They are skipped when the file is read back because they have no setter.
            var jsonOptions = new JsonSerializerOptions
            {
                WriteIndented = true,
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            };

            var json = JsonSerializer.Serialize(wrapper, jsonOptions);

            // Ensure directory exists
            var directory = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            File.WriteAllText(outputPath, json);
        }
    }
}
