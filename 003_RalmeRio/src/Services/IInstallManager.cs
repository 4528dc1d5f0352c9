/*
 * Uninstall entry point that reports its outcome as an InstallOperationResult.
 */
namespace RalmeRio.Services;

public interface IInstallManager
{
    InstallOperationResult TryUninstall();
}
