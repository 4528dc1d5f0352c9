/*
 * Checks the Installer end to end and through its view model. InstallOperation writes real files,
 * shortcuts and a registry entry under a temp folder, then UninstallOperation removes them.
 * Another test runs the Uninstaller built into the embedded payload as its own process, twice. The
 * view model tests pass lambdas for installing and removing that only record their calls, so the
 * page flow and error messages are checked without touching the disk.
 */
using System.IO.Compression;
using Installer;
using Installer.ViewModels;
using Uninstaller;

namespace RalmeRio.Tests;

/// <summary>The Installer's jobs, through InstallerViewModel and InstallOperation.</summary>
public class InstallerTests
{
    [Fact]
    public async Task InstallThenUninstallLeavesNothingBehind()
    {
        string root = TestEnvironment.TempFolder("installer");
        string install = Path.Combine(root, "Taskbar Fantasy");
        string startMenu = Path.Combine(root, "Start Menu", "Taskbar Fantasy");
        string desktop = Path.Combine(root, "Desktop");
        // A fresh GUID per run, so this registration never meets one from another test or run.
        string key = @"Software\Tests\" + Guid.NewGuid();
        // Each entry holds its own name, which lets the content checks below compare each file
        // with its path.
        byte[] payload = Payload("RalmeRio.exe", "Updater.exe", "Uninstaller.exe", "runtimes/lib.so");
        List<double> progress = [];

        await InstallOperation.RunAsync(
            install, key, startMenu, () => new MemoryStream(payload), "1.2.3",
            new SynchronousProgress(report => progress.Add(report.PercentComplete)), CancellationToken.None, desktop);

        // Exactly these four steps arrive in order, because SynchronousProgress reports on the
        // calling thread; a posting IProgress could still be delivering when the await returns.
        Assert.Equal([0, 60, 90, 100], progress);
        Assert.Equal("runtimes/lib.so", File.ReadAllText(Path.Combine(install, "runtimes/lib.so")));
        Assert.Contains("\"version\":\"1.2.3\"", File.ReadAllText(Path.Combine(install, "installed-launcher-manifest.json")));
        string launcher = Path.Combine(install, "RalmeRio.exe");
        // Each shortcut is expected to target the installed program and to start in the install
        // folder.
        Assert.Equal((launcher, install), ShellShortcutTests.Read(Path.Combine(desktop, "Taskbar Fantasy.lnk")));
        Assert.Equal((launcher, install), ShellShortcutTests.Read(Path.Combine(startMenu, "Taskbar Fantasy.lnk")));
        Assert.Equal(
            (Path.Combine(install, "Uninstaller.exe"), install),
            ShellShortcutTests.Read(Path.Combine(startMenu, "Uninstall Taskbar Fantasy.lnk")));
        Assert.Equal(install, InstallOperation.TryReadRegisteredInstallLocation(key));

        UninstallOperationResult result = UninstallOperation.Run(key, desktop);

        Assert.True(result.Success, result.ErrorMessage);
        // Uninstalling empties the install and desktop folders but leaves both folders in place.
        Assert.Empty(Directory.GetFileSystemEntries(install));
        Assert.Empty(Directory.GetFileSystemEntries(desktop));
        Assert.Null(InstallOperation.TryReadRegisteredInstallLocation(key));
    }

    [Fact]
    public async Task TheBuildEmbedsThePayloadWhoseInstalledUninstallerRunsAgainAfterTheUninstall()
    {
        // A factory rather than one stream, because the payload is read twice: once for the checks
        // below and once by the install.
        Func<Stream> embeddedPayload = () => typeof(InstallOperation).Assembly.GetManifestResourceStream("Installer.LauncherPayload.zip")!;
        using (ZipArchive zip = new(embeddedPayload()))
        {
            foreach (string program in new[] { "RalmeRio.exe", "Updater.exe", "Uninstaller.exe" })
            {
                ZipArchiveEntry? entry = zip.GetEntry(program);
                Assert.NotNull(entry);
                // The owner's execute bit of the unix mode, which extraction restores off Windows.
                Assert.True(OperatingSystem.IsWindows() || ((entry.ExternalAttributes >> 16) & 0x40) != 0, program);
            }
        }

        using StreamReader version = new(typeof(InstallOperation).Assembly.GetManifestResourceStream("Installer.LauncherPayload.version.txt")!);
        // The version text must parse as a Version once trimmed.
        Assert.True(Version.TryParse(version.ReadToEnd().Trim(), out _));

        // The installed Uninstaller runs from the install folder, and again once it has emptied it.
        // On Linux the Start Menu folder is "", so the group resolves under the working directory.
        string root = TestEnvironment.TempFolder("installer-payload");
        string install = Path.Combine(root, "Taskbar Fantasy");
        // Uses the Uninstaller's own key path, since the separate process reads the registration
        // from that key; no desktop folder is passed.
        await InstallOperation.RunAsync(
            install, UninstallOperation.RegistryKeyPath, Path.Combine(root, "Programs", "Taskbar Fantasy"), embeddedPayload, "1.2.3",
            new SynchronousProgress(_ => { }), CancellationToken.None);
        string uninstaller = Path.Combine(install, "Uninstaller.exe");

        (int exitCode, string output) = await UpdaterTests.RunAsync(root, uninstaller);

        Assert.Equal(0, exitCode);
        // Only the running Uninstaller.exe is left in the folder after the first run.
        Assert.Equal(["Uninstaller.exe"], Directory.GetFileSystemEntries(install).Select(Path.GetFileName));

        (exitCode, output) = await UpdaterTests.RunAsync(root, uninstaller);

        // The second run exits with 1, because the first run removed the registration.
        Assert.Equal(1, exitCode);
        Assert.Contains("No Taskbar Fantasy Launcher install was found registered for this user.", output);
    }

