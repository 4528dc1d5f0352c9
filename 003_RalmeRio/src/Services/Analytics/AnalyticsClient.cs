using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RalmeRio.Services.Analytics;

/// <summary>
/// Opt-out analytics client. Queued records go out together, one gzip JSON <c>POST</c> per batch.
/// The queue lives in <c>analytics-queue.json</c>, written back on every change.
///
/// Send policy: an unforced send waits <see cref="CoalesceDelay"/> and keeps
/// <see cref="MinSpacing"/> after the last attempt; a requested flush keeps <see cref="FlushGap"/>.
/// Failures back off from 30 s (5 min for 429, longer when <c>Retry-After</c> asks for it),
/// doubling up to one hour. 400/413: the batch is dropped. No answer: the queue is kept until the
/// limits trim it.
/// </summary>
/// <remarks>
/// The resolved endpoint goes in as <see cref="AnalyticsOptions.Endpoint"/>.
/// </remarks>
public sealed class AnalyticsClient : IAnalytics, IDisposable
{
    /// <summary>Minimum gap between an attempt and the next unforced send.</summary>
    public static readonly TimeSpan MinSpacing = TimeSpan.FromSeconds(30);

    /// <summary>Delay before an unforced send, so records queued close together go out in one request.</summary>
    public static readonly TimeSpan CoalesceDelay = TimeSpan.FromSeconds(5);

