using System.Runtime.CompilerServices;

// One test at a time: the launcher sees a game started by any test as its own running game.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalmeRio.Tests;

internal static class TestEnvironment
{
    /// <summary>Keeps the registry stand-in's keys in a folder of this test run, away from the user's own.</summary>
    [ModuleInitializer]
    internal static void Initialize() =>
        Environment.SetEnvironmentVariable("REGISTRY_STUB_DIR", TempFolder("registry"));

    /// <summary>A new empty folder under the system temp folder.</summary>
    internal static string TempFolder(string name) =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ralmerio-tests", name + "-" + Guid.NewGuid().ToString("N"))).FullName;
}