    [Fact]
    public async Task InstallNowOverAnInstallElsewhereAsksFirstAndCancelInstallsNothing()
    {
        List<string> calls = [];
        InstallerViewModel vm = new(
            "/games/old",
            (directory, _, _, _) =>
            {
                calls.Add("install " + directory);
                return Task.CompletedTask;
            },
            previous => calls.Add("remove " + previous))
        {
            InstallDirectory = "/games/new",
            LicenseAccepted = true,
        };

        await vm.InstallNowCommand.ExecuteAsync(null);
        // The existing install at /games/old differs from the chosen folder, so Install Now stops
        // to ask before running either delegate.
        Assert.True(vm.IsMoveConfirmOpen);
        vm.CancelMoveCommand.Execute(null);

        Assert.False(vm.IsMoveConfirmOpen);
        Assert.True(vm.IsFirstPage);
        Assert.Empty(calls);
    }

    [Fact]
    public async Task TryAgainAfterAFailedMoveRemovesTheOldInstallAgain()
    {
        List<string> calls = [];
        InstallerViewModel vm = new(
            "/games/old",
            (directory, _, _, _) =>
            {
                calls.Add("install " + directory);
                // Fails only on the second call recorded: the first install sees remove then
                // install, so Count is 2 and it throws; after Try Again, Count is 4 and it
                // succeeds.
                return calls.Count == 2 ? Task.FromException(new IOException("The folder is locked.")) : Task.CompletedTask;
            },
            previous => calls.Add("remove " + previous))
        {
            InstallDirectory = "/games/new",
            LicenseAccepted = true,
        };

        await vm.MoveAndInstallCommand.ExecuteAsync(null);
        Assert.True(vm.IsErrorPage);
        Assert.Equal(InstallerViewModel.WriteErrorMessage, vm.ErrorMessage);
        await vm.TryAgainCommand.ExecuteAsync(null);

        // Try Again repeats the removal of the old install before installing again.
        Assert.Equal(["remove /games/old", "install /games/new", "remove /games/old", "install /games/new"], calls);
        Assert.True(vm.InstallComplete);
    }

    /// <summary>
    /// Access and IO failures share the fixed write message; any other exception has its own
    /// message placed inside the generic text.
    /// </summary>
    public static TheoryData<Exception, string> Failures => new()
    {
        { new UnauthorizedAccessException("Access denied."), InstallerViewModel.WriteErrorMessage },
        { new InvalidDataException("The payload is damaged."), "Setup could not finish: The payload is damaged. Try again, or choose another folder." },
    };

    [Theory]
    [MemberData(nameof(Failures))]
    public async Task AFailedInstallShowsTheErrorPageWithItsMessage(Exception failure, string message)
    {
        // A null previous install skips the move confirmation, so Install Now goes straight to the
        // failing install.
        InstallerViewModel vm = new(null, (_, _, _, _) => Task.FromException(failure), _ => { })
        {
            LicenseAccepted = true,
        };

        await vm.InstallNowCommand.ExecuteAsync(null);

        Assert.True(vm.IsErrorPage);
        Assert.Equal(message, vm.ErrorMessage);
        // The command can run again after the failure, so the user can retry.
        Assert.True(vm.InstallNowCommand.CanExecute(null));
    }

    /// <summary>A zip in memory whose entries hold their own names.</summary>
    private static byte[] Payload(params string[] names)
    {
        using MemoryStream buffer = new();
        // The archive is disposed before ToArray so its central directory is written; reading the
        // buffer inside the block would give an incomplete zip.
        using (ZipArchive zip = new(buffer, ZipArchiveMode.Create))
        {
            foreach (string name in names)
            {
                using StreamWriter writer = new(zip.CreateEntry(name).Open());
                writer.Write(name);
            }
        }

        return buffer.ToArray();
    }

    /// <summary>Reports on the calling thread, so every report has arrived when the install returns.</summary>
    private sealed class SynchronousProgress(Action<InstallProgressReport> report) : IProgress<InstallProgressReport>
    {
        public void Report(InstallProgressReport value) => report(value);
    }
}
