/*
 * Shows a native open-file dialog on its own STA thread when a widget asks to add an app, then
 * replies to that widget with a PICKED message holding the path and a display name. An interlocked
 * flag allows only one dialog at a time, and shortcuts are resolved to their target through
 * ShellLink before the reply.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace LaunchifyHelper;

/// Native "Add an app" file picker.
internal static class Picker
{
    static int _open;

    public static void Browse(WsConn conn)
    {
        // The flag is cleared only in the worker's finally. Calls arriving while a dialog is open
        // are dropped with no reply.
        if (Interlocked.Exchange(ref _open, 1) == 1) return; // only one picker at a time

        var thread = new Thread(() =>
        {
            try
            {
                Native.OleInitialize(IntPtr.Zero);
                var chosen = ShowDialog();
                if (string.IsNullOrEmpty(chosen)) return;

                // For shortcuts, resolve the real target ourselves (no COM) so
                // the launched command stays valid independent of the .lnk.
                var path = chosen.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)
                    ? ShellLink.ResolveTarget(chosen)
                    : chosen;
                // If resolution yields nothing or a missing file, the .lnk itself is sent. The
                // name always comes from the chosen file, not the target.
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) path = chosen;

                conn.SendText(new System.Text.Json.Nodes.JsonObject
                {
                    ["type"] = "PICKED",
                    ["path"] = path,
                    ["name"] = Path.GetFileNameWithoutExtension(chosen),
                }.ToJsonString());
                Log.Write($"Picked {path}");
            }
            catch (Exception ex) { Log.Write($"Browse failed: {ex.Message}"); }
            finally { Interlocked.Exchange(ref _open, 0); }
        });
        // The common file dialog needs a single-threaded apartment; as a background thread it
        // won't keep the process alive.
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
    }

    static string? ShowDialog()
    {
        const string filter = "Programs and shortcuts\0*.exe;*.lnk\0All files\0*.*\0\0";
        const int bufferLen = 1024;

        var ofn = new Native.OPENFILENAME
        {
            lStructSize = Marshal.SizeOf<Native.OPENFILENAME>(),
            lpstrTitle = "Launchify — pick an app",
            lpstrInitialDir = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            nMaxFile = bufferLen,
            Flags = 0x00100000 | 0x00080000 | 0x00001000 | 0x00000800,
        };

        var filterPtr = Marshal.StringToHGlobalUni(filter);
        var filePtr = Marshal.AllocHGlobal(bufferLen * 2);
        try
        {
            // Zeroing the whole 1024-character buffer gives the dialog an empty initial file name.
            for (int i = 0; i < bufferLen * 2; i++) Marshal.WriteByte(filePtr, i, 0);
            ofn.lpstrFilter = filterPtr;
            ofn.lpstrFile = filePtr;

            if (!Native.GetOpenFileNameW(ref ofn))
            {
                // Cancelling leaves the extended error at zero, so only real failures are logged.
                var err = Native.CommDlgExtendedError();
                if (err != 0) Log.Write($"File dialog error 0x{err:x}");
                return null; // cancelled or failed
            }
            return Marshal.PtrToStringUni(filePtr);
        }
        finally
        {
            Marshal.FreeHGlobal(filterPtr);
            Marshal.FreeHGlobal(filePtr);
        }
    }
}
