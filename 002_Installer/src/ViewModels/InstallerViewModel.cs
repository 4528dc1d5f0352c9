using System;
using System.ComponentModel;
using System.Diagnostics; // Launches RalmeRio.exe after a successful install.
using System.Globalization; // Invariant locale for the "Installing · 62%" label.
using System.IO;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Installer.ViewModels;

// ViewModel for the installer window: choosing an install folder, watching the copy,
// and recovering from a failed install.
//
// The actual copy is delegated to InstallOperation. The view-model takes that
// work as a delegate so the state logic stays unit-testable without touching the
// real file system.
//
// The install is per-user, so the view-model runs unelevated.
public partial class InstallerViewModel : ObservableObject
{
    // The per-user directory proposed on first launch: Local AppData\Programs\TaskbarFantasy,
    // so the out-of-the-box path never writes under Program Files.
    private const string DefaultInstallSubPath = @"Programs\TaskbarFantasy";

    private const string LauncherExeName = "RalmeRio.exe";

    // The message shown when the target folder is not writable (a previous install in
    // Program Files, or a read-only path). Plain English.
    public const string WriteErrorMessage =
        "Could not write to this folder. Choose another folder, then try again.";

    private readonly Func<string, bool, IProgress<InstallProgressReport>, CancellationToken, Task>
        runInstall;
    private readonly Action<string> removePreviousInstall;

    // An existing per-user install, recorded by the last successful install, or
    // null on a first run. It drives both the "Already installed in ..." note on the
    // choice page and the switch-location guard on INSTALL NOW.
    public string? ExistingInstallLocation { get; }

    // True when that existing install is somewhere else: the signal to confirm first.
    public bool IsInstalledElsewhere => ExistingInstallLocation is { } existing
        && !SamePath(existing, InstallDirectory);

    /// <summary>
    /// This note is only meaningful when ExistingInstallLocation is set. When it is null, the
    /// concatenation yields the bare prefix.
    /// </summary>
    public string ExistingInstallNote => "Already installed in " + ExistingInstallLocation;

    // The body of the confirmation popover.
    public string MoveConfirmText =>
        "Taskbar Fantasy is installed in " + ExistingInstallLocation
        + ". Installing here deletes that folder, and the game downloads again.";

    [ObservableProperty]
    private bool licenseAccepted;

    [ObservableProperty]
    private bool createDesktopShortcut = true;

    [ObservableProperty]
    private string installDirectory;

    [ObservableProperty]
    private bool isInstalling;

    [ObservableProperty]
    private double installProgress;

    [ObservableProperty]
    private string statusText = "Ready to install";

    [ObservableProperty]
    private bool hasError;

    [ObservableProperty]
    private string errorMessage = string.Empty;

    // Set after a successful install; CanInstall reads it, so a spurious Install Now
    // after a finished install is refused.
    [ObservableProperty]
    private bool installComplete;

    // The license popover, shown from "Read the license agreement".
    [ObservableProperty]
    private bool isLicenseOpen;

    // The switch-location popover, shown from INSTALL NOW when the folder changes.
    [ObservableProperty]
    private bool isMoveConfirmOpen;

    /// <summary>
    /// HasError is not part of this check, so INSTALL NOW stays usable on the error page.
    /// </summary>
    public bool CanInstall =>
        LicenseAccepted && !IsInstalling && !InstallComplete;

    // The first page, shown while nothing is installing and no error is pending.
    public bool IsFirstPage => !IsInstalling && !InstallComplete && !HasError;

    // The failure note, shown after a failed install.
    public bool IsErrorPage => HasError && !IsInstalling && !InstallComplete;

    // Bindable label for the install button, carrying the live percentage while the
    // copy runs ("Install Now", then "Installing · 62%").
    public string InstallButtonLabel =>
        IsInstalling
            ? "Installing · "
              + Math.Floor(InstallProgress).ToString(CultureInfo.InvariantCulture) + "%"
            : "Install Now";

    // The grey hint next to the button, so the user knows why it is inert.
    public string InstallHint =>
        CanInstall || IsInstalling ? string.Empty : "Tick the agreement above to continue";

    // The install path strip on the spinner page.
    public string InstallingToText => "Installing to " + InstallDirectory;

    // The spinner ring: progress as a fraction, and as a sweep of a full 360° circle.
    public double RingProgress => Math.Clamp(InstallProgress / 100.0, 0.0, 1.0);

