namespace ZalmeDor.Games;

/// <summary>A folder to watch for changes to what a source reads.</summary>
internal sealed record WatchSpec(string Folder, string Filter = "*", bool Subdirs = false);

/// <summary>
/// A launch target as data, not a command line someone else has to parse. <c>Kind</c> says how
/// <see cref="Target"/> is read; an unknown kind prints as the bare target.
/// </summary>
internal sealed record LaunchPlan(string Kind, string Target, string Args = "", string WorkDir = "")
{
	/// <summary>
	/// For "exe" the target is quoted, and an empty Args leaves no trailing space: C:\g\a.exe
	/// becomes "C:\g\a.exe".
	/// </summary>
	public override string ToString() => Kind switch
	{
		"exe" => ("\"" + Target + "\" " + Args).TrimEnd(),
		"aumid" => @"shell:AppsFolder\" + Target,
		"bnet" => "Battle.net --exec=\"launch " + Target + "\"",
		_ => Target,
	};

}
