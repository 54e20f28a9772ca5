using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace ZalmeDor.Games;

/// <summary>
/// Art for the game view, cached under DataDir. There is one folder per game.
/// It holds one file for each kind (cover, hero, wide, logo, icon) and a .src
/// marker naming the remote URL each file came from. Switching sources replaces
/// the bytes, and a cached file is reused only while its marker still matches.
/// Tokens are a hash of the game's key, so they survive restarts.
/// </summary>
internal sealed class ArtCache : IDisposable
{
	private const int MaxArt = 16 * 1024 * 1024;

	private readonly string _artDir;
	private readonly string _metaDir;
	private readonly Action<string> _log;
	private readonly SemaphoreSlim _net = new(6, 6);
	private readonly ConcurrentDictionary<string, Task<string?>> _inflight = new();
	private readonly ConcurrentDictionary<string, DateTime> _misses = new();
	private volatile Dictionary<string, GameInfo> _byToken = [];

	public static readonly string[] Kinds = ["cover", "hero", "logo", "wide", "icon"];
	public static string UserAgent { get; set; } = "SolvaRo/1.0 (+https://zalmedor.example)";
	private static readonly HttpClient Http = CreateHttp();

	public ArtCache(string dataDir, Action<string> log)
	{
		_artDir = Path.Combine(dataDir, "art");
		_metaDir = Path.Combine(dataDir, "meta");
		_log = log;
	}

	private static HttpClient CreateHttp()
	{
		HttpClient c = new(new SocketsHttpHandler
		{
			AutomaticDecompression = System.Net.DecompressionMethods.All,
			AllowAutoRedirect = true,
			MaxAutomaticRedirections = 5
		});
		c.Timeout = TimeSpan.FromSeconds(20);
		c.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
		return c;
	}

	/// <summary>
	/// Stable across restarts: a hash of the game's key, so it can be
	/// recomputed from the game alone.
	/// </summary>
	public static string Token(GameInfo g) => Util.Hash(g.Key);

	/// <summary>
	/// The new map replaces the old one in a single assignment. A duplicate token makes
	/// ToDictionary throw, which leaves the previous map in place.
	/// </summary>
	public void SetGames(IEnumerable<GameInfo> games) =>
		_byToken = games.ToDictionary(Token, g => g);

	/// <summary>
	/// Short tag for the URL. It is derived from the actual candidates rather
	/// than from the marker files. Local candidates carry their mtime, so a
	/// changed local file changes the URL.
	/// </summary>
	public static string Version(GameInfo g)
	{
		StringBuilder sb = new();
		// Ordinal ordering keeps the tag independent of dictionary enumeration order.
		foreach ((var kind, var list) in g.Art.OrderBy(kv => kv.Key, StringComparer.Ordinal))
			if (list.Count > 0)
				sb.Append(kind).Append(list[0]).Append(list[0].StartsWith("http") ? 0 : Util.WriteTicks(list[0]));
		return Util.Hash(sb.ToString())[..6];
	}

	/// <summary>
	/// Make sure a kind is in the cache and return the path to it, or null if
	/// every candidate failed. Concurrent callers share one download.
	/// </summary>
	public Task<string?> ResolveAsync(string token, string kind)
	{
		// An unknown kind or token returns null without any I/O.
		if (!Kinds.Contains(kind) || !_byToken.TryGetValue(token, out GameInfo? g))
			return Task.FromResult<string?>(null);
		string flight = token + "/" + kind;
		// Concurrent callers for the same token and kind get the same task. The entry is removed
		// when that task ends, so this only merges work that is running at the same time.
		Task<string?> task = _inflight.GetOrAdd(flight, _ => Run(flight, g, kind));
		// A run that ended before GetOrAdd stored it found nothing to remove in its finally.
		if (task.IsCompleted) _inflight.TryRemove(new KeyValuePair<string, Task<string?>>(flight, task));
		return task;

		async Task<string?> Run(string key, GameInfo game, string k)
		{
			try
			{
				return await Resolve(game, k);
			}
			catch (Exception ex)
			{
				_log($"art {game.Key}/{k}: {ex.Message}");
				return null;
			}
			finally
			{
				// Completed results are not kept here. The .src marker on disk is what lets a
				// later call return without going to the network.
				_inflight.TryRemove(key, out _);
			}
		}
	}

	public async Task PrefetchAsync(IReadOnlyList<GameInfo> games, CancellationToken ct)
	{
		foreach (GameInfo g in games)
		{
			// Cancellation is checked only between games; a resolve already running is not
			// cancelled.
			if (ct.IsCancellationRequested) return;
			foreach (var k in new[] { "cover", "icon" })
			{
				try { await ResolveAsync(Token(g), k); }
				catch { /* per-game, already logged */ }
			}
		}
	}

