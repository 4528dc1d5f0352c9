/*
 * Parses the three options, waits up to 30 seconds for the given process to exit, then lets
 * UpdateSwapper apply the staged files and records the outcome in both the log and the attempt
 * marker. The launcher is started again after a swap, failed or not, and after a crash, but not
 * after a timeout. The exit code is 0 only on a successful swap.
 */
using System.Diagnostics;
using Updater;

// The apply step of a launcher self-update: "Updater --pid 123 --staging .update --target .".
// It waits for the launcher process to exit, swaps the staged files into place, and starts the
// launcher again.
return await Run(args);

static async Task<int> Run(string[] args)
{
    var parsed = ParseArguments(args);
    if (parsed is not var (pid, stagingDir, targetDir))
    {
        Console.Error.WriteLine("Usage: Updater --pid <pid> --staging <dir> --target <dir>");
        return 1;
    }

    var log = new UpdaterLog(targetDir);
    log.Write($"started, waiting for launcher process {pid} to exit");

    try
    {
        // On timeout the launcher has not exited, so this path returns without relaunching it.
        if (!await UpdateSwapper.WaitForProcessExitAsync(pid, TimeSpan.FromSeconds(30)))
        {
            var cancelled = $"Launcher process {pid} did not exit in 30 seconds. Update cancelled.";
            log.Write(cancelled);
            UpdateAttemptMarker.RecordResult(targetDir, success: false, cancelled);
            return 1;
        }

        var result = await UpdateSwapper.SwapAsync(stagingDir, targetDir, log);
        log.Write(result.Success ? "update applied" : $"update not applied: {result.ErrorMessage}");
        UpdateAttemptMarker.RecordResult(targetDir, result.Success, result.ErrorMessage);

        RelaunchLauncher(targetDir, log);
        return result.Success ? 0 : 1;
    }
    catch (Exception ex)
    {
        log.Write($"updater crashed: {ex}");
        // The marker gets only the message, while the log above keeps the full exception.
        UpdateAttemptMarker.RecordResult(targetDir, success: false, $"The updater crashed: {ex.Message}");
        RelaunchLauncher(targetDir, log);
        return 1;
    }
}

static void RelaunchLauncher(string targetDir, UpdaterLog log)
{
    var launcher = Path.Combine(targetDir, "RalmeRio.exe");
    if (!File.Exists(launcher))
    {
        log.Write("RalmeRio.exe not found, nothing to relaunch");
        return;
    }

    try
    {
        Process.Start(new ProcessStartInfo(launcher) { WorkingDirectory = targetDir, UseShellExecute = true });
        log.Write("launcher started again");
    }
    catch (Exception ex)
    {
        log.Write($"could not start the launcher again: {ex.Message}");
    }
}

static (int Pid, string StagingDir, string TargetDir)? ParseArguments(string[] args)
{
    int? pid = null;
    string? staging = null;
    string? target = null;
    // Stopping one short of the end keeps args[i + 1] in range, so a trailing flag without a value
    // is ignored; a repeated flag keeps its last value, and "--pid x" with a non-numeric x leaves
    // pid unset.
    for (var i = 0; i < args.Length - 1; i++)
    {
        switch (args[i])
        {
            case "--pid" when int.TryParse(args[i + 1], out var value):
                pid = value;
                break;
            case "--staging":
                staging = args[i + 1];
                break;
            case "--target":
                target = args[i + 1];
                break;
        }
    }

    // Any missing option yields null, which Run treats as a usage error.
    return pid is not null && staging is not null && target is not null
        ? (pid.Value, staging, target)
        : null;
}
