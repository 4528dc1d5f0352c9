/*
 * Asynchronous read and write of LauncherSettings; the cancellation tokens are optional on both.
 */
using RalmeRio.Models;

namespace RalmeRio.Services;

public interface ILauncherSettingsStore
{
    Task<LauncherSettings> ReadAsync(CancellationToken cancellationToken = default);
    Task WriteAsync(LauncherSettings settings, CancellationToken cancellationToken = default);
}