	private async Task<string?> Resolve(GameInfo g, string kind)
	{
		string dir = Path.Combine(_artDir, Token(g));

		foreach (var source in Candidates(g, kind))
		{
			var hit = await Materialize(source, dir, kind);
			if (hit != null) return hit;
		}

		// A game's own executable icon is tried before any online source.
		if (kind == "icon" && g.Exe is { } exe && Util.FileExists(exe) &&
			await Task.Run(() => IconPng(exe, dir)) is { } ic)
			return ic;

		if (g.SteamAppId is { } appid && kind is "cover" or "hero" or "wide" &&
			await SteamStoreUrl(appid, kind) is { } su &&
			await Download(su, dir, kind) is { } sf)
			return sf;

		if (g.GamesDb is { } db &&
			await GamesDbUrl(db.Item1, db.Item2, kind) is { } gu &&
			await Download(gu, dir, kind) is { } gf)
			return gf;

		if (g.StoreId is { } sid && await StoreUrl(sid, kind) is { } mu &&
			await Download(mu, dir, kind) is { } mf)
			return mf;

		// These lists are tried only after every online source has failed. For kinds other than
		// cover and icon, the key looked up is kind + "-none".
		foreach (var source in Candidates(g, kind + (kind == "cover" ? "-last" : kind == "icon" ? "-small" : "-none")))
		{
			var hit = await Materialize(source, dir, kind);
			if (hit != null) return hit;
		}

		return null;
	}

	private static IEnumerable<string> Candidates(GameInfo g, string kind) =>
		g.Art.TryGetValue(kind, out List<string>? list) ? list.ToArray() : [];

