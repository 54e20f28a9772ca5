using ZalmeDor.Games.Sources;

namespace ZalmeDor.Games;

/// <summary>
/// One game as the panel wants it. <c>Launch</c> and <c>Page</c> are data, not callbacks.
/// </summary>
internal sealed class GameInfo
{
	public required string Launcher { get; init; }

	public required string Id { get; init; }

	public required string Name { get; set; }

	/// <summary>
	/// Duplicates and Find compare this key ignoring case, so "Steam:ABC" and "steam:abc" count as
	/// one game.
	/// </summary>
	public string Key => Launcher + ":" + Id;

	public string InstallDir { get; set; }

	public bool PoliteCloseOnly { get; set; }

	public string Exe { get; set; }

	public string PackageFamily { get; set; }

	public long InstalledAt { get; set; } // Unix seconds, 0 unknown

	public long Size { get; set; } // bytes, 0 unknown

	public double? Progress { get; set; } // 0..1 while installing

	public long LastPlayed { get; set; } // Unix seconds, 0 unknown

	public long? Playtime { get; set; } // seconds

	public int[] Achievements { get; set; } // earned out of total

	public (string TitleId, string AchievementId)? GamesDb { get; set; }

	public string SteamAppId { get; set; }

	public string StoreId { get; set; }

	public LaunchPlan Launch { get; set; }

	public LaunchPlan Page { get; set; }

	public string[] ProcessNames { get; set; } = [];

	public string State { get; set; } = "ready";

	// kind -> every candidate filename, preference first.
	public Dictionary<string, List<string>> Art { get; } = new(StringComparer.Ordinal);

	public void AddArt(string kind, string source)
	{
		if (string.IsNullOrWhiteSpace(source)) return;

		if (!Art.TryGetValue(kind, out var list)) Art[kind] = list = [];

		// Duplicates are dropped ignoring case, and the first spelling keeps its place, so the
		// preference order holds.
		if (!list.Contains(source, StringComparer.OrdinalIgnoreCase)) list.Add(source);
	}

}

/// <summary>
/// Everything that can run a game, merged into one list. It watches the folders where installs become
/// visible and also rescans on a timer.
/// </summary>
internal sealed class GameLibrary : IDisposable
{
	private readonly Action<string> _log;
	private System.Threading.Timer _debounce, _periodic;
	private volatile bool _disposed; // the watchers can still fire while Dispose is unwinding
	private readonly SemaphoreSlim _scanGate = new(1, 1);

	private readonly Dictionary<string, (string Stamp, List<GameInfo> Games)> _bySource = new();
	private readonly List<FileSystemWatcher> _watchers = new();
	private string _watchKey = "";

	/// <summary>The sources this build reads from.</summary>
	public IReadOnlyList<IGameSource> Sources { get; } =
	[
		new SteamSource(), new EpicSource(), new GogSource(), new BattleNetSource(),
		new EaSource(), new UbisoftSource(), new XboxSource(), new RiotSource(),
	];

	/// <summary>
	/// Relies on SteamSource staying first in Sources.
	/// </summary>
	public SteamSource Steam => (SteamSource)Sources[0];

	/// <summary>Exe names of every launcher's own client.</summary>
	public IReadOnlySet<string> ClientProcessNames { get; }

	/// <summary>True after the first scan, whatever it found.</summary>
	public bool Ready { get; private set; }

	public IReadOnlyList<GameInfo> Games { get; private set; } = [];

	/// <summary>When the last scan finished.</summary>
	public DateTime ScannedAt { get; private set; }

	public IReadOnlyList<LauncherInfo> Launchers { get; private set; } = [];

	public sealed record LauncherInfo(string Id, string Name, bool Present, int Count);

	public event Action Changed; // fires on the debounce/scan threads - marshal before touching UI

	public GameLibrary(Action<string> log)
	{
		_log = log;
		ClientProcessNames = Sources.SelectMany(s => s.ClientProcesses).ToHashSet(StringComparer.OrdinalIgnoreCase);
	}

	public void Start()
	{
		// No due time, so this fires only once Nudge arms it. A Nudge before Start does nothing.
		_debounce = new(_ => _ = ScanAsync(false));
		_periodic = new(_ => _ = ScanAsync(false), null, TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(60));

		_ = ScanAsync(true);
	}

	/// <summary>Schedules a scan after a quiet period; every further call pushes it back.</summary>
	public void Nudge(int ms = 1500)
	{
		if (_disposed) return;

		try { _debounce?.Change(ms, Timeout.Infinite); }
		catch (ObjectDisposedException) { } // Dispose can still land between the check and Change
	}

	// One scan at a time.
	public async Task ScanAsync(bool force)
	{
		if (_disposed) return;

		await _scanGate.WaitAsync();
		try
		{
			if (_disposed) return; // the recheck is what closes the gap the check above leaves open
			await Task.Run(() => ScanNow(force));
		}
		catch (Exception ex) { _log("scan: " + ex.Message); } // Task.Run rethrows, which would surface as unobserved from Nudge()/Start()
		finally { _scanGate.Release(); }
	}

