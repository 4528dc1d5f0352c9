namespace RalmeRio.Services;

/// <summary>
///     Resolves the install paths for a given root. Passing the same <c>root</c>
///     the build control panel points at (its own <c>GameDataRoot</c> setting) is what
///     makes the control panel "deploy" just a matter of building into the right folder;
///     the launcher itself never writes under here unless asked to repair/update.
/// </summary>
/// <remarks>
///     <para>
///         The root is captured as a delegate rather than a string so the same class serves
///         both shapes — <see cref="InstallPaths(string)" /> for a caller that already has
///         the channel's folder in hand (mostly tests), and <see cref="InstallPaths(GameDataLocation,ChannelSelection)" />
///         for the launcher, whose answer changes when the channel does. The selection is
///         <c>Func&lt;ChannelSelection&gt;</c> rather than the record itself because switching
///         channels mutates one shared instance.
///     </para>
///     <para>
///         Two shapes existed before channels did — a directory that WAS the install, and
///         `GameData/{binaries,configuration,content,...}` — and both now live under
///         `GameData/{channel}/`. The boundary deliberately stops at the channel folder:
///         everything inside it stays where it has always been, so nothing built before
///         channel support moves a single byte.
///     </para>
/// </remarks>
public class InstallPaths(Func<string> root) : IInstallPaths
{
    /// <summary>
    /// These names fix the on-disk layout inside a channel folder. Renaming one orphans every
    /// existing install, since the migration below moves items by these exact names.
    /// </summary>
    private const string GameFolderName = "Game";
    private const string StagingFolderName = "Staging";
    private const string InstalledManifestFileName = "installed-manifest.json";
    private const string PatchJournalFileName = "patch.journal";

    /// <summary>
    ///     The folders and files that make up one install, paired with whether they are
    ///     folders. The only place in the app that knows an install is four unrelated
    ///     paths — every migration and check iterates this instead of restating the list.
    ///     Both the old and new layouts are born here, so the definition cannot drift.
    /// </summary>
    private static readonly (string Name, bool IsDirectory)[] InstallItems =
    [
        (GameFolderName, true),
        (StagingFolderName, true),
        (InstalledManifestFileName, false),
        (PatchJournalFileName, false)
    ];

    /// <summary>
    /// The root string is captured once, so this instance never follows a channel switch.
    /// </summary>
    public InstallPaths(string root) : this(() => root)
    {
    }

    public InstallPaths(string gameDataRoot, ChannelSelection channel)
        : this(new GameDataLocation(gameDataRoot), channel)
    {
    }

    /// <summary>
    /// Location.Root and channel.Name are read again on every path access, so a change to the
    /// shared selection shows up in the next lookup without rebuilding this object.
    /// </summary>
    public InstallPaths(GameDataLocation location, ChannelSelection channel)
        : this(() => Path.Combine(location.Root, channel.Name))
    {
    }

    /// <summary>
    ///     Root resolved to a <c>GameData</c> folder beside the launcher executable —
    ///     handy for quick local runs.
    /// </summary>
    public InstallPaths() : this(Path.Combine(AppContext.BaseDirectory, "GameData"))
    {
    }

    /// <summary>
    /// Each property calls root() afresh instead of caching the result, so two reads taken across a
    /// channel switch can point at different channel folders.
    /// </summary>
    public string GameDirectory => Path.Combine(root(), GameFolderName);

    public string StagingDirectory => Path.Combine(root(), StagingFolderName);

    public string InstalledManifestPath => Path.Combine(root(), InstalledManifestFileName);

    public string PatchJournalPath => Path.Combine(root(), PatchJournalFileName);

    /// <summary>
    ///     Whether <paramref name="gameDataRoot" /> holds an install in the pre-channel layout:
    ///     install items sitting loose at the root instead of underneath a channel folder.
    /// </summary>
    public static bool HasLegacyLayout(string gameDataRoot)
    {
        // A single loose item is enough to count as legacy, so a half-finished earlier migration
        // is still detected and completed.
        return InstallItems.Any(item => item.IsDirectory
            ? Directory.Exists(Path.Combine(gameDataRoot, item.Name))
            : File.Exists(Path.Combine(gameDataRoot, item.Name)));
    }

    /// <summary>
    ///     Moves a pre-channel install into <c>GameData/{channel}/</c>. A move, not a copy:
    ///     it is metadata-only within a volume, and several multi-GB content trees cannot be
    ///     duplicated. The journal travels too, so a migrated half-built `Game` is still
    ///     resumed or discarded by the patcher rather than being mistaken for finished.
    /// </summary>
    /// <remarks>
    ///     <para>
    ///         <c>Game</c> goes before the two control-file renames, and that order is what makes
    ///         a crash between operations recoverable rather than corrupting. Had the manifest gone
    ///         first, an install that never gets as far as starting its first download — exactly
    ///         the user who resumes or retries — would strand its 50GB in the old folder and then
    ///         be offered a brand-new download by the emptied New one. Had the journal gone first,
    ///         a crash before that large move would promote a partial `Game` on the next successful
    ///         run. Guarded individually so a second run finishes what the first managed, however little.
    ///     </para>
    ///     <para>
    ///         Anything that cannot be moved this time (typically the game is locking a binary)
    ///         is simply left for the next start: no exception escapes to block the launcher.
    ///         Only the IO category is caught — as in uninstall, a genuine defect must not be
    ///         disguised as a file lock.
    ///     </para>
    /// </remarks>
    /// <returns><c>true</c> when at least one item was moved and a refresh is due.</returns>
    public static bool MigrateLegacyLayout(string gameDataRoot, string channel)
    {
        string newRoot = Path.Combine(gameDataRoot, channel);
        bool movedAnything = false;

        foreach ((string name, bool isDirectory) in InstallItems)
        {
            string oldPath = Path.Combine(gameDataRoot, name);
            string newPath = Path.Combine(newRoot, name);

            // The item is skipped when something of either kind already sits at the destination,
            // so an install that already lives in the channel folder is never overwritten and a
            // rerun is idempotent.
            if ((isDirectory ? Directory.Exists(oldPath) : File.Exists(oldPath))
                && !Directory.Exists(newPath)
                && !File.Exists(newPath))
            {
                try
                {
                    // Created lazily inside the guarded block, so a root holding nothing legacy
                    // never gets an empty channel folder.
                    Directory.CreateDirectory(newRoot);
                    if (isDirectory)
                    {
                        Directory.Move(oldPath, newPath);
                    }
                    else
                    {
                        File.Move(oldPath, newPath);
                    }

                    // Set per item, so a run that moves only Game before failing still reports
                    // true and asks for a refresh.
                    movedAnything = true;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Left for the next start; the remaining items wait too so the order above holds.
                    break;
                }
            }
        }

        return movedAnything;
    }
}
