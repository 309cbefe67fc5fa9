/*
 * Tests how AutoAuthConfig loads its settings file from the current folder. A missing file is
 * written with defaults. A wrapped file is read case-insensitively and merged with class defaults.
 * Empty, broken or unwrapped files give defaults and are left as they are. Options stays cached
 * until Reload. Each test runs in its own TestFolder, and parallel runs are turned off because the
 * current folder is shared by the whole process.
 */
using Xunit;

namespace MelroTec.AutoGenerator.Auth.Tests;

public class SettingsTests : IDisposable
{
    private readonly TestFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    [Fact]
    public void MissingFileIsWrittenWithDefaultsAndReadBack()
    {
        // The fresh folder has no file, so Reload has to create it before it can read.
        AutoAuthConfig.Reload();

        Assert.Contains("\"autoAuthWasmOptions\"", File.ReadAllText(AutoAuthConfig.ConfigFileName));
        // Only a parsed file is cached, so the same instance twice shows the written file was read.
        Assert.Same(AutoAuthConfig.Options, AutoAuthConfig.Options);
        Assert.Equal("API", AutoAuthConfig.Options.ApiOptions.Title);
        Assert.Equal(100, AutoAuthConfig.Options.ApiOptions.RateLimit.Limit);
        Assert.Empty(AutoAuthConfig.Options.ApiOAuth.AllowScopes);
    }

    [Fact]
    public void WrappedFileGivesItsValuesAndClassDefaultsForTheRest()
    {
        // Both the upper-case root key and the Pascal-case "Issuer" are read, so names match
        // without regard to case. Any value the file omits keeps its class default.
        File.WriteAllText(AutoAuthConfig.ConfigFileName,
            """{ "AUTOAUTHWASMOPTIONS": { "apiOptions": { "title": "Shop" }, "jwtSettings": { "Issuer": "https://id.test" } } }""");
        AutoAuthConfig.Reload();

        var options = AutoAuthConfig.Options;
        Assert.Equal("Shop", options.ApiOptions.Title);
        Assert.Equal("v1", options.ApiOptions.Version);
        Assert.Equal("https://id.test", options.JwtSettings.Issuer);
        Assert.Equal(TimeSpan.FromMinutes(5), options.JwtSettings.ClockSkew);
        Assert.Equal(30, options.ApiSalla.TimeoutSeconds);
        Assert.True(options.ApiOAuth.UsePkce);
    }

    /// <summary>
    /// Empty text, cut-off JSON and JSON without the autoAuthWasmOptions wrapper each fall back to
    /// defaults.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("{ \"autoAuthWasmOptions\": { ")]
    [InlineData("""{ "apiOptions": { "title": "Shop" } }""")]
    public void EmptyBrokenOrUnwrappedFileGivesDefaults(string content)
    {
        File.WriteAllText(AutoAuthConfig.ConfigFileName, content);
        AutoAuthConfig.Reload();

        Assert.Equal("API", AutoAuthConfig.Options.ApiOptions.Title);
        // The loader writes only a missing file, so bad content stays on disk unchanged.
        Assert.Equal(content, File.ReadAllText(AutoAuthConfig.ConfigFileName));
    }

    [Fact]
    public void ReloadPicksUpAChangedFile()
    {
        TestFolder.WriteSettings(new { apiOptions = new { title = "First" } });
        Assert.Equal("First", AutoAuthConfig.Options.ApiOptions.Title);

        File.WriteAllText(AutoAuthConfig.ConfigFileName, """{ "autoAuthWasmOptions": { "apiOptions": { "title": "Second" } } }""");
        // The options are cached, so the changed file is ignored until Reload is called.
        Assert.Equal("First", AutoAuthConfig.Options.ApiOptions.Title);

        AutoAuthConfig.Reload();
        Assert.Equal("Second", AutoAuthConfig.Options.ApiOptions.Title);
    }

