using System.Net;
using SolvaRo.Core;

namespace SolvaRo.Server;

/// <summary>
/// Who is allowed to use SolvaRo. The API is on localhost, so by itself it would let any website
/// in any browser read and control the hardware. So two things must both hold: the connecting
/// process is iCUE, SysaLor, Spacedash or SolvaRo itself, and a browser tab's Origin is one that
/// cannot come from outside this machine.
/// </summary>
public static class ClientGate
{
    /// <summary>Executable -> the host it identifies (env.host).</summary>
    private static readonly (string Exe, string Host)[] Hosts =
    [
        ("iCUE.exe", "iCUE"),
        ("SysaLor.exe", "SysaLor"),
        ("Spacedash.exe", "Spacedash"),
        ("SolvaRo.exe", "SolvaRo"),
    ];

    /// <summary>
    /// A refused decision carries Host "". Pid is 0 only when no owning process was found.
    /// ViaDeveloperMode is set only on the developer-mode path and tightens the Origin rules.
    /// </summary>
    public sealed record Decision(bool Allowed, string? Host, int Pid, string? Reason,
        bool ViaDeveloperMode = false);

    public static Decision CheckProcess(IPEndPoint remote, IPEndPoint local, bool developerMode)
    {
        // A loopback connection is from this machine. Ignore traffic on other interfaces entirely.
        if (!IPAddress.IsLoopback(remote.Address) &&
            !(remote.Address.IsIPv4MappedToIPv6 && IPAddress.IsLoopback(remote.Address.MapToIPv4())))
            return new(false, "", 0, "not a loopback connection");

        var pid = TcpTable.ClientPid(remote, local);
        if (pid == 0)
            return new(false, "", 0, "the connecting process could not be found");

        // Any entry in the chain naming one of the executables admits the caller, and the first
        // such entry decides the host.
        var chain = ProcessTree.Chain(pid);
        foreach (var entry in chain)
            foreach (var (exe, host) in Hosts)
                if (string.Equals(entry.Name, exe, StringComparison.OrdinalIgnoreCase))
                    return new(true, host, pid, "");

        // Falls back to "pid N" when the chain is empty.
        var caller = chain.Count > 0 ? chain[0].Name : $"pid {pid}";

        // Nothing else is accepted by default. With Developer Mode on, any local caller is allowed
        // through, so a widget can be previewed in a browser; the Origin check below still has to
        // pass, so it is only the browser path that is opened up.
        if (developerMode)
            return new(true, System.IO.Path.GetFileNameWithoutExtension(caller) + " (developer mode)",
                pid, "", ViaDeveloperMode: true);

        return new(false, "", pid, $"{caller} is not iCUE, SysaLor, Spacedash or SolvaRo");
    }

    /// <summary>
    /// A browser sends Origin. A native WebSocket client (the host link) sends none, so absence is
    /// accepted. A web page must come from this machine: localhost, a loopback address or a
    /// .localhost name. An installed build serves ui/ from this same origin.
    /// </summary>
    public static bool OriginAllowed(string? origin, bool viaDeveloperMode)
    {
        // No Origin passes whether or not developer mode admitted the caller.
        if (string.IsNullOrEmpty(origin)) return true;
        if (origin == "null")
            // Test pages opened from a file:// URL live here even in a release build.
            return !viaDeveloperMode;

        if (!Uri.TryCreate(origin, UriKind.Absolute, out var u)) return false;
        // Non-web schemes pass only for callers admitted by process name, never for developer-mode
        // ones.
        if (u.Scheme is not ("http" or "https"))
            return !viaDeveloperMode;

        // Uri.Host keeps the brackets for IPv6, so "[::1]" is the form that matches.
        var local = u.Host is "127.0.0.1" or "localhost" or "[::1]" or "::1";

        // .localhost names (a UI repo's "app.localhost" dev server) are not 127.0.0.1, but they
        // still cannot leave this machine, so they are as trustworthy as localhost itself.
        return local || u.Host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase);
    }
}
