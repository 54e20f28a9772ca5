/*
 * Hosts the hub's web page in a WebView2 control inside a form whose caption has been folded into
 * the client area, and passes messages between the page and the rest of the program. Once the page
 * sends "ready", the form attaches itself to the bridge, reports its maximized state and delivers
 * any navigation queued before then. Other page messages go to the bridge unless they are window
 * commands handled here. WndProc rebuilds the frame, and SyncFrame keeps the top resize band and
 * the page's idea of the maximized state in step with the real window. Bounds are restored from
 * the settings at construction and saved on close.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using SolvaRo.Core;

namespace SolvaRo.Ui;

// The hub's main window: a WebView2 page in a frame without a caption, its bounds kept in the settings.
public sealed class MainWindow : Form, Bridge.ISink
{
    private const string Host = "hub.sybedor.example";
    private const int WM_NCCALCSIZE = 0x0083;
    private const int WM_NCHITTEST = 0x0084;
    private const int HTCLIENT = 1;
    private const int HTTOP = 12;
    private const int HTTOPLEFT = 13;
    private const int HTTOPRIGHT = 14;

    /// <summary>
    /// Fills the form; the padding set in SyncFrame leaves a strip of the form itself showing above
    /// it.
    /// </summary>
    private readonly WebView2 _web;
    private readonly Bridge _bridge;
    private readonly bool _dev;
    /// <summary>
    /// The last maximized state seen while not minimized, so Reveal can bring a minimized window
    /// back the way it was.
    /// </summary>
    private bool _maximized;
    private bool _pageReady;
    /// <summary>
    /// Only the latest navigation requested before the page is ready is kept; an earlier one is
    /// overwritten.
    /// </summary>
    private string? _pendingView;

    public MainWindow(Bridge bridge, bool dev)
    {
        _bridge = bridge;
        _dev = dev;
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = Edition.AppName;
        Icon = AppIcon.Get();
        BackColor = Palette.Ink;
        MinimumSize = new Size(900, 620);
        Size = new Size(1180, 800);
        StartPosition = FormStartPosition.CenterScreen;
        _web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Palette.Ink };
        Controls.Add(_web);
        RestoreSavedBounds();
        Load += async (_, _) => await InitAsync();
        Resize += (_, _) => SyncFrame();
    }

    // The top edge has no frame left, so a thin band of client area along it is turned into a resizing border.
    private int ResizeBand => (int)Math.Round(5 * DeviceDpi / 96.0);

    private async Task InitAsync()
    {
        try
        {
            // The second argument is the WebView2 user data folder; an exception here, such as a
            // missing runtime, leads to the explanatory label.
            var env = await CoreWebView2Environment.CreateAsync(null, Paths.WebViewDir);
            await _web.EnsureCoreWebView2Async(env);
        }
        catch (Exception exc)
        {
            Log.Write("window: WebView2 failed: " + exc.Message);
            ShowMissingRuntime();
            return;
        }

        var core = _web.CoreWebView2;
        core.Settings.AreDevToolsEnabled = _dev;
        core.Settings.AreDefaultContextMenusEnabled = _dev;
        core.Settings.AreBrowserAcceleratorKeysEnabled = _dev;
        core.Settings.IsZoomControlEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsPinchZoomEnabled = false;
        core.Settings.IsSwipeNavigationEnabled = false;
        core.Settings.IsNonClientRegionSupportEnabled = true;
        // Serves the UI folder under a virtual https host, which is also the only origin
        // NavigationStarting lets through.
        core.SetVirtualHostNameToFolderMapping(Host, Paths.UiDir, CoreWebView2HostResourceAccessKind.Allow);
        core.NewWindowRequested += (_, e) => { e.Handled = true; OpenExternal(e.Uri); };
        // Any navigation outside the virtual host is cancelled and handed to OpenExternal, which
        // opens only https and mailto links.
        core.NavigationStarting += (_, e) =>
        {
            if (e.Uri.StartsWith("https://" + Host + "/", StringComparison.OrdinalIgnoreCase)) return;
            e.Cancel = true;
            OpenExternal(e.Uri);
        };
        core.WebMessageReceived += (_, e) =>
        {
            string json;
            // Reading the message can throw, and such a message is dropped.
            try { json = e.WebMessageAsJson; } catch { return; }
            // Text that is not JSON returns false from HandleWindowCommand and still reaches the
            // bridge.
            if (HandleWindowCommand(json)) return;
            _ = _bridge.HandleAsync(this, json);
        };
        core.Navigate("https://" + Host + "/index.html");
    }

    // Commands for the window itself; everything else from the page goes through the bridge.
    private bool HandleWindowCommand(string json)
    {
        JsonNode? msg;
        try { msg = JsonNode.Parse(json); } catch { return false; }
        switch (msg?["cmd"]?.GetValue<string>() ?? "")
        {
            case "ready":
                _bridge.Attach(this);
                PostWindowState();
                // The flag is set before the pending view is flushed, so later Navigate calls post
                // directly.
                _pageReady = true;
                if (_pendingView is { } pending) { _pendingView = null; Post(pending); }
                return true;
            case "window":
                switch (msg?["action"]?.GetValue<string>())
                {
                    case "minimize": WindowState = FormWindowState.Minimized; break;
                    // Toggles: a zoomed window is restored, any other is maximized.
                    case "maximize": WindowState = Native.IsZoomed(Handle) ? FormWindowState.Normal : FormWindowState.Maximized; break;
                    case "close": Close(); break;
                }
                return true;
            default:
                return false;
        }
    }

    public void Navigate(string view, string? module = null)
    {
        var json = new JsonObject { ["type"] = "navigate", ["view"] = view, ["module"] = module }
            .ToJsonString();
        // Before "ready" nothing is posted, since a message sent before the page listens would be
        // lost.
        if (_pageReady) Post(json);
        else _pendingView = json;
    }

    private void PostWindowState() => Post(new JsonObject
    {
        ["type"] = "window", ["maximized"] = _maximized, ["inApp"] = true
    }.ToJsonString());

    public void Post(string json)
    {
        if (IsDisposed || !IsHandleCreated) return;
        // BeginInvoke needs a created handle, hence the check above; the post runs later on the
        // window's thread and ignores failures.
        BeginInvoke(() => { try { _web.CoreWebView2?.PostWebMessageAsJson(json); } catch { } });
    }

    public void Reveal()
    {
        if (!Visible) Show();
        // Restores to maximized when the window was maximized before it was minimized.
        if (WindowState == FormWindowState.Minimized) WindowState = _maximized ? FormWindowState.Maximized : FormWindowState.Normal;
        Activate();
        BringToFront();
        Native.SetForegroundWindow(Handle);
    }

    public void CloseForGood() => Close();

    public void Flash()
    {
        if (IsDisposed || !IsHandleCreated) return;
        var info = new Native.FLASHWINFO
        {
            cbSize = (uint)Marshal.SizeOf<Native.FLASHWINFO>(),
            hwnd = Handle,
            dwFlags = Native.FLASHW_ALL | Native.FLASHW_TIMERNOFG,
        };
        // FLASHW_TIMERNOFG keeps the taskbar button flashing until the window reaches the
        // foreground.
        Native.FlashWindowEx(ref info);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // A dark frame whose border takes the page's line colour.
        int dark = 1;
        int border = 0x002B2323; // COLORREF of Palette.Line
        Native.DwmSetWindowAttribute(Handle, 20 /* DWMWA_USE_IMMERSIVE_DARK_MODE */, ref dark, sizeof(int));
        Native.DwmSetWindowAttribute(Handle, 34 /* DWMWA_BORDER_COLOR */, ref border, sizeof(int));
        // SWP_FRAMECHANGED forces a fresh WM_NCCALCSIZE, so the custom frame applies at once
        // rather than on the next resize.
        Native.SetWindowPos(Handle, IntPtr.Zero, 0, 0, 0, 0,
            Native.SWP_FRAMECHANGED | Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOZORDER);
        SyncFrame();
    }

    protected override void WndProc(ref Message m)
    {
        // The default frame stays on three sides; the caption is taken back into the client area, and while
        // maximized the part that would hang off the screen is left out.
        if (m.Msg == WM_NCCALCSIZE && m.WParam != IntPtr.Zero)
        {
            // The proposed window rectangle is kept before the default handler turns it into the
            // client rectangle.
            var before = Marshal.PtrToStructure<Native.NCCALCSIZE_PARAMS>(m.LParam);
            base.WndProc(ref m);
            var created = Marshal.PtrToStructure<Native.NCCALCSIZE_PARAMS>(m.LParam);
            // Putting the top back at the window's own top removes the caption and top border,
            // while the side and bottom borders stay as the default computed.
            created.Rect0.Top = before.Rect0.Top + (Native.IsZoomed(Handle) ? MaximizedInset() : 0);
            Marshal.StructureToPtr(created, m.LParam, false);
            // Returning zero with the edited rectangle makes Windows use it as the client area.
            m.Result = IntPtr.Zero;
            return;
        }

        base.WndProc(ref m);

        if (m.Msg == WM_NCHITTEST && m.Result == HTCLIENT && !Native.IsZoomed(Handle))
        {
            long l = m.LParam.ToInt64();
            // The screen coordinates are packed as signed 16-bit values; the casts keep negative
            // positions on monitors left of or above the primary one.
            var at = PointToClient(new Point((short)(l & 0xFFFF), (short)((l >> 16) & 0xFFFF)));
            int band = ResizeBand;
            // With ResizeBand 8 (144 DPI), the top 8 pixels resize: the first and last 24 pixels
            // of the band are corners, the rest is the top edge.
            if (at.Y < band)
                m.Result = at.X < band * 3 ? HTTOPLEFT
                         : at.X >= ClientSize.Width - band * 3 ? HTTOPRIGHT
                         : HTTOP;
        }
    }

    /// <summary>
    /// The thickness by which a maximized window hangs past the top of the screen: sizing frame
    /// plus padded border at the window's DPI.
    /// </summary>
    private int MaximizedInset()
    {
        uint dpi = (uint)DeviceDpi;
        return Native.GetSystemMetricsForDpi(33 /* SM_CYSIZEFRAME */, dpi)
             + Native.GetSystemMetricsForDpi(Native.SM_CXPADDEDBORDER, dpi);
    }

    private void SyncFrame()
    {
        if (!IsHandleCreated) return;
        // Skipping while minimized leaves _maximized at the state the window had before.
        if (WindowState == FormWindowState.Minimized) return;
        bool zoomed = Native.IsZoomed(Handle);
        // The band is only exposed when not maximized, because the hit-test code ignores zoomed
        // windows.
        Padding = new Padding(0, zoomed ? 0 : ResizeBand, 0, 0);
        // The page is told only when the maximized state actually changes.
        if (zoomed == _maximized) return;
        _maximized = zoomed;
        PostWindowState();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Bounds are saved first, while the window state still reflects how the user left it.
        SaveBounds();
        _bridge.Detach(this);
        base.OnFormClosing(e);
    }

    private void SaveBounds()
    {
        // RestoreBounds gives the normal-size rectangle when the window is maximized or minimized.
        var bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        Settings.Update(s => s.Window = new WindowBounds
        {
            X = bounds.X, Y = bounds.Y, Width = bounds.Width, Height = bounds.Height,
            Maximized = WindowState == FormWindowState.Maximized,
        });
    }

    private void RestoreSavedBounds()
    {
        var saved = Settings.Current.Window;
        // Saved sizes of 300 pixels or less in either dimension are treated as unusable and
        // ignored.
        if (saved == null || saved.Width <= 300 || saved.Height <= 300) return;
        var rect = new Rectangle(saved.X, saved.Y, saved.Width, saved.Height);
        // Only honour the position if some connected screen still contains it; otherwise let Windows choose.
        if (!Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(rect))) return;
        // Manual is required, or CenterScreen would override the restored Bounds when the form is
        // shown.
        StartPosition = FormStartPosition.Manual;
        Bounds = rect;
        if (saved.Maximized) WindowState = FormWindowState.Maximized;
    }

    private static void OpenExternal(string url)
    {
        // For example "mailto:" and "https:" links open in the shell; "http:", "file:" and
        // relative text are dropped silently.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
            (uri.Scheme == "https" || uri.Scheme == "mailto"))
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.ToString()) { UseShellExecute = true });
    }

    private void ShowMissingRuntime()
    {
        // The failed web view is swapped for a full-size label in the same dark colours.
        Controls.Remove(_web);
        Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            ForeColor = Palette.Text,
            BackColor = Palette.Ink,
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI", 11f),
            Text = "SolvaRo needs the Microsoft Edge WebView2 Runtime to show this window.\n" +
                   "Your modules keep running in the tray.\n\n" +
                   "Get it from go.microsoft.com/fwlink/p/?LinkId=2124703",
        });
    }
}
