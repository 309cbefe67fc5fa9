/*
 * Loads the settings used by the middleware from autoauthapisettings.json, resolved against the
 * process's current directory, and caches them in a static field. The first read of Options writes
 * a default file if none exists, then parses it. The JSON must have a root property named
 * AutoAuthWasmOptions in any letter case. Only a successful parse is cached: an empty file,
 * invalid JSON or an I/O error returns fresh defaults without caching, so the next read of Options
 * tries the file again. Reload clears the cache and rereads, while EnsureConfigFileExists only
 * writes the default file.
 */
using System.Text.Json;

namespace MelroTec.AutoGenerator.Auth
{
    public static class AutoAuthConfig
    {
        /// <summary>
        /// Null until a parse succeeds; the failure paths never set it.
        /// </summary>
        private static AutoAuthWasmOptions? _options;
        public static readonly string ConfigFileName = "autoauthapisettings.json";

        public static AutoAuthWasmOptions Options
        {
            // Each read while the cache is empty does file I/O.
            get { return _options ?? LoadConfig(); }
        }

        // Load config from file or create default
        private static AutoAuthWasmOptions LoadConfig()
        {
            try
            {
                // LoadFromFile catches its own reading and parsing errors. This catch covers what
                // escapes it, such as a failure while writing the default file, which happens
                // outside its inner try.
                return LoadFromFile(ConfigFileName);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ Error loading config: {ex.Message}");
                return new AutoAuthWasmOptions();
            }
        }

        // Load configuration from specific file
        private static AutoAuthWasmOptions LoadFromFile(string configFile)
        {
            // Check if file exists
            if (!File.Exists(configFile))
            {
                Console.WriteLine($"Config file not found: {configFile}");
                Console.WriteLine("Creating default config file...");
                // The default file is written and then read back below, so a first run ends with
                // the file's defaults cached.
                CreateDefaultConfigFile(configFile);
            }

            try
            {
                // Read and parse the JSON file
                string jsonContent = File.ReadAllText(configFile);

                // Validate JSON content
                if (string.IsNullOrWhiteSpace(jsonContent))
                {
                    // Whitespace-only content counts as empty; defaults are returned but not
                    // cached.
                    Console.WriteLine($"Config file is empty: {configFile}");
                    return new AutoAuthWasmOptions();
                }

                // Parse the JSON
                // Case-insensitive matching lets the camelCase names written by the generators
                // bind to these PascalCase properties.
                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                };

                // A JSON null root or a null wrapper property falls back to defaults, and a
                // missing property keeps the wrapper's initialized value. Sections and properties
                // absent from the file keep their class defaults. For example,
                // {"autoAuthWasmOptions":{"apiOptions":{"title":"Shop"}}} yields Title "Shop" with
                // Version "v1" and Swagger enabled.
                _options = JsonSerializer.Deserialize<AutoAuthWasmOptionsWrapper>(jsonContent, options)?.AutoAuthWasmOptions
                           ?? new AutoAuthWasmOptions();

                Console.WriteLine($"✅ Loaded config from: {configFile}");
                return _options;
            }
            catch (JsonException jsonEx)
            {
                // This is raised for malformed JSON and for values of the wrong type, such as a
                // string where a bool is expected.
                Console.WriteLine($"Invalid JSON in {configFile}: {jsonEx.Message}");
                return new AutoAuthWasmOptions();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ Error loading config from {configFile}: {ex.Message}");
                return new AutoAuthWasmOptions();
            }
        }

        // Reload configuration
        public static void Reload()
        {
            _options = null;
            // The result is discarded and reaches the cache only when parsing succeeds. Otherwise
            // _options stays null and the next Options read retries.
            LoadConfig();
        }

        // Print current configuration
        public static void PrintCurrentConfig()
        {
            var config = Options;
            Console.WriteLine("=== Current Configuration ===");
            Console.WriteLine($"API Title: {config.ApiOptions.Title}");
            Console.WriteLine($"API Version: {config.ApiOptions.Version}");
            Console.WriteLine($"Swagger Enabled: {config.ApiOptions.EnableSwagger}");
            Console.WriteLine($"CORS Enabled: {config.ApiOptions.EnableCors}");
            Console.WriteLine($"Allowed Origins: {string.Join(", ", config.ApiOptions.AllowedOrigins)}");
            Console.WriteLine($"Salla Base URL: {config.ApiSalla.BaseUrl}");
            Console.WriteLine($"OAuth Client ID: {config.ApiOAuth.ClientId}");
            Console.WriteLine($"OAuth Scopes: {config.ApiOAuth.ScopesString}");
            Console.WriteLine($"JWT Issuer: {config.JwtSettings.Issuer}");
            Console.WriteLine($"JWT Audience: {config.JwtSettings.Audience}");
            Console.WriteLine("=============================");
        }

        // Create default config file if it doesn't exist
        public static void EnsureConfigFileExists()
        {
            // Never overwrites an existing file and does not load it.
            if (!File.Exists(ConfigFileName))
            {
                Console.WriteLine($"Creating default config file: {ConfigFileName}");
                CreateDefaultConfigFile(ConfigFileName);
            }
        }

        // Create default configuration file
        private static void CreateDefaultConfigFile(string filePath)
        {
            // The anonymous object mirrors AutoAuthWasmOptions and its default values. The
            // camelCase policy writes names like autoAuthWasmOptions, which the case-insensitive
            // read above binds back.
            string defaultConfig = JsonSerializer.Serialize(new
            {
                AutoAuthWasmOptions = new
                {
                    ApiOptions = new
                    {
                        Title = "API",
                        Version = "v1",
                        EnableSwagger = true,
                        EnableCors = true,
                        AllowedOrigins = Array.Empty<string>(),
                        RateLimit = new
                        {
                            Enabled = true,
                            Limit = 100,
                            PeriodMinutes = 1
                        }
                    },
                    ApiSalla = new
                    {
                        BaseUrl = "",
                        ApiVersion = "v2",
                        TimeoutSeconds = 30,
                        RetryCount = 3
                    },
                    ApiOAuth = new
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
                    JwtSettings = new
                    {
                        KeyId = "",
                        Modulus = "",
                        Exponent = "",
                        Issuer = "",
                        Audience = "",
                        ValidateLifetime = true,
                        ClockSkewMinutes = 5
                    }
                }
            }, new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            });

            // Overwrites any file at the path; both callers check that none exists first.
            File.WriteAllText(filePath, defaultConfig);
        }
    }

    // Wrapper class for JSON deserialization
    public class AutoAuthWasmOptionsWrapper
    {
        /// <summary>
        /// The initializer gives defaults when the root object lacks this property.
        /// </summary>
        public AutoAuthWasmOptions AutoAuthWasmOptions { get; set; } = new();
    }
}