    /// <summary>
    /// For example, 25% gives 0.25 × 360 = a 90° sweep.
    /// </summary>
    public double RingSweepAngle => RingProgress * 360.0;

    // Asks the window for a folder; the code-behind supplies it. A null
    // result means the user cancelled, and the current folder is kept.
    public Func<Task<string?>>? PickFolder { get; set; }

    // Asks the window to close (Launch game, after a successful install).
    public Action? RequestClose { get; set; }

    /// <summary>
    /// Only this constructor touches the registry and the real file system. The internal one takes
    /// the same work as parameters.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public InstallerViewModel()
        : this(
            InstallOperation.TryReadRegisteredInstallLocation(),
            runInstall: (directory, desktop, progress, token) =>
                InstallOperation.RunAsync(directory, desktop, progress, token),
            removePreviousInstall: InstallOperation.TryRemovePreviousInstall)
    {
    }

    // Test seam: delegate the filesystem/registry work instead of hitting the real OS.
    // existingInstallLocation is what the registry records, or null on a clean machine.
    internal InstallerViewModel(
        string? existingInstallLocation,
        Func<string, bool, IProgress<InstallProgressReport>, CancellationToken, Task> runInstall,
        Action<string> removePreviousInstall)
    {
        // A blank or whitespace registry value counts as no install. That turns off both the
        // "Already installed" note and the move confirmation.
        ExistingInstallLocation = string.IsNullOrWhiteSpace(existingInstallLocation)
            ? null
            : existingInstallLocation;
        this.runInstall = runInstall;
        this.removePreviousInstall = removePreviousInstall;
        // An existing install supplies the prefilled folder; a
        // first run gets the per-user Programs folder.
        installDirectory = ExistingInstallLocation
            ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                DefaultInstallSubPath);
    }

    // The Browse button.
    [RelayCommand]
    private async Task BrowseAsync()
    {
        // If the window never supplies a picker, Browse does nothing and the folder stays as it
        // is.
        if (PickFolder == null)
        {
            return;
        }

        var selected = await PickFolder();
        if (selected != null)
        {
            InstallDirectory = selected;
        }
    }

    // "Read the license agreement" link: open the license popover.
    [RelayCommand]
    private void OpenLicense()
    {
        IsLicenseOpen = true;
    }

    // The popover's X close button.
    [RelayCommand]
    private void CloseLicense()
    {
        IsLicenseOpen = false;
    }

    // The popover's AGREE button: tick the box, then close.
    [RelayCommand]
    private void AgreeToLicense()
    {
        LicenseAccepted = true;
        IsLicenseOpen = false;
    }

    // Closes both popovers.
    public void ClosePopups()
    {
        IsLicenseOpen = false;
        IsMoveConfirmOpen = false;
    }

    /// <summary>
    /// INSTALL NOW is enabled only while the license is accepted, no install is running, and no
    /// install has finished.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanInstall))]
    private async Task InstallNowAsync()
    {
        // Confirm-before-move guard.
        if (IsInstalledElsewhere)
        {
            // Nothing installs here. The install waits for INSTALL HERE or CANCEL in the popover.
            IsMoveConfirmOpen = true;
        }
        else
        {
            await InstallAsync(removePrevious: false);
        }
    }

    // The confirmation's CANCEL button.
    [RelayCommand]
    private void CancelMove()
    {
        IsMoveConfirmOpen = false;
    }

    // The confirmation's INSTALL HERE button: the install carries the removal first.
    [RelayCommand]
    private async Task MoveAndInstallAsync()
    {
        // The popover closes before the install starts, so it is not left open over the spinner
        // page.
        IsMoveConfirmOpen = false;
        await InstallAsync(removePrevious: true);
    }

    // TRY AGAIN re-runs the same install, carrying the removal along when the move
    // was the thing that failed (so the retry does not just rewrite the old folder).
    [RelayCommand]
    private Task TryAgainAsync()
    {
        // IsInstalledElsewhere is recomputed from the current folder. If the user browsed back to
        // the recorded location after a failure, the retry no longer deletes it.
        return InstallAsync(removePrevious: IsInstalledElsewhere);
    }

    // Runs the install, removing the previous location first when asked to.
    private async Task InstallAsync(bool removePrevious)
    {
        // IsInstalling is set first so NotifyPage disables INSTALL NOW before any other step runs.
        // This keeps a second click from starting a parallel install.
        IsInstalling = true;
        HasError = false;
        ErrorMessage = string.Empty;
        InstallProgress = 0.0;
        StatusText = "Preparing…";

        try
        {
            // The removal runs inside the try, before the copy, so a removal that throws lands in
            // the same catch blocks as a failed copy and the new folder is never written.
            if (removePrevious && ExistingInstallLocation is { } previous)
            {
                StatusText = "Removing the previous install…";
                removePreviousInstall(previous);
            }

            // Progress<T> captures the current synchronization context when it is built. Building
            // it here, on the UI thread, means the report callbacks post back there and can set
            // bound properties directly.
            var progress = new Progress<InstallProgressReport>(report =>
            {
                StatusText = report.StatusText;
                InstallProgress = report.PercentComplete;
            });

            await runInstall(InstallDirectory, CreateDesktopShortcut, progress, CancellationToken.None);

            // Forces the ring full, because the last progress report may stop short of 100.
            InstallProgress = 100.0;
            InstallComplete = true;
            StatusText = "Installed.";
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException)
        {
            HasError = true;
            ErrorMessage = WriteErrorMessage;
            StatusText = "Install failed.";
        }
        catch (Exception ex)
        {
            HasError = true;
            ErrorMessage = "Setup could not finish: " + ex.Message + " Try again, or choose another folder.";
            StatusText = "Install failed.";
        }
        finally
        {
            // Always runs, so IsInstalling drops back even after a failure. CanInstall then
            // depends only on the license and InstallComplete, which lets TRY AGAIN and INSTALL
            // NOW run again.
            IsInstalling = false;
        }
    }

    // "Launch game": start RalmeRio.exe from the freshly installed location, then close.
    [RelayCommand]
    private void LaunchGame()
    {
        try
        {
            Process.Start(new ProcessStartInfo(
                Path.Combine(InstallDirectory, LauncherExeName))
            {
                WorkingDirectory = InstallDirectory,
                UseShellExecute = true
            });
            // The close is requested only after Process.Start returns. A failed start throws
            // before this line and leaves the window open.
            RequestClose?.Invoke();
        }
        catch (Win32Exception ex)
        {
            // Surface the error and stay open rather than closing into nothing.
            HasError = true;
            ErrorMessage = "Could not launch the game: " + ex.Message;
        }
    }

    // Same folder, ignoring a trailing separator and case - the folder the
    // registry records should equal what Browse picks again.
    private static bool SamePath(string a, string b)
    {
        try
        {
            // Full paths are compared with their trailing separators trimmed and case ignored. For
            // example, "C:\Games\Melsavia\" and "c:\games\melsavia" count as the same folder, so no
            // confirmation is shown.
            return string.Equals(
                Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (
            ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // When GetFullPath rejects a path, the raw strings are compared instead, still
            // ignoring case, so the check never throws.
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }

    // Re-raises the notifications for the properties computed from several state
    // fields at once, and refreshes the install button.
    private void NotifyPage()
    {
        OnPropertyChanged(nameof(CanInstall));
        OnPropertyChanged(nameof(IsFirstPage));
        OnPropertyChanged(nameof(IsErrorPage));
        OnPropertyChanged(nameof(InstallButtonLabel));
        OnPropertyChanged(nameof(InstallHint));
        // CanInstall is computed, so the generated command only re-queries it when told to.
        // Without this call the button would stay disabled or enabled out of step with the state.
        InstallNowCommand.NotifyCanExecuteChanged();
    }

    partial void OnLicenseAcceptedChanged(bool value) => NotifyPage();

    /// <summary>
    /// A folder change does not affect CanInstall, so only the path-dependent texts are raised
    /// here.
    /// </summary>
    partial void OnInstallDirectoryChanged(string value)
    {
        OnPropertyChanged(nameof(IsInstalledElsewhere));
        OnPropertyChanged(nameof(InstallingToText));
    }

    partial void OnIsInstallingChanged(bool value) => NotifyPage();

    partial void OnInstallProgressChanged(double value)
    {
        OnPropertyChanged(nameof(InstallButtonLabel));
        OnPropertyChanged(nameof(RingProgress));
        OnPropertyChanged(nameof(RingSweepAngle));
    }

    partial void OnHasErrorChanged(bool value) => NotifyPage();

    partial void OnInstallCompleteChanged(bool value) => NotifyPage();
}
