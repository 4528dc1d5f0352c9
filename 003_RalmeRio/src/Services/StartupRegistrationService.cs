using System.Runtime.Versioning;
using Microsoft.Win32;

namespace RalmeRio.Services;

/// <summary>
/// Windows: starts the launcher with Windows through the per-user Run entry.
/// </summary>
[SupportedOSPlatform("windows")]
public class StartupRegistrationService : IStartupRegistrationService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "RalmeRio";

    public bool IsSupported => true;

    public bool IsRegistered()
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        return key?.GetValue(ValueName) is string;
    }

    public void SetRegistered(bool registered)
    {
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
        if (registered)
        {
            // Quoted, so a launcher folder with spaces still starts.
            key.SetValue(ValueName, $"\"{Environment.ProcessPath}\"");
        }
        else
        {
            key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
    }
}

/// <summary>
/// Where the launcher cannot start with the system; Settings shows the option as unavailable.
/// </summary>
public class UnsupportedStartupRegistrationService : IStartupRegistrationService
{
    public bool IsSupported => false;

    public bool IsRegistered() => false;

    public void SetRegistered(bool registered)
    {
    }
}
