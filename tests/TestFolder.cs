using System.Text.Json;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MelroTec.AutoGenerator.Auth.Tests;

/// <summary>
/// AutoAuthConfig reads the process's current folder, so each test runs in a fresh temporary one.
/// </summary>
public sealed class TestFolder : IDisposable
{
    private readonly string _previous = Directory.GetCurrentDirectory();

    public string FullPath { get; } = Directory.CreateTempSubdirectory("autoauth-").FullName;

    public TestFolder() => Directory.SetCurrentDirectory(FullPath);

    /// <summary>Writes the wrapped settings file and reloads it.</summary>
    public static void WriteSettings(object autoAuthWasmOptions)
    {
        File.WriteAllText(AutoAuthConfig.ConfigFileName, JsonSerializer.Serialize(new { autoAuthWasmOptions }));
        AutoAuthConfig.Reload();
    }

    public void Dispose()
    {
        Directory.SetCurrentDirectory(_previous);
        Directory.Delete(FullPath, true);
    }
}