	private void ScanNow(bool force)
	{
		var changed = false;
		var info = new List<LauncherInfo>();

		foreach (var source in Sources)
		{
			// A source that found nothing has to leave the set too.
			bool present;
			try { present = source.Present; }
			catch { present = false; }

			if (!present)
			{
				if (_bySource.Remove(source.Id)) changed = true;

				info.Add(new(source.Id, source.Name, false, 0));
				continue;
			}

			// A stamp that cannot be read forces a rescan.
			string stamp;
			try { stamp = source.Stamp(); }
			catch (Exception ex) { _log(source.Id + ": stamp: " + ex.Message); stamp = Guid.NewGuid().ToString(); }

			if (force || !_bySource.TryGetValue(source.Id, out var have) || have.Stamp != stamp)
			{
				var t = DateTime.UtcNow;
				try
				{
					var games = source.Scan();
					// The stamp is stored only with a successful scan. On failure the old entry
					// stays and the next pass retries.
					_bySource[source.Id] = (stamp, games);
					changed = true;

					var took = DateTime.UtcNow - t;
					if (took.TotalMilliseconds > 1500) _log($"{source.Id}: scan took {took.TotalSeconds:0.0} s");
				}
				catch (Exception ex) { _log(source.Id + ": scan failed: " + ex.Message); }
			}

			info.Add(new(source.Id, source.Name, true, _bySource.TryGetValue(source.Id, out var c) ? c.Games.Count : 0));
		}

		// !Ready makes the first pass publish a list even when no source was present.
		if (changed || !Ready)
		{
			// First record wins a key collision.
			var first = new List<GameInfo>();
			var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

			// Walking Sources in order makes an earlier source win a collision. Within one source,
			// the earlier entry wins.
			foreach (var source in Sources)
				if (_bySource.TryGetValue(source.Id, out var c))
					foreach (var g in c.Games)
						if (seen.Add(g.Key)) first.Add(g);

			// The old list is replaced, not changed, so a reader still enumerating it is
			// unaffected.
			Games = first;
		}

		Launchers = info;
		ScannedAt = DateTime.UtcNow;

		// Captured before Ready is set, so Changed fires on the first scan even when nothing was
		// found.
		var firstReady = !Ready;
		Ready = true;

		UpdateWatchers();

		// Fired under the gate, so a subscriber sees the finished list.
		if (changed || firstReady)
			try { Changed?.Invoke(); } catch (Exception ex) { _log($"changed: {ex.Message}"); }
	}

	private void UpdateWatchers()
	{
		var specs = new List<WatchSpec>();

		foreach (var source in Sources)
		{
			try { if (source.Present) specs.AddRange(source.Watch.Where(w => Directory.Exists(w.Folder))); }
			catch { /* a throwing source costs its watchers, not the set */ }
		}

		// For example, "C:\x" with filter "*.acf" and no subdirs gives "C:\x**.acfFalse". Watchers
		// are rebuilt only when this key differs.
		var key = string.Join("|", specs.Select(w => w.Folder + "*" + w.Filter + w.Subdirs));
		if (key == _watchKey) return;
		_watchKey = key;

		foreach (var old in _watchers) old.Dispose();
		_watchers.Clear();

		foreach (var spec in specs)
		{
			try
			{
				var w = new FileSystemWatcher(spec.Folder, spec.Filter)
				{
					IncludeSubdirectories = spec.Subdirs,
					NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
					InternalBufferSize = 16 * 1024,
				};

				// Every event only re-arms the debounce, so a burst of writes becomes one scan 1.5
				// s after the last.
				w.Changed += (_, _) => Nudge();
				w.Created += (_, _) => Nudge();
				w.Deleted += (_, _) => Nudge();
				w.Renamed += (_, _) => Nudge();
				w.Error += (_, _) => Nudge();	// a dead watcher must not leave the library frozen

				w.EnableRaisingEvents = true;
				_watchers.Add(w);
			}
			catch (Exception ex) { _log($"watch {spec.Folder}: {ex.Message}"); }	// the periodic scan reads it anyway
		}
	}

	/// <summary>
	/// Linear and case-insensitive over the current list. Returns null when no game has the key.
	/// </summary>
	public GameInfo Find(string key)
	{
		foreach (var g in Games)
			if (string.Equals(g.Key, key, StringComparison.OrdinalIgnoreCase)) return g;

		return null;
	}

	public void Dispose()
	{
		// Set first so that a scan still waiting on the gate returns instead of scanning. A scan
		// already running is not waited for.
		_disposed = true;
		_debounce?.Dispose();
		_periodic?.Dispose();

		foreach (var w in _watchers) w.Dispose();
		_watchers.Clear();
	}

}
