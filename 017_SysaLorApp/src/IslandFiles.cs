using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace SysaLor.App;

// Watches for files coming INTO the PC, as the island's two tiny tiles.
//
// Downloads: the shell knows the real Downloads folder ever since it was
// moved to D:, so it asks the shell rather than guessing %USERPROFILE%.
// Partial files wear their own extensions: Chrome's .crdownload becomes the
// finished file (same basename, downloads.cc) so its NEW bytes are real
// progress; the Unconfirmed 123.crdownload names that survive a killed
// Chrome carry no progress signal at all, so they count on screen but nobody
// claims to measure them. Edge's under-the-hood Downloads folders and
// leftover .tmp bits are deliberately not watched.
//
// Screenshots: Windows leaves no in-progress file, so there is nothing to
// count until it exists; the arrival banner waits for it to stop growing.
//
// Polled like the other tiles rather than FileSystemWatcher: a watcher hands
// its bookkeeping back on another thread and would buy a second lock for
// twenty lines of work. Concurrent watchers share the file as it grows, so
// nobody here holds a write lock on it.
internal sealed class IslandFiles
{
	static readonly string[] PartialExt = { ".crdownload", ".part", ".partial", ".opdownload", ".download" };
	static readonly HashSet<string> ImageExt = new(StringComparer.OrdinalIgnoreCase) { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp" };
	// Videos land in Captures\.
	static readonly HashSet<string> VideoExt = new(StringComparer.OrdinalIgnoreCase) { ".mp4", ".mkv", ".webm", ".mov" };

	static readonly TimeSpan ScanEvery = TimeSpan.FromMilliseconds(1500);
	static readonly TimeSpan RateWindow = TimeSpan.FromSeconds(3);
	static readonly Guid DownloadsId = new("374DE290-123F-4565-9164-39C4925E467B");

	// One UI-thread heartbeat drives this; the lock is for the island tests,
	// which drive it from their own thread.
	readonly object _lock = new();
	readonly Func<DateTime> _now;
	readonly string? _dlFolderOverride;
	readonly (string Dir, string Kind)[]? _shotDirsOverride;

	// --- Downloads ---
	string _dlFolder = "";
	bool _dlBaseline, _dlOn;
	DateTime _dlScanAt = DateTime.MinValue;
	/// <summary>
	/// Keyed by full path, case-insensitive, like Windows paths. An entry lives from the first scan
	/// that sees a fresh partial until the scan that no longer lists it.
	/// </summary>
	readonly Dictionary<string, Part> _parts = new(StringComparer.OrdinalIgnoreCase);
	JsonObject? _dlLast;
	string _dlLastPath = "";
	/// <summary>
	/// One counter for both tiles, so "d" and "s" ids never repeat within this instance.
	/// </summary>
	int _seq;

	// --- Screenshots ---
	// Several folders, rescanned together at one cadence. A file shows once it
	// has existed for a scan and its size has not changed in the meantime, so
	// a Snipping Tool save in mid-write never gets announced in half-pixels.
	// Baselined on the first scan: what was already sitting there is history.
	bool _shBaseline, _shOn;
	DateTime _shScanAt = DateTime.MinValue;
	readonly HashSet<string> _shSeen = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Path to the size seen on the previous scan, for files not yet settled.
	/// </summary>
	readonly Dictionary<string, long> _shPending = new(StringComparer.OrdinalIgnoreCase);
	JsonObject? _shLast;
	string _shLastPath = "";
	/// <summary>
	/// Unix milliseconds of the shown screenshot, compared to keep the banner from moving back in
	/// time.
	/// </summary>
	long _shLastAt;

	/// <summary>
	/// Since is the scan that first saw the partial. Samples are (scan time, size) pairs that the
	/// rate is measured across.
	/// </summary>
	sealed class Part
	{
		public string Id = "", Name = "";
		public long Size;
		public DateTime Since;
		public readonly List<(DateTime At, long Size)> Samples = new();
		public double Rate;
		public bool Seen;
	}

	public IslandFiles() : this(null, null, null)
	{
	}

	/// <summary>
	/// Null overrides use the shell's folders and DateTime.UtcNow. Passing folders and a clock lets
	/// a test drive scans at chosen times.
	/// </summary>
	internal IslandFiles(string? downloadsFolder, (string Dir, string Kind)[]? shotDirs, Func<DateTime>? utcNow)
	{
		_dlFolderOverride = downloadsFolder;
		_shotDirsOverride = shotDirs;
		_now = utcNow ?? (() => DateTime.UtcNow);
	}

	public static readonly IslandFiles Instance = new();

	/// <summary>
	/// A poll always reports Ok: any exception becomes a payload with both tiles off and empty, so
	/// the widget shows nothing instead of an error. A malformed ISLAND_FILE_OPEN is refused. Any
	/// type other than ISLAND_FILE_OPEN is treated as a poll.
	/// </summary>
	public static (bool Ok, string Error, JsonObject? Payload) Handle(string type, JsonObject msg)
	{
		try
		{
			if (type == "ISLAND_FILE_OPEN")
				return Instance.Open(msg["path"]?.GetValue<string>() ?? "", msg["reveal"]?.GetValue<bool>() ?? false);
			bool downloads = msg["downloads"]?.GetValue<bool>() ?? false;
			bool shots = msg["shots"]?.GetValue<bool>() ?? false;
			return (true, "", Instance.Poll(downloads, shots));
		}
		catch (Exception ex)
		{
			Log.Write("island files: " + ex.Message);
			if (type == "ISLAND_FILE_OPEN") return (false, "Not a file the island showed.", null);
			return (true, "", new JsonObject
			{
				["now"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
				["downloads"] = new JsonObject { ["on"] = false, ["folder"] = "", ["active"] = new JsonArray(), ["last"] = null },
				["shots"] = new JsonObject { ["on"] = false, ["last"] = null },
			});
		}
	}

	internal JsonObject Poll(bool downloads, bool shots)
	{
		// Both scans and the payload are built under one lock, so a payload never mixes two scans'
		// state.
		lock (_lock)
		{
			var now = _now();
			if (downloads) try { ScanDownloads(now); } catch (Exception ex) { Log.Write("island downloads: " + ex.Message); }
			if (shots) try { ScanShots(now); } catch (Exception ex) { Log.Write("island shots: " + ex.Message); }

			var active = new JsonArray();
			if (downloads && _dlOn)
				foreach (var p in _parts.Values.OrderBy(p => p.Since)) // arrival order, so rows stay put
					active.Add(new JsonObject { ["id"] = p.Id, ["name"] = p.Name, ["bytes"] = p.Size, ["rate"] = Math.Round(p.Rate), ["since"] = Ms(p.Since) });

			return new JsonObject
			{
				["now"] = Ms(now),
				["downloads"] = new JsonObject
				{
					["on"] = downloads && _dlOn,
					["folder"] = downloads && _dlOn ? _dlFolder : "",
					["active"] = active,
					// Cleared by the widget when it goes away; the path goes no
					// further than that webview, and /island/open refuses anything
					// that was never in a payload.
					["last"] = downloads && _dlOn ? _dlLast?.DeepClone() : null,
				},
				["shots"] = new JsonObject
				{
					["on"] = shots && _shOn,
					["last"] = shots && _shOn ? _shLast?.DeepClone() : null,
				},
			};
		}
	}

	internal (bool Ok, string Error, JsonObject? Payload) Open(string path, bool reveal)
	{
		string target;
		// The check runs under the lock, but the launch does not, so a slow Explorer start never
		// stalls a poll.
		lock (_lock)
		{
			// Only a file this tile has shown, or the Downloads folder it
			// watches. Example: a crafted package URL cannot launch whatever
			// path it likes.
			if (path.Length == 0
				|| !(Same(path, _dlLastPath) || Same(path, _shLastPath)
					|| (_dlFolder.Length > 0 && Same(path, _dlFolder))))
				return (false, "Not a file the island showed.", null);
			target = path;
		}
		// A directory can only get here by matching the watched Downloads folder.
		bool dir = Directory.Exists(target);
		if (!dir && !File.Exists(target)) return (false, "That file is gone.", null);
		try
		{
			// Reveal on a folder falls through and opens the folder itself.
			if (reveal && !dir)
				// /select takes its path straight off the command line; no
				// shell under it, so nothing to quote a second time.
				Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{target}\"") { UseShellExecute = false })?.Dispose();
			else
				Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose(); // a folder opens the folder
			return (true, "", null);
		}
		catch (Exception ex) { return (false, ex.Message, null); }
	}

