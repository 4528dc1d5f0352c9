/*
 * Backs the settings window: start with Windows, close-button behaviour, update channel and
 * version display. The constructor loads the startup registration and the current channel
 * synchronously, then reads the saved close action in the background. The IsLoaded and
 * closeActionLoaded flags stop the change handlers from writing settings while those loads assign
 * values. Each save reads the whole settings record and writes back a copy with one field changed.
 * Switching channels and closing the window are handed to the RequestChannelSwitch and
 * RequestClose callbacks set by the owner.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalmeRio.Models;
using RalmeRio.Services;

namespace RalmeRio.ViewModels;

public partial class SettingsViewModel : ViewModelBase
{
    private readonly ILauncherSettingsStore settingsStore;
    private readonly IStartupRegistrationService startupRegistrationService;
    private readonly ChannelSelection channel;
    /// <summary>
    /// Stays false until LoadCloseActionAsync ends, so assigning the default or the loaded option
    /// does not trigger a save.
    /// </summary>
    private bool closeActionLoaded;

    public Action? RequestClose { get; set; }

    public Func<string, Task<string?>>? RequestChannelSwitch { get; set; }

    public IReadOnlyList<CloseActionOption> CloseActionOptions { get; } =
    [
        new(null!, "Ask me"),
        new(CloseActions.Tray, "Minimize to tray"),
        new(CloseActions.Exit, "Exit the launcher"),
    ];

    public IReadOnlyList<ChannelOption> ChannelOptions { get; } =
        LauncherEnvironment.All.Select(id => new ChannelOption(id, id)).ToList();

    [ObservableProperty]
    public partial bool IsLoaded { get; set; }

    [ObservableProperty]
    public partial bool StartWithWindows { get; set; }

    [ObservableProperty]
    public partial CloseActionOption? SelectedCloseAction { get; set; }

    public bool StartWithWindowsSupported => startupRegistrationService.IsSupported;

    public string GameVersion { get; }

    public string LauncherVersion { get; }

    public bool IsDeveloperBuild { get; }

    [ObservableProperty]
    public partial ChannelOption? SelectedChannel { get; set; }

    public bool CanChangeChannel => !channel.IsPinned;

    public bool CanApplyChannel
    {
        get
        {
            var selected = SelectedChannel;
            // Enabled only when the channel is not pinned and the selection differs from the
            // currently resolved channel.
            return CanChangeChannel && selected is not null && selected.Id != channel.Name;
        }
    }

    [ObservableProperty]
    public partial bool HasError { get; set; }

    [ObservableProperty]
    public partial string ErrorMessage { get; set; } = string.Empty;

    public SettingsViewModel(
        ILauncherSettingsStore settingsStore,
        IStartupRegistrationService startupRegistrationService,
        ChannelSelection? channel = null,
        bool isDeveloperBuild = false,
        string? gameVersion = null,
        string? launcherVersion = null)
    {
        this.channel = channel ?? new ChannelSelection(null, null, null);
        this.settingsStore = settingsStore;
        this.startupRegistrationService = startupRegistrationService;
        IsDeveloperBuild = isDeveloperBuild;
        GameVersion = string.IsNullOrEmpty(gameVersion) ? "—" : gameVersion;
        LauncherVersion = string.IsNullOrEmpty(launcherVersion) ? "—" : launcherVersion;
        // Load runs before the close-action default is assigned, and closeActionLoaded is still
        // false, so neither step writes settings.
        Load();
        SelectedCloseAction = CloseActionOptions[0];
        _ = LoadCloseActionAsync();
    }

    /// <summary>
    /// Uses a store that returns LauncherSettings.Default and discards writes, and a startup
    /// service that reports itself unsupported, so nothing is read from or written to disk.
    /// </summary>
    public SettingsViewModel()
        : this(new NullLauncherSettingsStore(), new UnsupportedStartupRegistrationService(), isDeveloperBuild: true, gameVersion: "0.1.0 (1300)", launcherVersion: "0.1.2")
    {
    }

    private void Load()
    {
        StartWithWindows = startupRegistrationService.IsSupported && startupRegistrationService.IsRegistered();
        // First throws if the resolved channel name is not in LauncherEnvironment.All.
        SelectedChannel = ChannelOptions.First(option => option.Id == channel.Name);
        IsLoaded = true;
    }

    private async Task SaveAsync()
    {
        // Skips the assignment made inside Load, which happens before IsLoaded is set.
        if (!IsLoaded)
        {
            return;
        }

        // Reads the latest record first so that fields written elsewhere are kept.
        var settings = await settingsStore.ReadAsync(CancellationToken.None);
        await settingsStore.WriteAsync(settings with { StartWithWindows = StartWithWindows }, CancellationToken.None);
    }

    private async Task LoadCloseActionAsync()
    {
        try
        {
            var settings = await settingsStore.ReadAsync(CancellationToken.None);
            SelectedCloseAction = CloseActionOptions.FirstOrDefault(option => option.Id == settings.CloseAction)
                ?? CloseActionOptions[0];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Keep the default option if settings are temporarily unavailable.
        }
        finally
        {
            // Set even when the read fails, so later user choices are still saved.
            closeActionLoaded = true;
        }
    }

    private async Task SaveCloseActionAsync(string action)
    {
        try
        {
            var settings = await settingsStore.ReadAsync(CancellationToken.None);
            await settingsStore.WriteAsync(settings with { CloseAction = action }, CancellationToken.None);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Keep the current setting if settings are temporarily unavailable.
        }
    }

    [RelayCommand(CanExecute = nameof(CanApplyChannel))]
    private async Task ApplyChannelAsync()
    {
        var selected = SelectedChannel;
        if (selected is null || RequestChannelSwitch is null)
        {
            return;
        }

        // The callback returns null on success or an error message to show.
        var error = await RequestChannelSwitch(selected.Id);
        if (error is not null)
        {
            HasError = true;
            ErrorMessage = error;
            return;
        }

        HasError = false;
        ErrorMessage = string.Empty;
        // The window closes only after a successful switch.
        RequestClose?.Invoke();
    }

    [RelayCommand]
    private void OpenWiki()
    {
        LauncherLinks.Open("https://launcher.example/wiki/");
    }

    [RelayCommand]
    private void Close()
    {
        RequestClose?.Invoke();
    }

    partial void OnStartWithWindowsChanged(bool value)
    {
        // During Load, IsLoaded is false, so the value just read from the registration is not
        // written back to it.
        if (IsLoaded && startupRegistrationService.IsSupported)
        {
            startupRegistrationService.SetRegistered(value);
        }

        // The supported-platform registration is the durable preference source.
        _ = SaveAsync();
    }

    partial void OnSelectedCloseActionChanged(CloseActionOption? value)
    {
        if (closeActionLoaded && value is not null)
        {
            _ = SaveCloseActionAsync(value.Id);
        }
    }

    partial void OnSelectedChannelChanged(ChannelOption? value)
    {
        // Re-evaluates CanApplyChannel so the Apply command follows the selection.
        ApplyChannelCommand.NotifyCanExecuteChanged();
    }

    private sealed class NullLauncherSettingsStore : ILauncherSettingsStore
    {
        public Task<LauncherSettings> ReadAsync(CancellationToken cancellationToken) =>
            Task.FromResult(LauncherSettings.Default);

        public Task WriteAsync(LauncherSettings settings, CancellationToken cancellationToken) =>
            Task.CompletedTask;
    }
}

public record ChannelOption(string Id, string Label);

public record CloseActionOption(string Id, string Label);
