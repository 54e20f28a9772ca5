/*
 * Returns a process's full executable path by pid, or null when the process cannot be opened or
 * the query fails; the handle is closed in all cases once opened.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace SolvaRo.Modules.Playnite.Engine;

/// <summary>Reads a process's executable path through native calls, using only limited query rights.</summary>
internal static class PlWin32
{
    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "QueryFullProcessImageNameW")]
    private static extern bool QueryFullProcessImageName(IntPtr process, int flags,
        StringBuilder name, ref int size);

    public static string? ImagePath(int pid)
    {
        IntPtr h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (h == IntPtr.Zero) return null;
        try
        {
            var sb = new StringBuilder(1024);
            int size = sb.Capacity;
            // size goes in as the buffer capacity and comes back as the number of characters
            // written, so ToString trims to the path.
            return QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString(0, size) : null;
        }
        finally
        {
            CloseHandle(h);
        }
    }
}
