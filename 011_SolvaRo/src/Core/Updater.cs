using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace SolvaRo.Core;

/// <summary>
/// Updates come from zalmedor.com, not GitHub: the Hub learns of a new version from a small feed file
/// that is signed with the same key module manifests use, and downloads the file of the release
/// itself. Nothing about the update touches a third party.
///
/// <para>
/// The feed says which version is current and what it is called. What we verify is the sealed
/// feed, which names the payload's SHA-256 and size, so the bytes that run are the bytes the
/// developer published.
/// </para>
///
/// <para>
/// It is off in a developer clone: the pane explains that updates run in the installed copy.
/// </para>
/// </summary>
public sealed class Updater
{
    /// <summary>
    /// Must equal the signed feed's "app" and every asset's PackageId, or Verify rejects the feed.
    /// It is also the Apps-list key name when no edition is running.
    /// </summary>
    public const string AppId = "ZalmeDor.Hub";
    /// <summary>
    /// Must equal the feed's "channel". It is also passed to Velopack as the explicit channel.
    /// </summary>
    public const string Channel = "win";
    public const string BaseUrl = "https://zalmedor.com/downloads/";
    public const string FeedFile = "solvaro-feed.json";

    /// <summary>
    /// The first check runs one minute after Start, then every six hours. A tick does nothing while
    /// AutoUpdate is off.
    /// </summary>
    private static readonly TimeSpan FirstCheck = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan Every = TimeSpan.FromHours(6);
    /// <summary>How long a quiet machine waits before installing.</summary>
    private static readonly TimeSpan IdleBeforeInstall = TimeSpan.FromMinutes(10);

    private const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEs4sd1NHKfWAG5MFR8fPbw7gxy/4+uP1UHsBAjrXN1Ua5EEHogvzi0Tu3NC3pXzxpB0qLBNnfc9B+Me4z7POOpA==";

    /// <summary>
    /// Created only by WatchForQuiet. It is disposed and cleared when it fires, or disposed on
    /// Stop.
    /// </summary>
    private System.Threading.Timer? _quiet;
    /// <summary>
    /// The command a restarted copy hears to mean "you just updated".
    /// </summary>
    public const string AfterUpdateArg = "--after-update";

    private readonly UpdateManager? _mgr;
    /// <summary>
    /// Allows one check at a time, so a tray click during a timer check waits instead of
    /// downloading twice.
    /// </summary>
    private readonly SemaphoreSlim _busy = new(1, 1);
    private System.Threading.Timer? _timer;
    private UpdateInfo? _info;
    /// <summary>
    /// Non-null means a package is on disk. From then on, Check reports "ready" without contacting
    /// the feed.
    /// </summary>
    private VelopackAsset? _ready;
    private string _state;
    private string _message = "";
    private int _progress;
    private DateTime? _checkedAt;

    /// <summary>
    /// States: edition, idle, checking, current, downloading, ready, error, dev. "dev" means the build
    /// was not installed by the updater (a developer run), so there is nothing to update.
    /// </summary>
    public string State => _state;
    public event Action? Changed;
    /// <summary>
    /// Raised once an update has been on disk and the machine stayed idle for a while.
    /// </summary>
    public event Action? QuietInstall;

    public Updater()
    {
        if (Edition.IsSingle)
        {
            _state = "edition"; return;
        }
        // Any failure building the manager leaves _mgr null, so the Hub still runs, in the "dev"
        // state.
        try
        {
            var mgr = new UpdateManager(
                new SignedFeedSource(),
                // A downloaded build stays on the same update lane it was installed from.
                new UpdateOptions { ExplicitChannel = Channel },
                locator: null);
            // Only a copy running under its Update.exe counts as installed; otherwise this is the
            // "dev build" case, handled below.
            if (mgr.IsInstalled)
            {
                _mgr = mgr;
            }
        }
        catch (Exception ex)
        {
            Log.Write($"updates: {ex.Message}");
        }

        _state = _mgr is null ? "dev" : "idle";
        // A package downloaded by an earlier run and not yet applied is picked up here, so no
        // second download happens.
        _ready = _mgr?.UpdatePendingRestart;
        if (_ready is not null)
        {
            _state = "ready";
        }
    }

    /// <summary>Whether this copy can update itself.</summary>
    public bool Installed => _mgr is not null;

