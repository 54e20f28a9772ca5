/*
 * Reports whether the helper should stay active: live while any widget is connected or the watched
 * process runs, and for 60 seconds after the last call that saw either. The process lookup is
 * reused for five seconds between checks.
 */
using System.Diagnostics;

namespace DeckordHelper;

/// <summary>
/// Whether the helper is in use: a widget connected or iCUE running, with a minute's
/// grace after both are gone. The iCUE check is cached for five seconds.
/// </summary>
static class Activity
{
    /// <summary>
    /// Starts at launch time, so the first minute after startup counts as grace even with nothing
    /// live.
    /// </summary>
    static long _lastActiveTick = Environment.TickCount64;
    static long _lastIcueCheck = 0;
    static bool _icue;

    public static bool ShouldBeActive()
    {
        var live = Relay.WidgetCount > 0 || IcueRunning();
        if (live)
        {
            _lastActiveTick = Environment.TickCount64;
        }
        return live || Environment.TickCount64 - _lastActiveTick < 60_000;
    }

    static bool IcueRunning()
    {
        if (Environment.TickCount64 - _lastIcueCheck < 5_000)
        {
            return _icue;
        }
        _lastIcueCheck = Environment.TickCount64;
        try
        {
            _icue = Process.GetProcessesByName("iCUE").Length > 0;
        }
        catch
        {
            _icue = false;
        }
        return _icue;
    }
}
