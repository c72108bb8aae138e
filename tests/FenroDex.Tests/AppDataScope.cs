namespace FenroDex.Tests;

/// <summary>Points the per-user app-data folders at a fresh temporary folder for one test.</summary>
public sealed class AppDataScope : IDisposable
{
    /// <summary>
    /// Both variables are redirected because on Unix .NET resolves LocalApplicationData from
    /// XDG_DATA_HOME and ApplicationData from XDG_CONFIG_HOME.
    /// </summary>
    private static readonly string[] Vars = { "XDG_DATA_HOME", "XDG_CONFIG_HOME" };
    private readonly Dictionary<string, string?> _old = new();
    public string Root { get; } = Directory.CreateTempSubdirectory("fenrodex-").FullName;

    public AppDataScope()
    {
        foreach (var v in Vars)
        {
            // A null here means the variable was unset, and restoring null removes it again.
            _old[v] = Environment.GetEnvironmentVariable(v);
            Environment.SetEnvironmentVariable(v, Root);
        }
    }

    public void Dispose()
    {
        foreach (var (v, old) in _old) Environment.SetEnvironmentVariable(v, old);
        // A file still held open must not fail the test during cleanup.
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}

/// <summary>Tests that touch the app-data folder run one at a time.</summary>
[CollectionDefinition("AppData", DisableParallelization = true)]
public sealed class AppDataCollection { }