    /// <summary>Start the periodic check; a no-op in a build that cannot update itself.</summary>
    public void Start()
    {
        if (Edition.IsSingle) { Log.Write("updates: off in a module app; new versions come from zalmedor.com"); return; }
        if (_mgr is null) { Log.Write("updates: not an installed copy, updater off"); return; }

        // The returned task is discarded. Failures inside the check surface as the "error" state,
        // not as exceptions.
        _timer = new System.Threading.Timer(
            _ => { if (Settings.Current.AutoUpdate) _ = Check(); },
            null, FirstCheck, Every);
    }

    public void Stop()
    {
        _timer?.Dispose();
        _quiet?.Dispose();
    }

    public JsonObject ToJson() => new()
    {
        ["state"] = _state,
        ["current"] = HubInfo.Version,
        ["latest"] = (_ready ?? _info?.TargetFullRelease)?.Version?.ToString(),
        ["progress"] = _progress,
        ["message"] = _message,
        ["checkedAt"] = _checkedAt?.ToString("o"),
    };

    /// <summary>
    /// Changed fires on the calling thread, which may be the timer or the download progress
    /// callback. A handler's exception is only logged, so it cannot abort a check.
    /// </summary>
    private void Set(string state, string message = "")
    {
        _state = state;
        _message = message;
        try { Changed?.Invoke(); } catch (Exception ex) { Log.Write($"updates: {ex.Message}"); }
    }

    /// <summary>Check now, download anything new. Safe to call from the tray as well as on a timer.</summary>
    public async Task Check()
    {
        if (Edition.IsSingle) { Set("edition"); return; }
        if (_mgr is null)
        {
            Set("dev", "Updates run in the installed copy only.");
            return;
        }

        // A queued call runs after the first finishes. If that one downloaded a package, it
        // returns "ready" at once.
        await _busy.WaitAsync();
        try
        {
            if (_ready is not null)
            {
                // Already downloaded and waiting on a restart: there is nothing more to fetch.
                Set("ready");
                return;
            }

            Set("checking");
            _info = await _mgr.CheckForUpdatesAsync();
            // Set on success and on failure alike, in local time.
            _checkedAt = DateTime.Now;

            // Null means the feed offers nothing newer than this copy.
            if (_info is null)
            {
                Set("current");
                return;
            }

            _progress = 0;
            Set("downloading");
            // C# integer division truncates -1/10 to 0, so reports 0–9 raise nothing. Then 10
            // raises one, then 20, 30 and so on, while _progress still takes every value.
            var last = -1;
            await _mgr.DownloadUpdatesAsync(_info, p =>
            {
                _progress = p;
                if (p / 10 != last / 10) { last = p; Set("downloading"); }
            });

            // This is the asset Apply installs.
            _ready = _info.TargetFullRelease;
            Log.Write($"updates: {_ready.Version} downloaded; it installs once the PC is idle, or at the next start");
            Set("ready");
            // The idle watch is armed only after a fresh download.
            WatchForQuiet();
            return;
        }
        catch (Exception ex)
        {
            _checkedAt = DateTime.Now;
            Log.Write($"updates: {ex.Message}");
            // Network failures get a fixed message; any other failure shows its own text.
            Set("error", ex is HttpRequestException ? "Could not reach zalmedor.com." : ex.Message);
        }
        finally
        {
            _busy.Release();
        }
    }

