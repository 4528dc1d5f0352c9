/*
 * Tests the Updater both as the built Updater.exe, run with --pid, --staging and --target, and
 * through UpdateSwapper.SwapAsync directly. A staging folder holds staged-files.json, naming the
 * files to move into the target along with a version and optional build number. After a good swap
 * the target holds the staged files, its local state files, Staging and GameData, and a manifest
 * with the new version, while other files and stale .bak files are removed. A failed move rolls
 * back the files handled so far, and an unusable file list changes nothing. Write, RunAsync and
 * EventuallyAsync are shared with the launcher and uninstaller tests.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Updater;

namespace RalmeRio.Tests;

public class UpdaterTests
{
    [Fact]
    public async Task UpdaterSwapsTheStagedFilesInAndStartsTheLauncherAgain()
    {
        string target = TestEnvironment.TempFolder("updater-target");
        string staging = Path.Combine(target, "Staging");
        Write(target, "RalmeRio.exe", "old launcher");
        Write(target, "lib.dll", "old lib");
        Write(target, "dropped.dll", "not in the release");
        Write(target, "launcher-settings.json", "{}");
        Write(target, "GameData/production/Game/game.pak", "game");
        Write(target, UpdateAttemptMarker.FileName, """{"fingerprint":"abc"}""");
        // The staged launcher is a shell script that writes relaunched.txt beside itself, so the
        // test can see that the updater started it.
        Write(staging, "RalmeRio.exe", "#!/bin/sh\necho started > \"$(dirname \"$0\")/relaunched.txt\"\n");
        // 0b111_101_101 is mode 755, making the script executable for the relaunch.
        File.SetUnixFileMode(Path.Combine(staging, "RalmeRio.exe"), (UnixFileMode)0b111_101_101);
        Write(staging, "lib.dll", "new lib");
        Write(staging, "staged-files.json", """{"version":"0.2.0","files":["RalmeRio.exe","lib.dll"],"build_number":7}""");
        using Process launcher = Process.Start("sleep", "1");

        (int exitCode, _) = await RunAsync(target, "Updater.exe", "--pid", launcher.Id.ToString(), "--staging", staging, "--target", target);

        Assert.Equal(0, exitCode);
        // The pid given was a one-second sleep process, and it has exited by the time the updater
        // returns.
        Assert.True(launcher.HasExited);
        Assert.Equal("new lib", File.ReadAllText(Path.Combine(target, "lib.dll")));
        Assert.False(File.Exists(Path.Combine(target, "dropped.dll")));
        Assert.True(File.Exists(Path.Combine(target, "launcher-settings.json")));
        Assert.True(File.Exists(Path.Combine(target, "GameData/production/Game/game.pak")));
        // The manifest takes its version and build number from staged-files.json, 0.2.0 and 7
        // here.
        JsonNode manifest = JsonNode.Parse(File.ReadAllText(Path.Combine(target, UpdateSwapper.LauncherManifestFileName)))!;
        Assert.Equal("0.2.0", (string?)manifest["version"]);
        Assert.Equal(7, (int?)manifest["build_number"]);
        Assert.Equal("ok", (string?)JsonNode.Parse(File.ReadAllText(Path.Combine(target, UpdateAttemptMarker.FileName)))!["result"]);
        Assert.Contains("update applied", File.ReadAllText(Path.Combine(target, UpdaterLog.FileName)));
        // The relaunched process runs on its own, so its file is polled for rather than expected
        // at once.
        Assert.True(await EventuallyAsync(() => File.Exists(Path.Combine(target, "relaunched.txt"))));
    }

    [Fact]
    public async Task MissingArgumentsPrintTheUsage()
    {
        (int exitCode, string error) = await RunAsync(Path.GetTempPath(), "Updater.exe", "--pid", "12", "--staging");

        // "--staging" has no value and "--target" is absent, so the updater exits with 1 and
        // prints the usage; RunAsync appends stderr to stdout.
        Assert.Equal(1, exitCode);
        Assert.Contains("Usage: Updater --pid <pid> --staging <dir> --target <dir>", error);
    }

    [Fact]
    public async Task AFailedMoveRollsBackEveryFileHandledSoFar()
    {
        string target = TestEnvironment.TempFolder("updater-target");
        string staging = TestEnvironment.TempFolder("updater-staging");
        Write(target, "a.dll", "old a");
        Write(target, "extra.dll", "extra");
        Write(staging, "a.dll", "new a");
        Write(staging, "new.dll", "new file");
        // missing.dll is listed but not staged, so its move fails after a.dll has been replaced
        // and new.dll added.
        Write(staging, "staged-files.json", """{"version":"0.2.0","files":["a.dll","new.dll","missing.dll"]}""");

        // A zero lock retry delay keeps any retry of the failing move from slowing the test.
        SwapResult result = await UpdateSwapper.SwapAsync(staging, target, lockRetryDelay: TimeSpan.Zero);

        Assert.False(result.Success);
        Assert.StartsWith("Update failed and was rolled back", result.ErrorMessage);
        Assert.Equal("old a", File.ReadAllText(Path.Combine(target, "a.dll")));
        Assert.False(File.Exists(Path.Combine(target, "new.dll")));
        Assert.True(File.Exists(Path.Combine(target, "extra.dll")));
        Assert.False(File.Exists(Path.Combine(target, UpdateSwapper.LauncherManifestFileName)));
        // Rollback leaves exactly the two original files: no .bak copies, no new.dll and no
        // manifest.
        Assert.Equal(["a.dll", "extra.dll"], Directory.GetFiles(target).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task LocalStateIsKeptAndStaleBackupsAndExtrasGo()
    {
        string target = TestEnvironment.TempFolder("updater-target");
        string staging = TestEnvironment.TempFolder("updater-staging");
        // Local state files and the Staging and GameData subtrees survive the swap, including
        // GameData/old.bak, while lib.dll.bak at the top level is removed.
        string[] kept =
        [
            "installed-launcher-manifest.json", "launcher-settings.json", "launcher-hash-cache.json",
            "launcher-update.log", "launcher-update-attempt.json", "Staging/part.bin", "GameData/develop/Game/x.pak",
            "GameData/old.bak",
        ];
        foreach (string file in kept)
        {
            Write(target, file, "state");
        }

        Write(target, "extra.dll", "extra");
        Write(target, "Plugins/extra.dll", "extra");
        Write(target, "lib.dll.bak", "stale backup");
        Write(staging, "lib.dll", "new lib");
        Write(staging, "staged-files.json", """{"version":"0.2.0","files":["lib.dll"]}""");

        SwapResult result = await UpdateSwapper.SwapAsync(staging, target);

        Assert.True(result.Success);
        Assert.All(kept, file => Assert.True(File.Exists(Path.Combine(target, file)), file));
        Assert.False(File.Exists(Path.Combine(target, "extra.dll")));
        Assert.False(File.Exists(Path.Combine(target, "Plugins/extra.dll")));
        Assert.False(File.Exists(Path.Combine(target, "lib.dll.bak")));
        Assert.Equal("new lib", File.ReadAllText(Path.Combine(target, "lib.dll")));
    }

    [Theory]
    [InlineData(null, "Staged file list not found")]
    [InlineData("{not json", "Could not read the staged file list")]
    [InlineData("null", "Staged file list was empty.")]
    public async Task AnUnusableFileListTouchesNothing(string? list, string error)
    {
        string target = TestEnvironment.TempFolder("updater-target");
        string staging = TestEnvironment.TempFolder("updater-staging");
        Write(target, "extra.dll", "extra");
        // A null list leaves staged-files.json unwritten, covering the missing-file case.
        if (list != null)
        {
            Write(staging, "staged-files.json", list);
        }

        SwapResult result = await UpdateSwapper.SwapAsync(staging, target);

        Assert.False(result.Success);
        Assert.StartsWith(error, result.ErrorMessage);
        Assert.True(File.Exists(Path.Combine(target, "extra.dll")));
    }

    internal static void Write(string root, string relativePath, string text)
    {
        string path = Path.Combine(root, relativePath);
        // Parent folders are created first, so relative paths with folders such as
        // "GameData/production/Game/game.pak" can be written in one call.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    /// <summary>Runs one of the parts' executables from the test's output folder.</summary>
    internal static async Task<(int ExitCode, string Output)> RunAsync(string workingDirectory, string executable, params string[] arguments)
    {
        // Executables are taken from the test output folder while the working directory is set
        // separately, which the uninstaller test needs to resolve its Start Menu group.
        ProcessStartInfo start = new(Path.Combine(AppContext.BaseDirectory, executable))
        {
            WorkingDirectory = workingDirectory, RedirectStandardError = true, RedirectStandardOutput = true,
        };
        arguments.ToList().ForEach(start.ArgumentList.Add);
        using Process process = Process.Start(start)!;
        // Reading stderr starts before stdout is awaited so that neither pipe can fill and stall
        // the child; the result is stdout followed by stderr.
        Task<string> error = process.StandardError.ReadToEndAsync();
        string output = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        return (process.ExitCode, output + await error);
    }

    internal static async Task<bool> EventuallyAsync(Func<bool> condition)
    {
        // Checks up to 100 times with 100 ms pauses, about ten seconds in all, and stops as soon
        // as the condition holds; the last check decides the result.
        for (int i = 0; i < 100 && !condition(); i++)
        {
            await Task.Delay(100);
        }

        return condition();
    }
}
