using Microsoft.Win32;
using System.Security.Cryptography;
using System.Text;

namespace ZalmeDor.Games;

/// <summary>Small file and registry jobs shared by every reader.</summary>
internal static class Util
{
	public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

	/// <summary>
	/// Years before 1990, DateTime.MinValue among them, map to 0, the "unknown" value.
	/// </summary>
	public static long Unix(DateTime t) => t.Year < 1990 ? 0 : new DateTimeOffset(t.ToUniversalTime()).ToUnixTimeSeconds();

	public static string Dir(string path)
	{
		if (string.IsNullOrWhiteSpace(path)) return null;

		// Strips quotes, turns slashes into the system separator and ends with exactly one:
		// "C:/Games/X/" gives C:\Games\X\. Returns null when GetFullPath rejects the path.
		var sep = Path.DirectorySeparatorChar;
		try { return Path.GetFullPath(path.Trim().Trim('"').Replace(Path.AltDirectorySeparatorChar, sep)).TrimEnd(sep) + sep; }
		catch { return null; }
	}

	public static bool DirExists(string dir)
	{
		try { return dir is not null && Directory.Exists(dir); }
		catch { return false; }
	}

	public static bool FileExists(string f)
	{
		try { return f is not null && File.Exists(f); }
		catch { return false; }
	}

	/// <summary>Last write, for a file or a folder - the number a cache entry is checked against.</summary>
	public static long WriteTicks(string path)
	{
		try
		{
			if (path is null) return 0;
			if (File.Exists(path)) return File.GetLastWriteTimeUtc(path).Ticks;
			if (Directory.Exists(path)) return Directory.GetLastWriteTimeUtc(path).Ticks;
		}
		catch { /* gone, or no access - the caller reads what is there, which is no file */ }

		return 0;
	}

	public static string ReadText(string path)
	{
		try
		{
			// Sharing write and delete lets this read a file the launcher still holds open. Null
			// means unreadable, not empty.
			using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
			using var sr = new StreamReader(fs);
			return sr.ReadToEnd();
		}
		catch { return null; }
	}

	public static byte[] ReadBytes(string path)
	{
		try
		{
			using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
			using var ms = new MemoryStream();
			fs.CopyTo(ms);
			return ms.ToArray();
		}
		catch { return null; }
	}

	/// <summary>First value found under one local-machine key, whatever view it is visible from.</summary>
	public static object LocalMachine(string subKey, string name)
	{
		// The 32-bit view is tried first, so its value wins when both views hold one.
		foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
		{
			try
			{
				using var r = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
				using var k = r.OpenSubKey(subKey);
				var v = k?.GetValue(name);
				if (v is not null) return v;
			}
			catch { /* a missing view is the normal case, not an error */ }
		}

		return null;
	}

	/// <summary>
	/// Every subkey of one local-machine registry path, from both registry views, each name once.
	/// </summary>
	public static IEnumerable<(string Name, RegistryKey Key)> LocalMachineSubKeys(string subKey)
	{
		var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
		{
			RegistryKey root = null, k = null;
			try
			{
				root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
				k = root.OpenSubKey(subKey);
			}
			catch { /* a missing view is the normal case, not an error */ }

			if (k is null) { root?.Dispose(); continue; }

			string[] names;
			try { names = k.GetSubKeyNames(); } catch { names = []; }

			foreach (var name in names)
			{
				// A name already seen in the 32-bit view is not opened again from the 64-bit one.
				// Each yielded child key is left for the caller to dispose.
				if (!seen.Add(name)) continue;

				RegistryKey child = null;
				try { child = k.OpenSubKey(name); } catch { /* gone between enumerate and open */ }
				if (child is not null) yield return (name, child);
			}

			k.Dispose();
			root?.Dispose();
			root = k = null;
		}
	}

	/// <summary>
	/// Every Uninstall entry visible to this user: the local-machine ones from both views, then the
	/// current user's.
	/// </summary>
	public static IEnumerable<RegistryKey> UninstallKeys()
	{
		foreach (var (_, e) in LocalMachineSubKeys(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall")) yield return e;

		RegistryKey cu = null;
		try { cu = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"); }
		catch { /* absent or refused */ }
		if (cu is null) yield break;

		foreach (var name in cu.GetSubKeyNames())
		{
			RegistryKey k = null;
			try { k = cu.OpenSubKey(name); } catch { /* gone between enumerate and open */ }
			if (k is not null) yield return k;
		}

		cu.Dispose();
	}

	/// <summary>
	/// A reader's idea of a string: trimmed text, or null when the value is missing, blank or of another type.
	/// </summary>
	public static string RegString(RegistryKey k, string name)
		=> k.GetValue(name) is string text && text.Trim().Length > 0 ? text.Trim() : null;

	/// <summary>
	/// The executable a launcher's command line runs - first token, unquoting, and stopping at
	/// ".exe" when a second program is tacked on after it.
	/// </summary>
	public static string ProgramOf(string commandLine)
	{
		if (string.IsNullOrWhiteSpace(commandLine)) return null;

		var cmd = commandLine.Trim();

		if (cmd.StartsWith('"'))
		{
			var end = cmd.IndexOf('"', 1);
			// end > 1 rejects an empty pair of quotes, and an unclosed quote gives null. For
			// example, "C:\a b\x.exe" -y gives C:\a b\x.exe.
			return end > 1 ? cmd[1..end] : null;
		}

		// An unquoted path with spaces is kept up to ".exe": C:\Program Files\x.exe -y gives
		// C:\Program Files\x.exe. With no ".exe", the first word is returned.
		var at = cmd.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
		return at > 0 ? cmd[..(at + 4)] : cmd.Split(' ')[0];
	}

	/// <summary>
	/// <c>DisplayIcon</c> is a path with an optional <c>,N</c>. The last comma with an integer after it
	/// marks the index.
	/// </summary>
	public static string IconFile(string displayIcon)
	{
		if (string.IsNullOrWhiteSpace(displayIcon)) return null;

		var s = displayIcon.Trim().Trim('"');
		var comma = s.LastIndexOf(',');
		// a.exe,0 and a.exe,-1 lose the index. C:\a,b.ico stays whole because b.ico is not an
		// integer.
		if (comma > 0 && int.TryParse(s[(comma + 1)..].Trim(), out _)) s = s[..comma].Trim().Trim('"');

		return s;
	}

	/// <summary>
	/// The first 16 hex digits of SHA-1 in lower case, so the same text always gives the same id.
	/// </summary>
	public static string Hash(string text) => Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(text))).Substring(0, 16).ToLowerInvariant();
}