    [Fact]
    public void PrintCurrentConfigPrintsTheLoadedValues()
    {
        TestFolder.WriteSettings(new
        {
            apiOptions = new { title = "Shop", allowedOrigins = new[] { "https://a.test", "https://b.test" } },
            apiSalla = new { baseUrl = "https://store.test" },
            apiOAuth = new { clientId = "client", allowScopes = new[] { "openid", "profile" } },
            jwtSettings = new { issuer = "https://id.test", audience = "api" }
        });
        var output = new StringWriter();
        var previous = Console.Out;
        // Console output is captured into the StringWriter; the finally block restores the old
        // writer even if printing throws, so later tests do not write into it.
        Console.SetOut(output);
        try
        {
            AutoAuthConfig.PrintCurrentConfig();
        }
        finally
        {
            Console.SetOut(previous);
        }

        var text = output.ToString();
        Assert.Contains("API Title: Shop", text);
        // Origins are joined with a comma and a space, while scopes below are joined with a single
        // space.
        Assert.Contains("Allowed Origins: https://a.test, https://b.test", text);
        Assert.Contains("Salla Base URL: https://store.test", text);
        Assert.Contains("OAuth Client ID: client", text);
        Assert.Contains("OAuth Scopes: openid profile", text);
        Assert.Contains("JWT Issuer: https://id.test", text);
        Assert.Contains("JWT Audience: api", text);
    }

    [Fact]
    public void EnsureConfigFileExistsWritesOnlyAMissingFile()
    {
        AutoAuthConfig.EnsureConfigFileExists();
        Assert.Contains("\"jwtSettings\"", File.ReadAllText(AutoAuthConfig.ConfigFileName));

        File.WriteAllText(AutoAuthConfig.ConfigFileName, "{}");
        // An existing file, even a bare "{}", is not overwritten.
        AutoAuthConfig.EnsureConfigFileExists();
        Assert.Equal("{}", File.ReadAllText(AutoAuthConfig.ConfigFileName));
    }

    [Fact]
    public void GeneratedFilesAreReadBackByTheLoader()
    {
        // The generator creates the nested new/dev folders. The loader reads only the current
        // folder, so the directory is changed before Reload.
        CreateConfigFile.GenerateEmptyWasmConfig(Path.Combine("new", "dev", AutoAuthConfig.ConfigFileName));
        Directory.SetCurrentDirectory(Path.Combine(_folder.FullPath, "new", "dev"));
        AutoAuthConfig.Reload();
        var wasm = AutoAuthConfig.Options;
        Assert.Equal("Name API - ", wasm.ApiOptions.Title);
        Assert.Equal(4, wasm.ApiOptions.AllowedOrigins.Length);
        Assert.False(wasm.ApiOptions.RateLimit.Enabled);
        Assert.Equal(60, wasm.ApiSalla.TimeoutSeconds);
        Assert.Equal("offline_access openid profile email", wasm.ApiOAuth.ScopesString);
        Assert.Equal("https://auth.example", wasm.JwtSettings.Issuer);

        // With no path, this writes into the current new/dev folder, so the next Reload sees its
        // values in place of the wasm ones.
        CreateConfigFile.GenerateEmptyConfig();
        AutoAuthConfig.Reload();
        Assert.Equal("", AutoAuthConfig.Options.ApiOptions.Title);
        Assert.True(AutoAuthConfig.Options.ApiOptions.RateLimit.Enabled);

        Directory.SetCurrentDirectory(_folder.FullPath);
        // Both generated files go into a "both" subfolder, and the one the loader finds there
        // carries the dev client id.
        CreateConfigFile.GenerateBothConfigs("both");
        Directory.SetCurrentDirectory(Path.Combine(_folder.FullPath, "both"));
        AutoAuthConfig.Reload();
        Assert.Equal("dev_client_id", AutoAuthConfig.Options.ApiOAuth.ClientId);
    }
}