    /// <summary>
    /// Arms a one-minute watch that raises <see cref="QuietInstall"/> once the PC is idle for
    /// <see cref="IdleBeforeInstall"/>.
    /// </summary>
    private void WatchForQuiet()
    {
        // ??= keeps a repeat call from starting a second timer. The first tick comes a minute
        // after arming, then every minute.
        _quiet ??= new System.Threading.Timer(_ =>
        {
            // The timer keeps ticking while auto-update is off or idle time is short. For example,
            // 9 minutes idle skips; a tick at 10 or more proceeds.
            if (_ready is null || !Settings.Current.AutoUpdate || Native.IdleTime() < IdleBeforeInstall)
            {
                return;
            }
            // Stopped before raising the event, so one watch raises QuietInstall at most once.
            _quiet?.Dispose();
            _quiet = null;
            Log.Write($"updates: the PC is idle, installing {_ready.Version}");
            QuietInstall?.Invoke();
        }, null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
    }

    /// <summary>
    /// Installs the downloaded version and brings the Hub back up on it. The caller is responsible
    /// for shutting the running Hub down first, since Velopack waits for it to exit.
    ///
    /// <paramref name="quiet"/> restarts it with <see cref="AfterUpdateArg"/>.
    /// </summary>
    public bool Apply(out string why, bool quiet = false)
    {
        why = "";
        if (_mgr is null || _ready is null)
        {
            why = "No update is downloaded.";
            return false;
        }

        try
        {
            _mgr.WaitExitThenApplyUpdates(_ready, restart: true, silent: true,
                restartArgs: quiet ? [AfterUpdateArg] : []);
            Log.Write($"updates: restarting into {_ready.Version}");
            return true;
        }
        catch (Exception ex)
        {
            why = ex.Message;
            Log.Write($"updates: apply failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>Does the embedded key vouch for this feed? Internal so a test can prove it.</summary>
    internal static bool SignedByZalmeDor(byte[] payload, byte[] sig)
    {
        // The key is imported on every call. The signature must be raw r‖s (IEEE P1363) over
        // SHA-256, not DER.
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
        return ecdsa.VerifyData(payload, sig, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }

    /// <summary>
    /// Sits beside the running exe. When it is absent, uninstalling falls back to Update.exe.
    /// </summary>
    private static string SetupExe => Path.Combine(AppContext.BaseDirectory, "SolvaRoSetup.exe");

    /// <summary>Starts the uninstaller for this copy, or for the module app it runs as.</summary>
    public static bool Uninstall(out string why)
    {
        why = "";
        var edition = Edition.Current;
        if (edition is not null)
        {
            return UninstallEdition(edition, out why);
        }

        try
        {
            var update = Path.Combine(Paths.InstallRoot, "Update.exe");
            if (!Paths.IsInstalled || !File.Exists(update))
            {
                why = "This copy was not installed with the SolvaRo installer.";
                return false;
            }
            var start = File.Exists(SetupExe)
                ? new ProcessStartInfo(SetupExe, "--uninstall --confirmed")
                : new ProcessStartInfo(update, "uninstall");
            // Runs the file directly rather than through a shell association. The handle is
            // released at once and the uninstaller is not waited for.
            start.UseShellExecute = false;
            Process.Start(start)?.Dispose();
            return true;
        }
        catch (Exception ex)
        {
            why = ex.Message;
            return false;
        }
    }

    private static bool UninstallEdition(Edition.Spec edition, out string why)
    {
        why = "";
        try
        {
            var update = Path.Combine(edition.InstallRoot, "Update.exe");
            if (!Edition.IsInstalled || !File.Exists(update))
            {
                why = $"This copy was not installed with the {edition.Name} installer.";
                return false;
            }
            ProcessStartInfo start;
            // ArgumentList quotes each value, so an Exe path with spaces reaches setup as one
            // argument.
            if (!File.Exists(SetupExe))
            {
                start = new ProcessStartInfo(update, "uninstall");
            }
            else
            {
                start = new ProcessStartInfo(SetupExe);
                start.ArgumentList.Add("--uninstall");
                start.ArgumentList.Add("--confirmed");
                start.ArgumentList.Add("--app");
                start.ArgumentList.Add(edition.AppId);
                start.ArgumentList.Add("--exe");
                start.ArgumentList.Add(edition.Exe);
            }
            start.UseShellExecute = false;
            Process.Start(start)?.Dispose();
            return true;
        }
        catch (Exception ex)
        {
            why = ex.Message;
            return false;
        }
    }

    /// <summary>Points the Apps list entry of this copy at the setup program's uninstaller.</summary>
    public static void RegisterUninstaller()
    {
        if (!Paths.IsInstalled || !File.Exists(SetupExe))
        {
            return;
        }

        try
        {
            var edition = Edition.Current;
            // Opens, never creates: only an entry the installer already wrote gets updated, and a
            // missing one returns.
            using var key = Registry.CurrentUser.OpenSubKey(
                $@"Software\Microsoft\Windows\CurrentVersion\Uninstall\{edition?.AppId ?? AppId}", writable: true);
            // The edition form passes --app and --exe so setup removes that module app rather than
            // the Hub.
            var command = edition is null
                ? $"\"{SetupExe}\" --uninstall"
                : $"\"{SetupExe}\" --uninstall --app {edition.AppId} --exe \"{edition.Exe}\"";
            // An equal string is not rewritten, so repeated starts leave the registry untouched.
            if (key is null
                || string.Equals(key.GetValue("UninstallString") as string, command, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            key.SetValue("UninstallString", command);
            Log.Write("uninstall: the Apps list now opens SolvaRo Setup");
        }
        catch (Exception ex)
        {
            Log.Write($"uninstall: could not update the Apps list entry: {ex.Message}");
        }
    }

    /// <summary>
    /// A feed source that reads the feed from zalmedor.com and refuses anything it cannot prove came
    /// from us. The files themselves are served from the same place, and each of them is checked
    /// against the hash inside that signed feed.
    /// </summary>
    internal sealed class SignedFeedSource : IUpdateSource
    {
        /// <summary>
        /// One client is shared by every source, and each feed request is capped at 30 seconds.
        /// </summary>
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
        /// <summary>
        /// One leading letter or digit, up to 127 more of letters, digits, '.', '_' or '-', then
        /// ".nupkg". For example, "ZalmeDor.Hub-1.2.0-full.nupkg" passes and "../x.nupkg" fails,
        /// since slashes are never allowed.
        /// </summary>
        private static readonly Regex SafeName = new(@"^[A-Za-z0-9][A-Za-z0-9._-]{0,127}\.nupkg$");
        private readonly SimpleWebSource _web;

        public SignedFeedSource() => _web = new SimpleWebSource(BaseUrl);

        public async Task<VelopackAssetFeed> GetReleaseFeed(
            Velopack.Logging.IVelopackLogger logger, string appId, string channel,
            Guid? stagingId = null, VelopackAsset? latestLocalRelease = null)
        {
            // The query string keeps any cache from serving an old feed.
            using var request = new HttpRequestMessage(HttpMethod.Get,
                BaseUrl + FeedFile + "?t=" + DateTime.UtcNow.Ticks);
            request.Headers.TryAddWithoutValidation("User-Agent", $"SolvaRo/{HubInfo.Version}");
            using var response = await Http.SendAsync(request);
            response.EnsureSuccessStatusCode();

            return Verify(await response.Content.ReadAsStringAsync());
        }

        public static VelopackAssetFeed Verify(string json)
        {
            var sealed_ = JsonNode.Parse(json) ?? throw new InvalidDataException("Empty update feed.");
            // Text that is not base64 throws FormatException, which Check reports as an error.
            var payload = Convert.FromBase64String(sealed_["payload"]?.GetValue<string>() ?? "");
            var sig = Convert.FromBase64String(sealed_["sig"]?.GetValue<string>() ?? "");

            // The signature covers the raw payload bytes, and it is checked before those bytes are
            // parsed as JSON.
            if (!SignedByZalmeDor(payload, sig))
            {
                throw new InvalidDataException("The update feed is not signed by ZalmeDor; ignoring it.");
            }

            var inner = JsonNode.Parse(payload) ?? throw new InvalidDataException("Empty update feed.");
            // Module manifests share the signing key, so even a validly signed payload is refused
            // unless it names this app and channel.
            if (inner["app"]?.GetValue<string>() != AppId
                || inner["channel"]?.GetValue<string>() != Channel)
            {
                throw new InvalidDataException("The update feed is for another app.");
            }

            var feed = VelopackAssetFeed.FromJson(inner["feed"]!.ToJsonString());
            foreach (var asset in feed.Assets)
            {
                // The filename is matched on shape; the bytes themselves are pinned by the signed hash.
                if (asset.PackageId != AppId || !SafeName.IsMatch(asset.FileName)
                    || string.IsNullOrEmpty(asset.SHA256))
                {
                    throw new InvalidDataException("The update feed lists a package it should not.");
                }
            }
            return feed;
        }

        /// <summary>
        /// Downloads go to the same base URL. Only the feed itself passes the signature check.
        /// </summary>
        public Task DownloadReleaseEntry(
            Velopack.Logging.IVelopackLogger logger, VelopackAsset releaseEntry,
            string localFile, Action<int> progress, CancellationToken cancelToken = default)
            => _web.DownloadReleaseEntry(logger, releaseEntry, localFile, progress, cancelToken);
    }
}