	static bool Same(string a, string b) =>
		a.Length > 0 && b.Length > 0 && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

	// --- Downloads ---

	void ScanDownloads(DateTime now)
	{
		// MinValue means never scanned, so the first poll always scans. After that, at most one
		// scan per 1.5 s.
		if (_dlScanAt != DateTime.MinValue && now - _dlScanAt < ScanEvery) return;
		_dlScanAt = now;

		var folder = _dlFolderOverride ?? KnownFolder(DownloadsId) ?? DefaultIn("Downloads");
		if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) { _dlOn = false; return; }
		_dlFolder = folder;
		_dlOn = true;

		FileInfo[] files;
		try { files = new DirectoryInfo(folder).GetFiles(); }
		catch { return; } // one go next scan, not an exception every 1.5s

		// Mark and sweep: partials still listed are marked below, and unmarked ones are removed
		// afterwards.
		foreach (var p in _parts.Values) p.Seen = false;
		foreach (var fi in files)
		{
			if (Skip(fi) || !IsPartial(fi.Name)) continue;
			long size; DateTime mtime;
			try { size = fi.Length; mtime = fi.LastWriteTimeUtc; }
			catch { continue; }

			if (!_parts.TryGetValue(fi.FullName, out var part))
			{
				// Minutes old and untouched: a leftover from yesterday, not a
				// download that just began. It is never announced.
				if (now - mtime > TimeSpan.FromMinutes(10)) continue;
				part = new Part { Id = "d" + (++_seq), Name = PartialName(fi.Name), Since = now };
				_parts[fi.FullName] = part;
			}
			part.Seen = true;
			part.Size = size;

			// Sample every scan but difference over the window, so one slow
			// tick does not skew the number the reader is watching.
			part.Samples.Add((now, size));
			// Keep at least two samples, and drop the oldest while the next one is already a
			// window old. With 1.5 s scans at 0, 1.5, 3 and 4.5 s, the 0 s sample goes, and the
			// rate spans 1.5 to 4.5 s. Growth from 10 MB to 16 MB over that span gives 2 MB/s.
			while (part.Samples.Count > 2 && now - part.Samples[1].At >= RateWindow)
				part.Samples.RemoveAt(0);
			var first = part.Samples[0];
			var span = (now - first.At).TotalSeconds;
			// On a partial's first scan the only sample is this one, so the span is 0 and the rate
			// is 0. A shrinking file would give a negative rate, which is clamped to 0.
			part.Rate = span < 0.2 ? 0 : Math.Max(0, (size - first.Size) / span);
		}

