/*
 * Tests the launcher's self-update from offer to swap. A launcher folder set up as an installed
 * 0.1.0 meets a server publishing 0.2.0, and the prompt opens. Applying it stages the new files,
 * writes an attempt record, asks to start Updater.exe and requests exit. The first test runs the
 * real Updater with the recorded arguments and checks that a restarted launcher runs the new
 * version and drops the attempt record. The second records a failed attempt and checks that the
 * launcher shows the failure instead of prompting again until the user retries.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using RalmeRio.ViewModels;

namespace RalmeRio.Tests;

/// <summary>The launcher's self-update: the decision, the staging, the Updater's swap and the attempt record.</summary>
public class LauncherSelfUpdateTests
{
    [Fact]
    public async Task UpdateAndRestartStagesTheReleaseAndTheUpdaterSwapsItIn()
    {
        (FakeUpdateServer server, string folder) = InstalledLauncher();
        TestLauncher launcher = await TestLauncher.StartAsync(server, folder);
        MainViewModel vm = launcher.ViewModel;
        // The launcher checks for its own update in the background after start, hence the polling.
        Assert.True(await UpdaterTests.EventuallyAsync(() => vm.IsLauncherUpdatePromptOpen));
        Assert.Equal("Launcher 0.2.0", vm.LauncherUpdateHeading);
        int exits = 0;
        // Counts exit requests so the test process itself keeps running.
        vm.RequestApplicationExit = () => exits++;

        await vm.ApplyLauncherUpdateCommand.ExecuteAsync(null);

        Assert.Equal(1, exits);
        Assert.Equal("new launcher", File.ReadAllText(Path.Combine(folder, "Staging/RalmeRio.exe")));
        Assert.Contains("RalmeRio.exe", File.ReadAllText(Path.Combine(folder, "Staging/staged-files.json")));
        Assert.Equal("0.2.0", (string?)JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "launcher-update-attempt.json")))!["version"]);
        // The updater start is recorded, not run, and exactly one is recorded.
        ProcessStartInfo updater = Assert.Single(launcher.StartedUpdaters);
        Assert.Equal("Updater.exe", Path.GetFileName(updater.FileName));
        // Past the first two arguments come the staging folder and the target folder.
        Assert.Equal(["--staging", Path.Combine(folder, "Staging"), "--target", folder], updater.ArgumentList.Skip(2));

        // The Updater itself, started as the launcher asked, once the launcher has exited.
        using Process exited = Process.Start("true")!;
        // A process that has already exited supplies a real id, which replaces the second argument
        // before the Updater runs.
        await exited.WaitForExitAsync();
        string[] arguments = [.. updater.ArgumentList];
        arguments[1] = exited.Id.ToString();
        (int exitCode, _) = await UpdaterTests.RunAsync(folder, "Updater.exe", arguments);
        Assert.Equal(0, exitCode);

        TestLauncher restarted = await TestLauncher.StartAsync(server, folder);

        // The restarted launcher reports the release's version and build as "0.2.0 (2)".
        Assert.True(await UpdaterTests.EventuallyAsync(() => restarted.ViewModel.LauncherVersion == "0.2.0 (2)"));
        Assert.False(restarted.ViewModel.IsLauncherUpdatePromptOpen);
        Assert.Equal("new launcher", File.ReadAllText(Path.Combine(folder, "RalmeRio.exe")));
        // After a successful swap, the attempt record is removed in the background.
        Assert.True(await UpdaterTests.EventuallyAsync(() => !File.Exists(Path.Combine(folder, "launcher-update-attempt.json"))));
    }

    [Fact]
    public async Task AnUpdateThatDidNotApplyIsNotOfferedInALoopUntilRetried()
    {
        (FakeUpdateServer server, string folder) = InstalledLauncher();
        TestLauncher launcher = await TestLauncher.StartAsync(server, folder);
        Assert.True(await UpdaterTests.EventuallyAsync(() => launcher.ViewModel.IsLauncherUpdatePromptOpen));
        launcher.ViewModel.RequestApplicationExit = () => { };
        await launcher.ViewModel.ApplyLauncherUpdateCommand.ExecuteAsync(null);
        // The Updater could not replace the files.
        Updater.UpdateAttemptMarker.RecordResult(folder, success: false, "RalmeRio.exe is locked");

        TestLauncher restarted = await TestLauncher.StartAsync(server, folder);
        MainViewModel vm = restarted.ViewModel;

        // The recorded failure opens the not-applied notice, carrying the Updater's message, in
        // place of the prompt.
        Assert.True(await UpdaterTests.EventuallyAsync(() => vm.IsLauncherUpdateNotAppliedOpen));
        Assert.False(vm.IsLauncherUpdatePromptOpen);
        Assert.Contains("RalmeRio.exe is locked", vm.LauncherUpdateNotAppliedMessage);
        vm.DismissLauncherUpdateNotAppliedCommand.Execute(null);
        Assert.False(vm.IsLauncherUpdateNotAppliedOpen);

        // Retrying deletes the attempt record and opens the update prompt again.
        await vm.RetryLauncherUpdateCommand.ExecuteAsync(null);

        Assert.False(File.Exists(Path.Combine(folder, "launcher-update-attempt.json")));
        Assert.True(vm.IsLauncherUpdatePromptOpen);
    }

    /// <summary>
    /// A launcher folder as the Installer leaves it, and a server publishing a release that differs
    /// in one file. The release does not list Updater.exe, so the installed copy runs.
    /// </summary>
    private static (FakeUpdateServer, string) InstalledLauncher()
    {
        string folder = TestEnvironment.TempFolder("launcher");
        UpdaterTests.Write(folder, "RalmeRio.exe", "old launcher");
        UpdaterTests.Write(folder, "RalmeRio.dll", "launcher library");
        UpdaterTests.Write(folder, "Updater.exe", "installed updater");
        // The installed manifest says 0.1.0, so the served 0.2.0 is newer. Only RalmeRio.exe
        // differs between the two; the dll bytes are the same.
        UpdaterTests.Write(folder, "installed-launcher-manifest.json", """{"schemaVersion":1,"version":"0.1.0","history":[],"activePath":""}""");
        FakeUpdateServer server = new();
        server.Launchers["production"] = new FakeUpdateServer.Release("0.2.0", 2, new()
        {
            ["RalmeRio.exe"] = Encoding.UTF8.GetBytes("new launcher"),
            ["RalmeRio.dll"] = Encoding.UTF8.GetBytes("launcher library"),
        });
        return (server, folder);
    }
}
