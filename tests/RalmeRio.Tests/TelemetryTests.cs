/*
 * Tests telemetry from the launcher's jobs to the server. Client builds an AnalyticsClient whose
 * delay never completes except on cancellation, so sends happen only when a job asks for a flush
 * or a test calls SendOnceAsync. ManualTime lets a test move the clock. Records are queued in a
 * file in the given folder and posted to the fake server's telemetry endpoint. Events reduces each
 * received record to "event:step", or "event:action" when there is no step, for comparison.
 */
using System.Text.Json.Nodes;
using RalmeRio.Services;
using RalmeRio.Services.Analytics;

namespace RalmeRio.Tests;

/// <summary>The launcher's telemetry, queued by the patcher wrapper and sent by AnalyticsClient.</summary>
public class TelemetryTests
{
    [Fact]
    public async Task AFirstInstallAndItsFirstLaunchReachTheServerInGzipBatches()
    {
        FakeUpdateServer server = new();
        ManualTime time = new();
        AnalyticsClient analytics = Client(server, TestEnvironment.TempFolder("analytics"), time);
        TestLauncher launcher = await TestLauncher.StartAsync(server, analytics: analytics);

        // The finished install asks for a flush of its own.
        await launcher.InstallAsync();
        // The flush after the install delivers its three install_progress records and empties the
        // queue.
        Assert.True(await UpdaterTests.EventuallyAsync(() => analytics.QueuedCount == 0 && server.Telemetry.Count == 3));
        await launcher.ViewModel.CheckForUpdatesCommand.ExecuteAsync(null);
        // A launch through AnalyticsGameLauncher, with a game that always starts, queues
        // first_launch and sets the install id variable for the game.
        Assert.True(new AnalyticsGameLauncher(new StartedGame(), analytics).TryLaunch(out _));
        // The clock moves on a minute before the forced send.
        time.Now += TimeSpan.FromMinutes(1);

        Assert.Equal(SendOutcome.Accepted, await analytics.SendOnceAsync(force: true, CancellationToken.None));
        Assert.Equal(analytics.InstallId, Environment.GetEnvironmentVariable(AnalyticsGameLauncher.InstallIdVariable));
        Assert.Equal(
            ["install_progress:download_start", "install_progress:download_done", "install_progress:install_done",
                "update_event:check", "install_progress:first_launch"],
            Events(server));
        Assert.All(server.Telemetry, record => Assert.Equal(analytics.InstallId, (string?)record["install_id"]));
        // The fourth record is the update check, and its from_build joins version and build as
        // "0.1.0+1".
        Assert.Equal("0.1.0+1", (string?)server.Telemetry[3]["from_build"]);
    }

    [Fact]
    public async Task RecordsWaitInTheQueueFileWhileTheServerIsDown()
    {
        FakeUpdateServer server = new();
        string folder = TestEnvironment.TempFolder("analytics");
        ManualTime time = new();
        AnalyticsClient analytics = Client(server, folder, time);
        TestLauncher launcher = await TestLauncher.StartAsync(server, analytics: analytics);
        server.Down = true;

        // The failed install asks for a flush, which finds no server.
        await launcher.ViewModel.MainActionCommand.ExecuteAsync(null);
        // PersistedAsync waits until the queue is written. Dispose then closes this client so the
        // next one can load the same file.
        await analytics.PersistedAsync();
        analytics.Dispose();

        Assert.Contains("\"fail_reason\":\"network\"", File.ReadAllText(Path.Combine(folder, AnalyticsClient.QueueFileName)));
        server.Down = false;
        // Two hours later, a new client on the same folder sends the queued failure record, and
        // its queue is left empty.
        time.Now += TimeSpan.FromHours(2);
        AnalyticsClient next = Client(server, folder, time);
        Assert.Equal(SendOutcome.Accepted, await next.SendOnceAsync(force: true, CancellationToken.None));

        JsonNode record = Assert.Single(server.Telemetry);
        Assert.Equal("fail", (string?)record["step"]);
        Assert.Equal("network", (string?)record["fail_reason"]);
        Assert.Equal(0, next.QueuedCount);
    }

    [Fact]
    public async Task TheKillSwitchQueuesAndSendsNothing()
    {
        FakeUpdateServer server = new();
        string folder = TestEnvironment.TempFolder("analytics");
        // The kill switch "off" disables analytics, so no queue file is created and nothing is
        // sent.
        IAnalytics analytics = AnalyticsClient.Create(server.Client(), Options(folder), killSwitch: "off");
        TestLauncher launcher = await TestLauncher.StartAsync(server, analytics: analytics);

        await launcher.InstallAsync();

        Assert.False(analytics.Enabled);
        Assert.Empty(Directory.GetFiles(folder));
        Assert.Empty(server.Telemetry);
    }

    private static AnalyticsClient Client(FakeUpdateServer server, string folder, ManualTime time) =>
        new(Options(folder), server.Client(), time, delay: (_, token) => Task.Delay(Timeout.Infinite, token));

    private static AnalyticsOptions Options(string folder) =>
        new(FakeUpdateServer.BaseUrl + "/v1/telemetry/launcher", folder, new AnalyticsContext("dev", "win", "0.1.0", "other-1.0.0"));

    private static string[] Events(FakeUpdateServer server)
    {
        // Takes a lock on the server's telemetry list while reading it.
        lock (server.Telemetry)
        {
            return server.Telemetry.Select(record => $"{record["event"]}:{record["step"] ?? record["action"]}").ToArray();
        }
    }

    private sealed class ManualTime : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = new(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);

        /// <summary>
        /// The clock reads whatever Now is set to, so tests move time only by assigning it.
        /// </summary>
        public override DateTimeOffset GetUtcNow() => Now;
    }

    /// <summary>A game that starts; the process itself is not what these tests are about.</summary>
    private sealed class StartedGame : IGameLauncher
    {
        public bool IsInstalled => true;

        public bool IsRunning => false;

        public bool TryLaunch(out string? errorMessage)
        {
            errorMessage = null;
            // Always reports success without starting a process.
            return true;
        }
    }
}