		// Vanished: finished or cancelled, and the two are indistinguishable
		// from here. The settled file with the partial's name, or failing
		// that the newest fresh one, is what is credited.
		foreach (var (key, part) in _parts.Where(kv => !kv.Value.Seen).ToList())
		{
			_parts.Remove(key);
			if (_dlBaseline) Finished(part, folder, files, now);
		}
		_dlBaseline = true;
	}

	void Finished(Part part, string folder, FileInfo[] listing, DateTime now)
	{
		FileInfo? file = null;
		if (part.Name.Length > 0)
		{
			var expected = Path.Combine(folder, part.Name);
			file = listing.FirstOrDefault(f => string.Equals(f.FullName, expected, StringComparison.OrdinalIgnoreCase) && !Skip(f));
		}
		if (file == null)
		{
			// An Unconfirmed name is all we have: the one settled file of that
			// type written just now, and not the one already credited.
			var ext = part.Name.Length > 0 ? Path.GetExtension(part.Name) : "";
			DateTime newest = DateTime.MinValue;
			foreach (var fi in listing)
			{
				// Skipping the file already credited stops two vanished partials from both
				// claiming it.
				if (Skip(fi) || IsPartial(fi.Name) || Same(fi.FullName, _dlLastPath)) continue;
				if (ext.Length > 0 && !string.Equals(fi.Extension, ext, StringComparison.OrdinalIgnoreCase)) continue;
				DateTime t;
				// Uses the later of the creation and write times, so either one being recent
				// counts as fresh.
				try { t = fi.CreationTimeUtc > fi.LastWriteTimeUtc ? fi.CreationTimeUtc : fi.LastWriteTimeUtc; }
				catch { continue; }
				// Must be within 10 s and strictly newer than the best so far. On a tie the first
				// file listed wins.
				if (now - t > TimeSpan.FromSeconds(10) || t <= newest) continue;
				newest = t;
				file = fi;
			}
		}
		// With no match nothing is credited, and the previous finished file stays on show.
		if (file == null) return;

		long size = 0;
		try { size = file.Length; } catch { }
		// This path is what Open later accepts.
		_dlLastPath = file.FullName;
		_dlLast = new JsonObject { ["id"] = part.Id, ["name"] = file.Name, ["path"] = file.FullName, ["bytes"] = size, ["at"] = Ms(now) };
	}

	// A finished file is not half a .crdownload.
	static bool IsPartial(string name)
	{
		foreach (var e in PartialExt)
			if (name.EndsWith(e, StringComparison.OrdinalIgnoreCase)) return true;
		return false;
	}

	// Chrome names the file it gives up on "Unconfirmed 123.crdownload":
	// strip the marker and its counter. Empty when nothing readable remains,
	// which the banner reads as "download" rather than echoing 123.crdownload.
	internal static string PartialName(string file)
	{
		var name = Path.GetFileNameWithoutExtension(file);
		// "Unconfirmed " is 12 characters, so Length > 12 requires at least one digit after it.
		// "Unconfirmed 123.crdownload" gives "", and "report.pdf.crdownload" gives "report.pdf".
		if (name.StartsWith("Unconfirmed ", StringComparison.OrdinalIgnoreCase) && name.Length > 12 && name.Skip(12).All(char.IsDigit))
			return "";
		return name;
	}

	static bool Skip(FileInfo fi)
	{
		try { return (fi.Attributes & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.Directory)) != 0; }
		catch { return true; } // cannot read its attributes: leave it alone
	}

	// --- Screenshots ---

	void ScanShots(DateTime now)
	{
		if (_shScanAt != DateTime.MinValue && now - _shScanAt < ScanEvery) return;
		_shScanAt = now;

		var dirs = _shotDirsOverride ?? new[]
		{
			// My Pictures / Videos, not the raw folders: after this machine's
			// D: move those are Work\Captures\…, and "Screenshots" as a page
			// is its name everywhere else the reader looks.
			(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Screenshots"), "image"),
			(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Captures"), "video"),
		};
		// On the first scan, every file already present is marked seen and nothing is announced.
		bool on = false, baseline = !_shBaseline;
		var inListing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		FileInfo? freshest = null;
		string freshestKind = "image";
		var freshestT = DateTime.MinValue;

		foreach (var (dir, kind) in dirs)
		{
			if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) continue;
			on = true;
			FileInfo[] files;
			try { files = new DirectoryInfo(dir).GetFiles(); }
			catch { continue; }
			foreach (var fi in files)
			{
				var ext = fi.Extension;
				bool isImage = ImageExt.Contains(ext), isVideo = VideoExt.Contains(ext);
				if ((!isImage && !isVideo) || Skip(fi)) continue;
				var path = fi.FullName;
				if (baseline) { _shSeen.Add(path); continue; }
				if (_shSeen.Contains(path)) continue;
				// Only unseen candidates go in here. The set is used afterwards to prune stale
				// pending entries.
				inListing.Add(path);

				long size; DateTime mtime;
				try { size = fi.Length; mtime = fi.LastWriteTimeUtc; }
				catch { continue; }
				// Same size one whole scan running, or on disk longer than the
				// 700 ms window: the writer is done. Anything newer is not an
				// error -- it is seen a scan later, or never if it goes on
				// growing (a screen recording in progress stays a recording).
				bool stable = (_shPending.TryGetValue(path, out var was) && was == size && size > 0)
					|| (size > 0 && now - mtime > TimeSpan.FromMilliseconds(700));
				if (!stable) { _shPending[path] = size; continue; }

				_shSeen.Add(path);
				_shPending.Remove(path);
				// Only the newest settled file of a scan is announced. Others that settle in the
				// same scan are marked seen and never shown. On equal times, the later-listed file
				// wins.
				if (mtime < freshestT) continue;
				freshest = fi;
				freshestT = mtime;
				freshestKind = isVideo ? "video" : "image";
			}
		}
		_shOn = on;
		_shBaseline = true;

		// Whatever the window moved on without completing: not a screenshot.
		foreach (var k in _shPending.Keys.Where(k => !inListing.Contains(k)).ToList()) _shPending.Remove(k);
		if (freshest == null) return;

		// Thumbnail now, inside the poll that spotted it.
		var at = Math.Min(Ms(freshestT), Ms(now));
		if (_shLast != null && at < _shLastAt) return; // a kind's poll can land behind the other's
		_shLastPath = freshest.FullName;
		_shLastAt = at;
		_shLast = new JsonObject
		{
			["id"] = "s" + (++_seq),
			["name"] = freshest.Name,
			["path"] = freshest.FullName,
			["kind"] = freshestKind,
			["at"] = at,
			["thumb"] = freshestKind == "image" ? Thumb(freshest.FullName) : "",
		};
	}

	// 320 wide JPEG data URI, or "": a half-written PNG, a .gif someone
	// misfiled, or a file past the cap.
	internal static string Thumb(string path, int max = 320)
	{
		try
		{
			// One open, shared with any writer still holding the file.
			using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
			// Files over 60 MiB are refused before any decoding is tried.
			if (fs.Length > 60L * 1024 * 1024) return "";
			using var img = System.Drawing.Image.FromStream(fs, false, false);
			if (img.Width < 1 || img.Height < 1) return ""; // sizes can come back 0
			var w = Math.Min(max, img.Width);
			// The width is capped, never enlarged. 1920x1080 becomes 320x180, and a 200 px wide
			// image keeps its size. Max(1) keeps a very wide strip at least one pixel tall.
			var h = Math.Max(1, (int)Math.Round(img.Height * (w / (double)img.Width)));
			using var bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb); // JPEG has no alpha
			using (var g = Graphics.FromImage(bmp))
			{
				g.Clear(Color.FromArgb(24, 24, 24)); // dark backdrop behind transparent pixels
				g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
				g.DrawImage(img, 0, 0, w, h);
			}
			using var ms = new MemoryStream();
			bmp.Save(ms, ImageFormat.Jpeg);
			return "data:image/jpeg;base64," + Convert.ToBase64String(ms.ToArray());
		}
		catch { return ""; }
	}

	/// <summary>
	/// Every value is treated as UTC whatever its Kind, so an injected clock returning an
	/// Unspecified value still converts without a local offset.
	/// </summary>
	static long Ms(DateTime utc) => new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc)).ToUnixTimeMilliseconds();

	static string DefaultIn(string leaf)
	{
		try { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), leaf); }
		catch { return ""; }
	}

	[DllImport("shell32.dll")]
	static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint flags, nint token, out nint path);

	// Null when the shell cannot say; the caller falls back rather than
	// reporting every machine's Downloads folder as gone.
	static string? KnownFolder(Guid id)
	{
		nint p = nint.Zero;
		// 0 is S_OK. The string the shell returns is CoTaskMem-allocated and freed in finally, on
		// failure too.
		try { return SHGetKnownFolderPath(id, 0, nint.Zero, out p) == 0 && p != nint.Zero ? Marshal.PtrToStringUni(p) : null; }
		catch { return null; }
		finally { if (p != nint.Zero) Marshal.FreeCoTaskMem(p); }
	}
}
