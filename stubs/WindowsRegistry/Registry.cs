// Stand-in for the Windows registry, compiled into the Installer and the Uninstaller when they are
// not built on Windows (where .NET's Registry.CurrentUser is null). It holds only the members those
// two call. A key is a folder and its values sit in the folder's values.json, under the per-user
// root ~/.local/share/WindowsRegistry, or the folder that REGISTRY_STUB_DIR names, so what the
// Installer writes in one process the Uninstaller reads in the next.
using System.Text.Json;

namespace Microsoft.Win32;

internal enum RegistryValueKind
{
    String = 1,
    DWord = 4,
}

internal static class Registry
{
    public static RegistryKey CurrentUser => new(Path.Combine(
        Environment.GetEnvironmentVariable("REGISTRY_STUB_DIR") is { Length: > 0 } root
            ? root
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WindowsRegistry"),
        "HKEY_CURRENT_USER"));
}

internal sealed class RegistryKey(string directory) : IDisposable
{
    private string ValuesPath => Path.Combine(directory, "values.json");

    public RegistryKey? OpenSubKey(string name) =>
        Directory.Exists(SubKeyPath(name)) ? new RegistryKey(SubKeyPath(name)) : null;

    public RegistryKey CreateSubKey(string name)
    {
        Directory.CreateDirectory(SubKeyPath(name));
        return new RegistryKey(SubKeyPath(name));
    }

    public void DeleteSubKeyTree(string name, bool throwOnMissingSubKey)
    {
        if (Directory.Exists(SubKeyPath(name)))
        {
            Directory.Delete(SubKeyPath(name), recursive: true);
        }
        else if (throwOnMissingSubKey)
        {
            throw new ArgumentException($"The registry key '{name}' does not exist.", nameof(name));
        }
    }

    public object? GetValue(string name)
    {
        if (!ReadValues().TryGetValue(name, out JsonElement value))
        {
            return null;
        }

        return value.ValueKind == JsonValueKind.Number ? value.GetInt32() : value.GetString();
    }

    public void SetValue(string name, object value) =>
        SetValue(name, value, value is int ? RegistryValueKind.DWord : RegistryValueKind.String);

    public void SetValue(string name, object value, RegistryValueKind valueKind)
    {
        Dictionary<string, object?> values = ReadValues().ToDictionary(pair => pair.Key, pair => (object?)pair.Value);
        values[name] = valueKind == RegistryValueKind.DWord ? Convert.ToInt32(value) : value.ToString();
        File.WriteAllText(ValuesPath, JsonSerializer.Serialize(values));
    }

    public void Dispose()
    {
    }

    private string SubKeyPath(string name) =>
        Path.Combine([directory, .. name.Split('\\', StringSplitOptions.RemoveEmptyEntries)]);

    private Dictionary<string, JsonElement> ReadValues() =>
        File.Exists(ValuesPath)
            ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(ValuesPath)) ?? []
            : [];
}