    /// <summary>Minimum gap between an attempt and a requested flush.</summary>
    public static readonly TimeSpan FlushGap = TimeSpan.FromSeconds(5);

    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);

    private static readonly TimeSpan BaseBackoff = TimeSpan.FromSeconds(30);

    private static readonly TimeSpan RateLimitBackoff = TimeSpan.FromMinutes(5);

    private static readonly TimeSpan MaxBackoff = TimeSpan.FromHours(1);

    public const int MaxRecords = 500;

    public const int MaxBatchBytes = 262144;

    public const int MaxQueueFileBytes = 262144;

    public const string QueueFileName = "analytics-queue.json";

    /// <summary>Environment variable that turns analytics off.</summary>
    public const string KillSwitchVariable = "MELSAVIA_ANALYTICS";

    private static readonly HashSet<string> SendableEvents = ["install_progress", "update_event"];

    private readonly object gate = new();
    private readonly List<Entry> queue = [];
    private readonly AnalyticsOptions options;
    private readonly HttpClient httpClient;
    private readonly TimeProvider time;
    private readonly Func<TimeSpan, CancellationToken, Task> delay;
    private readonly Action<string> log;
    private readonly TimeSpan requestTimeout;
    private readonly CancellationTokenSource lifetime = new();
    private long nextSeq;
    private long queueBytes;
    private bool firstLaunchPending;
    private bool sending;
    private bool disposed;
    private DateTimeOffset lastAttempt = DateTimeOffset.MinValue;
    private DateTimeOffset backoffUntil = DateTimeOffset.MinValue;
    private DateTimeOffset? scheduledDue;
    private int failures;
    /// <summary>Serialises the queue writes off the calling thread.</summary>
    private Task persistTail = Task.CompletedTask;

    internal AnalyticsClient(
        AnalyticsOptions options,
        HttpClient httpClient,
        TimeProvider? timeProvider = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        Action<string>? log = null,
        TimeSpan? requestTimeout = null)
    {
        this.options = options;
        this.httpClient = httpClient;
        time = timeProvider ?? TimeProvider.System;
        this.delay = delay ?? ((wait, token) => Task.Delay(wait, token));
        this.log = log ?? (_ => { });
        this.requestTimeout = requestTimeout ?? RequestTimeout;

        // Can throw when the state folder is unusable; Create turns that into the null client.
        InstallId = InstallIdStore.LoadOrCreate(options.Directory);
        LoadQueue();
        // Sends a queue loaded from the previous session without waiting for a new record.
        Schedule(flush: false);
    }

    public bool Enabled => true;

    public string InstallId { get; }

    public bool FirstLaunchPending
    {
        get { lock (gate) return firstLaunchPending; }
        set
        {
            lock (gate)
            {
                // Unchanged values are not written to disk again.
                if (firstLaunchPending == value) return;
                firstLaunchPending = value;
            }

            SchedulePersist();
        }
    }

    /// <summary>
    /// Whether the kill switch value turns analytics off. Anything that is not an explicit off
    /// value keeps analytics on.
    /// </summary>
    /// <param name="value"><c>MELSAVIA_ANALYTICS</c>.</param>
    public static bool IsKillSwitchOn(string? value)
    {
        var normalised = value?.Trim().ToLowerInvariant();
        return normalised is "off" or "0" or "false" or "no" or "disabled";
    }

    /// <summary>
    /// The one of this client and the null client that applies here. An unusable state folder is
    /// the same as the kill switch: analytics off for this session, no exception out of app
    /// startup.
    /// </summary>
    /// <param name="killSwitch"><c>MELSAVIA_ANALYTICS</c>.</param>
    public static IAnalytics Create(
        HttpClient httpClient,
        AnalyticsOptions options,
        string? killSwitch,
        Action<string>? log = null)
    {
        // Only an explicit off value returns the null client; an unset or unknown value leaves
        // analytics on.
        if (IsKillSwitchOn(killSwitch)) return NullAnalytics.Instance;
        try
        {
            return new AnalyticsClient(options, httpClient, log: log);
        }
        catch (Exception exception)
        {
            (log ?? (_ => { }))("analytics off, state folder unusable: " + exception.GetType().Name);
            return NullAnalytics.Instance;
        }
    }

    /// <summary>
    /// Everything the client needs from the launcher itself, wired in one place: the endpoint
    /// (<see cref="BackendConfig.ApiBaseUrlFor"/>, MELSAVIA_API_BASE_URL for overrides), the state
    /// folder, the context and the application client.
    /// </summary>
    /// <param name="httpClient">The application client.</param>
    /// <param name="versionStore">The installed manifest, for the build part of the context.</param>
    /// <param name="ownEnvironment">The environment of the running launcher.</param>
    public static IAnalytics CreateForLauncher(
        HttpClient httpClient, ILauncherVersionStore versionStore, string ownEnvironment)
    {
        // Before the first install there is no manifest; the build stays "unknown".
        var build = "unknown";
        try
        {
            // Run on the thread pool and blocked on, because this factory is synchronous; the read
            // then does not continue on the caller's context.
            var manifest = Task.Run(() => versionStore.ReadInstalledManifestAsync()).GetAwaiter().GetResult();
            if (manifest is not null) build = AnalyticsRecords.BuildLabel(manifest.Version, manifest.BuildNumber);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // Nothing installed yet, or the manifest is a torn write — keep "unknown".
        }

        var channel = AnalyticsContext.ChannelFor(
            LauncherEnvironment.IsDeveloperBuild(LauncherEnvironment.OverrideValue(), LauncherEnvironment.BakedValue()),
            Environment.GetEnvironmentVariable(AnalyticsContext.ChannelVariable));
        var context = new AnalyticsContext(
            channel, AnalyticsContext.CurrentPlatform(), build, AnalyticsContext.DescribeOs());

        var options = new AnalyticsOptions(
            EndpointFor(ownEnvironment, Environment.GetEnvironmentVariable("MELSAVIA_API_BASE_URL")),
            InstallIdStore.DefaultDirectory(),
            context);
        return Create(httpClient, options, Environment.GetEnvironmentVariable(KillSwitchVariable));
    }

    /// <summary>The telemetry endpoint for this build — the resolved backend URL plus the path.</summary>
    internal static string EndpointFor(string ownEnvironment, string? apiBaseUrlOverride) =>
        BackendConfig.ApiBaseUrlFor(ownEnvironment, apiBaseUrlOverride).TrimEnd('/')
        + "/v1/telemetry/launcher";

    internal int QueuedCount { get { lock (gate) return queue.Count; } }

    internal string[] Queued() { lock (gate) return queue.Select(static entry => entry.Json).ToArray(); }

    public void InstallProgress(string step, string? failReason = null) => Enqueue(now =>
        AnalyticsRecords.InstallProgress(options.Context, InstallId, Guid.CreateVersion7(), now, step, failReason));

    public void UpdateEvent(
        string action,
        string fromBuild,
        string toBuild,
        double? sizeMb = null,
        int? durationSeconds = null,
        string? failReason = null) => Enqueue(now => AnalyticsRecords.UpdateEvent(
        options.Context, InstallId, Guid.CreateVersion7(), now, action,
        fromBuild, toBuild, sizeMb, durationSeconds, failReason));

    public void RequestFlush() => Schedule(flush: true);

    public void FlushOnExit(TimeSpan timeout)
    {
        // Off the calling thread: Wait parks this one, and everything it awaits continues on the
        // thread pool.
        try
        {
            // The wait is bounded by the timeout; a send still running after that is left behind
            // and is not awaited.
            Task.Run(() => SendOnceAsync(force: true, CancellationToken.None)).Wait(timeout);
        }
        catch (Exception exception)
        {
            log("exit flush failed: " + exception.GetType().Name);
        }
    }

    public void Dispose()
    {
        lock (gate) disposed = true;
        // Cancels pending delays and any request in flight. Records still queued stay in the file
        // for the next start.
        lifetime.Cancel();
        lifetime.Dispose();
    }

    /// <remarks>
    /// A record over the size limit is left out instead of being queued into a request that can
    /// never be sent.
    /// </remarks>
    private void Enqueue(Func<DateTimeOffset, JsonObject> build)
    {
        try
        {
            var now = time.GetUtcNow();
            var json = build(now).ToJsonString();
            var bytes = Encoding.UTF8.GetByteCount(json);

            lock (gate)
            {
                // EnvelopeReserve is added so a single record always fits in one batch together
                // with the batch_id, sent_at and brackets around it.
                if (disposed || bytes + EnvelopeReserve > MaxBatchBytes) return;
                queue.Add(new Entry(++nextSeq, json, bytes));
                // The extra byte counts the comma that joins this record to the next in both the
                // batch body and the queue file.
                queueBytes += bytes + 1;
                TrimLocked();
            }

            SchedulePersist();
            Schedule(flush: false);
        }
        catch (Exception exception)
        {
            log("record not queued: " + exception.GetType().Name);
        }
    }

    private void TrimLocked()
    {
        // Drops the oldest records first until the count is at most 500 and the queue file, with
        // its wrapper, fits in 256 KiB.
        while (queue.Count > MaxRecords || queueBytes + EnvelopeReserve > MaxQueueFileBytes)
        {
            queueBytes -= queue[0].Bytes + 1;
            queue.RemoveAt(0);
        }
    }

    internal async Task<SendOutcome> SendOnceAsync(bool force, CancellationToken cancellationToken)
    {
        DateTimeOffset sentAt;
        List<Entry> batch;
        lock (gate)
        {
            // Only one request is in flight at a time; a second caller gets NotDue and is
            // scheduled again by RunScheduledAsync.
            if (sending || disposed) return SendOutcome.NotDue;
            if (queue.Count == 0) return SendOutcome.Empty;
            sentAt = time.GetUtcNow();
            // A forced send still waits out the backoff and a 5 s gap after the last attempt; only
            // an unforced send needs the full 30 s. Example: with the last attempt at 12:00:00, a
            // flush can go at 12:00:05 and an ordinary send at 12:00:30.
            if (sentAt < backoffUntil || sentAt < lastAttempt + (force ? FlushGap : MinSpacing))
            {
                return SendOutcome.NotDue;
            }

            batch = TakeBatchLocked();
            sending = true;
            // Stamped before the request, so the spacing counts from the start of an attempt
            // whatever its outcome.
            lastAttempt = sentAt;
        }

        var outcome = SendOutcome.RetryLater;
        try
        {
            outcome = await PostAsync(batch, sentAt, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Never an exception into callers; the queue stays for the next attempt.
            log("send failed: " + exception.GetType().Name);
        }
        finally
        {
            lock (gate) sending = false;
        }

        if (outcome is SendOutcome.Accepted or SendOutcome.Dropped)
        {
            lock (gate)
            {
                failures = 0;
                var lastSeq = batch[^1].Seq;
                // Removes by sequence number, not by position: while the request was in flight,
                // TrimLocked may have dropped old entries from the front and Enqueue added new
                // ones at the end. Everything up to the last sent Seq is gone, whether sent or
                // already trimmed.
                if (queue.RemoveAll(entry => entry.Seq <= lastSeq) > 0)
                {
                    // Recounted from what is left, since trimmed entries were already subtracted
                    // and removing the batch by subtracting again would count them twice.
                    queueBytes = queue.Sum(static entry => (long)entry.Bytes + 1);
                }
            }

            SchedulePersist();
        }

        Schedule(flush: false);
        return outcome;
    }

    private List<Entry> TakeBatchLocked()
    {
        var batch = new List<Entry>();
        var size = EnvelopeReserve;
        foreach (var entry in queue)
        {
            if (batch.Count >= MaxRecords) break;
            // Stops at the first record that does not fit, rather than skipping it, so records go
            // out in queue order and the last Seq marks a contiguous prefix.
            if (size + entry.Bytes + 1 > MaxBatchBytes) break;
            batch.Add(entry);
            size += entry.Bytes + 1;
        }

        return batch;
    }

    private async Task<SendOutcome> PostAsync(
        List<Entry> batch, DateTimeOffset now, CancellationToken cancellationToken)
    {
        var body = new StringBuilder()
            .Append("{\"batch_id\":\"").Append(Guid.CreateVersion7().ToString("D"))
            .Append("\",\"sent_at\":\"").Append(AnalyticsRecords.Timestamp(now))
            .Append("\",\"records\":[")
            .AppendJoin(',', batch.Select(static entry => entry.Json))
            .Append("]}")
            .ToString();

        using var request = new HttpRequestMessage(HttpMethod.Post, options.Endpoint)
        {
            Content = new ByteArrayContent(Gzip(Encoding.UTF8.GetBytes(body))),
        };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        request.Content.Headers.ContentEncoding.Add("gzip");

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, lifetime.Token);
        timeout.CancelAfter(requestTimeout);
        HttpResponseMessage response;
        try
        {
            response = await httpClient.SendAsync(request, timeout.Token).ConfigureAwait(false);
        }
        catch (Exception exception) when (
            exception is HttpRequestException or OperationCanceledException
            && !cancellationToken.IsCancellationRequested
            && !lifetime.IsCancellationRequested)
        {
            // No answer: keep the queue for the next attempt.
            log("no answer (" + exception.GetType().Name + "), will retry");
            return Backoff(rateLimited: false, retryAfter: null);
        }

        using (response)
        {
            var status = (int)response.StatusCode;
            if (response.IsSuccessStatusCode)
            {
                // The same token as the request, so reading the body also stays inside the request
                // timeout.
                await LogRejectsAsync(response, timeout.Token).ConfigureAwait(false);
                return SendOutcome.Accepted;
            }

            if (response.StatusCode is System.Net.HttpStatusCode.BadRequest
                or System.Net.HttpStatusCode.RequestEntityTooLarge)
            {
                log($"batch of {batch.Count} dropped, server answered {status}");
                return SendOutcome.Dropped;
            }

            log($"server answered {status}, will retry");
            var retryAfter = response.Headers.RetryAfter?.Delta
                             ?? (response.Headers.RetryAfter?.Date is { } date ? date - now : null);
            return Backoff(response.StatusCode == System.Net.HttpStatusCode.TooManyRequests, retryAfter);
        }
    }

    private async Task LogRejectsAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // Acceptance is known; which single lines were rejected goes to the log, nothing else.
        try
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (JsonNode.Parse(body)?["rejected"] is JsonArray rejected && rejected.Count > 0)
            {
                log($"{rejected.Count} record(s) rejected by the server: {body}");
            }
        }
        catch (Exception exception) when (
            exception is JsonException or HttpRequestException or OperationCanceledException or InvalidOperationException)
        {
            // The acceptance already stands.
        }
    }

    private SendOutcome Backoff(bool rateLimited, TimeSpan? retryAfter)
    {
        lock (gate)
        {
            failures = Math.Min(failures + 1, 16);
            // Example: the third plain failure waits 30 s × 2² = 2 min, and the second 429 waits 5
            // min × 2 = 10 min. The count is capped at 16 so the power stays finite; MaxBackoff
            // caps the result at one hour anyway.
            var wait = (rateLimited ? RateLimitBackoff : BaseBackoff) * Math.Pow(2, failures - 1);
            // Retry-After can only lengthen the wait, never shorten it, and it is still cut to one
            // hour.
            if (retryAfter is { } hint && hint > wait) wait = hint;
            if (wait > MaxBackoff) wait = MaxBackoff;
            backoffUntil = time.GetUtcNow() + wait;
        }

        return SendOutcome.RetryLater;
    }

    private static byte[] Gzip(byte[] data)
    {
        using var stream = new MemoryStream();
        using (var gzip = new System.IO.Compression.GZipStream(
                   stream, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
        {
            gzip.Write(data);
        }

        return stream.ToArray();
    }

    private void Schedule(bool flush)
    {
        DateTimeOffset due;
        TimeSpan wait;
        lock (gate)
        {
            if (disposed || queue.Count == 0) return;
            var now = time.GetUtcNow();
            // A flush asks for now; an unforced send waits CoalesceDelay. Both are then pushed
            // back to the spacing gap and the backoff end.
            due = flush ? now : now + CoalesceDelay;
            var earliest = lastAttempt + (flush ? FlushGap : MinSpacing);
            if (due < earliest) due = earliest;
            if (due < backoffUntil) due = backoffUntil;
            // An earlier or equal pending wake-up already covers this one. A later one is replaced
            // by starting another task; the stale task still runs, and SendOnceAsync then turns it
            // away as NotDue or because the queue is Empty.
            if (scheduledDue is { } existing && existing <= due) return;
            scheduledDue = due;
            wait = due - now;
        }

        _ = Task.Run(() => RunScheduledAsync(due, wait, flush));
    }

    private async Task RunScheduledAsync(DateTimeOffset due, TimeSpan wait, bool flush)
    {
        try
        {
            if (wait > TimeSpan.Zero) await delay(wait, lifetime.Token).ConfigureAwait(false);
            lock (gate)
            {
                // Clears the slot only if no earlier wake-up has replaced it since, so a newer
                // schedule is not forgotten.
                if (scheduledDue == due) scheduledDue = null;
            }

            if (await SendOnceAsync(flush, lifetime.Token).ConfigureAwait(false) == SendOutcome.NotDue)
            {
                // NotDue here means another send was running or the gap had not passed;
                // rescheduling keeps the queue from stalling.
                Schedule(flush: false);
            }
        }
        catch (Exception exception)
        {
            log("scheduled send failed: " + exception.GetType().Name);
        }
    }

    private void SchedulePersist()
    {
        lock (gate)
        {
            // Each write is chained after the previous one, so writes never overlap and the last
            // one to finish holds the latest state.
            persistTail = persistTail.ContinueWith(
                _ => PersistCore(), TaskScheduler.Default);
        }
    }

    internal Task PersistedAsync()
    {
        lock (gate)
        {
            return persistTail;
        }
    }

    /// <remarks>
    /// Writes the queue through a temporary file, in the shape <see cref="LoadQueue"/> reads back.
    /// </remarks>
    private void PersistCore()
    {
        try
        {
            string json;
            lock (gate)
            {
                // Built under the lock so the snapshot matches the queue at one moment; the file
                // work happens outside it.
                json = new StringBuilder()
                    .Append("{\"first_launch_pending\":").Append(firstLaunchPending ? "true" : "false")
                    .Append(",\"records\":[")
                    .AppendJoin(',', queue.Select(static entry => entry.Json))
                    .Append("]}")
                    .ToString();
            }

            Directory.CreateDirectory(options.Directory);
            var path = Path.Combine(options.Directory, QueueFileName);
            var temporary = path + ".tmp";
            // Written beside the target and then moved over it, so a crash leaves either the old
            // file or the new one, not a half-written file.
            File.WriteAllText(temporary, json);
            File.Move(temporary, path, overwrite: true);
        }
        catch (Exception exception)
        {
            log("queue file not saved: " + exception.GetType().Name);
        }
    }

    private void LoadQueue()
    {
        var path = Path.Combine(options.Directory, QueueFileName);
        try
        {
            if (!File.Exists(path)) return;
            var root = JsonNode.Parse(File.ReadAllText(path));
            // Runs from the constructor before any other thread can see the object, so no lock is
            // needed here or for the queue below.
            firstLaunchPending = (bool?)root?["first_launch_pending"] ?? false;
            if (root?["records"] is not JsonArray records) return;

            foreach (var node in records)
            {
                // Only launcher records with a sendable event are taken back in; anything else in
                // the file is skipped, not sent.
                if (node is not JsonObject obj || (string?)obj["src"] != "launcher") continue;
                var eventName = (string?)obj["event"];
                if (eventName is null || !SendableEvents.Contains(eventName)) continue;

                var json = obj.ToJsonString();
                var bytes = Encoding.UTF8.GetByteCount(json);
                queue.Add(new Entry(++nextSeq, json, bytes));
                queueBytes += bytes + 1;
            }

            // A file written under older or larger limits is cut to the current ones on load.
            TrimLocked();
        }
        catch (Exception exception) when (exception is JsonException or IOException
            or UnauthorizedAccessException or InvalidOperationException or FormatException)
        {
            // A torn or foreign file: start with an empty queue.
            queue.Clear();
            queueBytes = 0;
            log("queue file unreadable: " + exception.GetType().Name);
        }
    }

    /// <summary>Room for the batch envelope around the records.</summary>
    private const int EnvelopeReserve = 512;

    private readonly record struct Entry(long Seq, string Json, int Bytes);
}