	private async Task<string?> Materialize(string source, string dir, string kind)
	{
		if (source.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
			return await Download(source, dir, kind);
		if (!Util.FileExists(source)) return null;
		string ext = Path.GetExtension(source).ToLowerInvariant();
		if (ext is ".png" or ".jpg" or ".jpeg" or ".webp" or ".gif" or ".bmp")
			return source;
		if (ext is ".ico" or ".exe" or ".dll")
			return await Task.Run(() => IconPng(source, dir));
		return null;
	}

	private async Task<string?> Download(string url, string dir, string kind)
	{
		string srcFile = Path.Combine(dir, kind + ".src");
		string? src = Util.ReadText(srcFile);
		if (src != null)
		{
			string[]? parts = src.Split('\n');
			// The marker holds "url\nfilename". The cached file is reused only when the URL
			// matches exactly and the named file still exists, and that check takes no network
			// slot.
			if (parts is { Length: >= 2 } && parts[0] == url && Util.FileExists(Path.Combine(dir, parts[1])))
			{
				string cached = Path.Combine(dir, parts[1]);
				return cached.EndsWith(".ico", StringComparison.OrdinalIgnoreCase)
					? await Task.Run(() => IconPng(cached, dir))
					: cached;
			}
		}

		// Negative cache: if we just asked somewhere and it failed, don't ask again for six hours.
		if (_misses.TryGetValue(url, out DateTime seen) && DateTime.UtcNow - seen < TimeSpan.FromHours(6))
			return null;

		// At most 6 requests run at once, shared by image downloads and JSON lookups. Every path
		// after this point releases the slot in finally.
		await _net.WaitAsync();
		try
		{
			using HttpResponseMessage resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
			string? type = resp.Content.Headers.ContentType?.MediaType;
			if (resp.StatusCode != System.Net.HttpStatusCode.OK || type == null || !type.StartsWith("image/"))
				throw new HttpRequestException(((int)resp.StatusCode).ToString());
			// This rejects an advertised oversize body before it is buffered. The check after the
			// read covers a missing or wrong Content-Length.
			if (resp.Content.Headers.ContentLength is > MaxArt)
				throw new HttpRequestException("too big");
			byte[] body = await resp.Content.ReadAsByteArrayAsync();
			if (body.Length == 0 || body.Length > MaxArt)
				throw new HttpRequestException("bad size");
			string ext = type switch
			{
				"image/png" => ".png",
				"image/webp" => ".webp",
				"image/gif" => ".gif",
				"image/x-icon" or "image/vnd.microsoft.icon" => ".ico",
				_ => ".jpg"
			};
			Directory.CreateDirectory(dir);
			string name = kind + ext;
			string file = Path.Combine(dir, name);
			// Writing to .part and then moving means a reader never sees a half-written image.
			await File.WriteAllBytesAsync(file + ".part", body);
			File.Move(file + ".part", file, overwrite: true);
			// The marker is written only after the file is in place. A failure before this line
			// leaves the old marker, so the next call downloads again.
			await File.WriteAllTextAsync(srcFile, url + "\n" + name);
			// Callers asking for an icon get a PNG, not the raw .ico.
			if (ext == ".ico")
				return await Task.Run(() => IconPng(file, dir));
			return file;
		}
		catch (Exception ex)
		{
			_misses[url] = DateTime.UtcNow;
			// Failed HTTP requests and timeouts are expected and are not logged, but they are
			// still recorded as misses.
			if (ex is not HttpRequestException && ex is not TaskCanceledException)
				_log($"art {url}: {ex.Message}");
			return null;
		}
		finally { _net.Release(); }
	}

	/// <summary>
	/// Cached JSON lookup. A 404 is remembered on disk too, because a game with
	/// nothing found would otherwise be asked about again on every startup.
	/// </summary>
	private async Task<JsonDocument?> Json(string cacheName, string url)
	{
		string file = Path.Combine(_metaDir, cacheName);
		try
		{
			// Lookups are cached for 14 days. A file holding "{}" has length 2, so a remembered
			// 404 returns null without a request.
			if (File.Exists(file) && DateTime.UtcNow - File.GetLastWriteTimeUtc(file) < TimeSpan.FromDays(14))
			{
				string? s = File.ReadAllText(file);
				return s is { Length: > 2 } ? JsonDocument.Parse(s) : null;
			}
		}
		catch { /* re-fetch */ }

		if (_misses.TryGetValue(url, out DateTime seen) && DateTime.UtcNow - seen < TimeSpan.FromHours(6))
			return null;

		await _net.WaitAsync();
		try
		{
			using HttpResponseMessage resp = await Http.GetAsync(url);
			Directory.CreateDirectory(_metaDir);
			if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
			{
				// The 404 is persisted so that later lookups skip the network until the cached
				// file is 14 days old.
				await File.WriteAllTextAsync(file, "{}");
				return null;
			}
			if (!resp.IsSuccessStatusCode)
				throw new HttpRequestException(((int)resp.StatusCode).ToString());
			string body = await resp.Content.ReadAsStringAsync();
			// The body is parsed before it is saved, so an unparsable reply is never cached; it is
			// recorded as a miss instead.
			JsonDocument doc = JsonDocument.Parse(body);
			await File.WriteAllTextAsync(file, body);
			return doc;
		}
		catch (Exception ex)
		{
			_misses[url] = DateTime.UtcNow;
			if (ex is not HttpRequestException && ex is not TaskCanceledException)
				_log($"lookup {url}: {ex.Message}");
			return null;
		}
		finally { _net.Release(); }
	}

	/// <summary>
	/// Every character other than a letter, digit, '-', '.' or '_' becomes '_'. For example, "a/b
	/// c" becomes "a_b_c".
	/// </summary>
	private static string Safe(string s) => new(s.Select(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '_').ToArray());


	/// <summary>
	/// gamesdb's per-platform catalogue entry for a game, resolved by external
	/// ID. The response's per-type entries each carry a url_format whose
	/// placeholders can ask for differently-shaped variants, so the same
	/// endpoint yields cover, hero, wide and logo.
	/// </summary>
	private async Task<string?> GamesDbUrl(string platform, string id, string kind)
	{
		using JsonDocument? doc = await Json(
			"gamesdb_" + Safe(platform) + "_" + Safe(id) + ".json",
			"https://gamesdb.gog.com/platforms/" + Uri.EscapeDataString(platform) + "/external_releases/" + Uri.EscapeDataString(id));
		try
		{
			if (doc?.RootElement.TryGetProperty("game", out JsonElement game) != true)
				return null;
			var (type, fmt) = kind switch
			{
				"cover" => ("vertical_cover", "_glx_vertical_cover"),
				"hero" => ("background", ""),
				"wide" => ("background", "_glx_bg_top_padding_7"),
				"logo" => ("logo", ""),
				"icon" => ("square_icon", ""),
				_ => ("", "")
			};
			if (type.Length > 0 &&
				game.TryGetProperty(type, out JsonElement t) && t.ValueKind == JsonValueKind.Object &&
				t.TryGetProperty("url_format", out JsonElement uf) &&
				uf.GetString() is { Length: > 0 } fmtUrl)
			{
				// For example, ".../abc{formatter}.{ext}?x=1" for a cover becomes
				// ".../abc_glx_vertical_cover.webp" once the query is cut off.
				string u = fmtUrl.Replace("{formatter}", fmt).Replace("{ext}", "webp");
				int q = u.IndexOf('?');
				return q > 0 ? u[..q] : u;
			}
		}
		catch { /* no / unexpected image data */ }
		return null;
	}

	/// <summary>
	/// Steam's store-browse entry for an app. Its assets name the files, and
	/// asset_url_format turns a file name into a path on the store's CDN.
	/// </summary>
	private async Task<string?> SteamStoreUrl(string appid, string kind)
	{
		string input = "{\"ids\":[{\"appid\":" + appid + "}],\"context\":{\"language\":\"english\",\"country_code\":\"US\"},\"data_request\":{\"include_assets\":true}}";
		using JsonDocument? doc = await Json(
			"steam_" + Safe(appid) + ".json",
			"https://api.steampowered.com/IStoreBrowseService/GetItems/v1/?input_json=" + Uri.EscapeDataString(input));
		try
		{
			if (doc == null) return null;
			// An empty store_items array throws here, and the catch turns that into null.
			JsonElement item = doc.RootElement.GetProperty("response").GetProperty("store_items")[0];
			if (!item.TryGetProperty("assets", out JsonElement assets))
				return null;
			string format = assets.TryGetProperty("asset_url_format", out JsonElement af) ? af.GetString() ?? "" : "";
			string? fileName = null;
			string[] names = kind switch
			{
				"cover" => ["library_capsule_2x", "library_capsule"],
				"hero" => ["library_hero_2x", "library_hero"],
				"wide" => ["header_2x", "header"],
				_ => []
			};
			foreach (string n in names)
				if (assets.TryGetProperty(n, out JsonElement a) && a.GetString() is { Length: > 0 } s)
				{
					fileName = s;
					break;
				}
			if (fileName == null || format.Length == 0)
				return null;
			// The CDN path comes from asset_url_format with ${FILENAME} replaced by the first
			// asset name present.
			return "https://shared.akamai.steamstatic.com/store_item_assets/" + format.Replace("${FILENAME}", fileName);
		}
		catch { return null; }
	}

	/// <summary>
	/// Microsoft Store's DisplayCatalog entry for a product. ImagePurpose names
	/// map onto everything the store shows: Poster (2:3) is a box-cover,
	/// SuperHeroArt/TitledHeroArt (16:9) are the banner.
	/// </summary>
	private async Task<string?> StoreUrl(string storeId, string kind)
	{
		using JsonDocument? doc = await Json(
			"store_" + Safe(storeId) + ".json",
			"https://displaycatalog.mp.microsoft.com/v7.0/products?bigIds=" + Uri.EscapeDataString(storeId) + "&market=US&languages=en-US");
		try
		{
			// A null document or a missing element throws, and the catch below returns null.
			JsonElement images = doc!.RootElement.GetProperty("Products")[0].GetProperty("LocalizedProperties")[0].GetProperty("Images");
			string[] purposes = kind switch
			{
				"cover" => ["Poster", "BoxArt"],
				"hero" => ["SuperHeroArt", "TitledHeroArt"],
				"wide" => ["TitledHeroArt", "SuperHeroArt"],
				"logo" => ["Logo"],
				// No square asset in the catalogue; box art or the logo stands in.
				"icon" => ["BoxArt", "Logo"],
				_ => []
			};
			foreach (string p in purposes)
				foreach (JsonElement img in images.EnumerateArray())
					if (img.TryGetProperty("ImagePurpose", out JsonElement pu) && pu.GetString() == p &&
						img.GetProperty("Uri").GetString() is { Length: > 0 } uri)
					{
						// Protocol-relative URIs such as "//host/x" get an https scheme.
						string u = uri.StartsWith("//") ? "https:" + uri : uri;
						// This requests a 1920 px width for hero and wide and 600 px for the rest.
						// It appends with '&' when the URI already has a query.
						return u + (u.Contains('?') ? "&" : "?") + "w=" + (kind is "hero" or "wide" ? 1920 : 600);
					}
		}
		catch { /* unexpected catalogue shape */ }
		return null;
	}

	/// <summary>
	/// The icon of an .ico, .exe or .dll, converted to PNG at up to 256 px. A
	/// marker with the source path and its write time decides whether the
	/// cached PNG can be reused.
	/// </summary>

	private string? IconPng(string source, string dir)
	{
		try
		{
			string file = Path.Combine(dir, "icon.png");
			string srcFile = Path.Combine(dir, "icon.png.src");
			// The marker is "path|writeTicks", so touching the source file forces a new
			// conversion.
			string want = source + "|" + Util.WriteTicks(source);
			if (Util.FileExists(file) && Util.ReadText(srcFile) == want) return file;
			System.Drawing.Bitmap? best = null;
			if (source.EndsWith(".ico", StringComparison.OrdinalIgnoreCase))
			{
				using System.Drawing.Icon ico = new(source, 256, 256);
				best = ico.ToBitmap();
			}
			else using (System.Drawing.Icon? ico = System.Drawing.Icon.ExtractIcon(source, 0, 256))
				best = ico?.ToBitmap();
			if (best == null) return null;
			using (best)
			{
				Directory.CreateDirectory(dir);
				// The PNG is saved to .part and moved into place, as in Download.
				best.Save(file + ".part", System.Drawing.Imaging.ImageFormat.Png);
			}
			File.Move(file + ".part", file, overwrite: true);
			File.WriteAllText(srcFile, want);
			return file;
		}
		catch (Exception ex)
		{
			_log("icon " + Path.GetFileName(source) + ": " + ex.Message);
			return null;
		}
	}

	public void Dispose() => _net.Dispose();
}

/// <summary>
/// Just enough of Valve's KeyValues format for appmanifest_*.acf and
/// libraryfolders.vdf.
/// </summary>
internal static class Vdf
{
	public static Dictionary<string, object>? Parse(string text)
	{
		int pos = 0;
		// Malformed input gives an empty dictionary, never null. Only ParseFile returns null, and
		// only on I/O or access errors.
		try { return Block(text, ref pos); }
		catch { return new(StringComparer.OrdinalIgnoreCase); }
	}

	/// <summary>
	/// Returns null when the file can't be read.
	/// </summary>
	public static Dictionary<string, object>? ParseFile(string path)
	{
		try { return Parse(File.ReadAllText(path)); }
		catch (IOException) { return null; }
		catch (UnauthorizedAccessException) { return null; }
	}

	private static Dictionary<string, object> Block(string s, ref int i)
	{
		Dictionary<string, object> result = new(StringComparer.OrdinalIgnoreCase);
		while (true)
		{
			string? key = Token(s, ref i, out var open, out var close);
			// A closing brace ends this block, and so does the end of input (null without an open
			// brace).
			if (close || key is null && !open) return result;
			// A brace where a key should be is skipped.
			if (key is null) continue;                       // bare { for the value side
			string? next = Token(s, ref i, out open, out close);
			// After a key, "{" starts a nested block and a string is the value. A "}" or the end
			// of input stops with what has been read so far.
			if (open) result[key] = Block(s, ref i);
			else if (next is not null) result[key] = next;
			else break;
		}
		return result;
	}

	/// <returns>The token, or null at a bracket (reported through the out params).</returns>
	private static string? Token(string s, ref int i, out bool open, out bool close)
	{
		open = close = false;
		while (i < s.Length)
		{
			char c = s[i];
			if (char.IsWhiteSpace(c)) { i++; continue; }
			if (c == '/' && i + 1 < s.Length && s[i + 1] == '/')
			{
				while (i < s.Length && s[i] != '\n') i++;
				continue;
			}
			if (c == '{') { i++; open = true; return null; }
			if (c == '}') { i++; close = true; return null; }
			if (c == '"')
			{
				StringBuilder sb = new();
				i++;
				while (i < s.Length && s[i] != '"')
				{
					// Only \n and \t are translated. Any other escaped character is kept as
					// itself, so \" gives " and \\ gives \.
					if (s[i] == '\\' && i + 1 < s.Length)
					{
						i++;
						// \\ \" \t \n
						sb.Append(s[i] switch { 'n' => '\n', 't' => '\t', _ => s[i] });
					}
					else sb.Append(s[i]);
					i++;
				}
				// This skips the closing quote. On an unterminated string, i runs past the end and
				// the loops above stop.
				i++;
				return sb.ToString();
			}
			// An unquoted token ends at whitespace, a brace or a quote.
			int start = i;
			while (i < s.Length && !char.IsWhiteSpace(s[i]) && s[i] is not ('{' or '}' or '"')) i++;
			return s[start..i];
		}
		return null;
	}

	public static Dictionary<string, object>? Obj(this Dictionary<string, object> d, string key) =>
		d.TryGetValue(key, out object? v) ? v as Dictionary<string, object> : null;

	public static string? Str(this Dictionary<string, object> d, string key) =>
		d.TryGetValue(key, out object? v) ? v as string : null;

	/// <summary>
	/// A missing key or a non-numeric value gives 0.
	/// </summary>
	public static long Long(this Dictionary<string, object> d, string key) =>
		d.TryGetValue(key, out object? v) && v is string s && long.TryParse(s, out long n) ? n : 0;
}
