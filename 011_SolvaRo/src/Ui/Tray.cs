/*
 * Runs the notification-area icon for the hub: left click opens the main window, and the context
 * menu is rebuilt from the installed modules each time it opens. Refresh keeps the tooltip
 * counting running modules, and Notify shows a balloon whose optional click action is used once.
 * In a single-module edition the icon stays hidden except while a balloon may be showing.
 * DarkMenuRenderer and its colour table draw the menu in the shared Palette.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using SolvaRo.Core;
using SolvaRo.Modules;

namespace SolvaRo.Ui;

// The notification-area icon, with a menu that lists the installed modules and their state.
public sealed class Tray : IDisposable
{
    private readonly HubApp _app;
    private readonly NotifyIcon _icon;
    private readonly ContextMenuStrip _menu;
    /// <summary>
    /// The action for the current balloon only; a click or close clears it, and a newer Notify
    /// replaces it.
    /// </summary>
    private Action? _balloonClick;

    public Tray(HubApp app)
    {
        _app = app;
        _menu = new ContextMenuStrip { Renderer = new DarkMenuRenderer(), ShowImageMargin = true,
            Font = new Font("Segoe UI", 9.5f), BackColor = Palette.Panel, ForeColor = Palette.Text,
            Padding = new Padding(4) };
        _menu.Opening += (_, _) => Build();
        _icon = new NotifyIcon
        {
            Icon = AppIcon.Small(),
            Text = Edition.AppName,
            Visible = !Edition.IsSingle,
            ContextMenuStrip = _menu,
        };
        _icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) _app.ShowWindow(); };
        _icon.BalloonTipClicked += (_, _) =>
        {
            // Taken and cleared before running, so a second click cannot repeat the action.
            var click = _balloonClick; _balloonClick = null;
            if (click != null) click();
            else _app.ShowWindow();
        };
        _icon.BalloonTipClosed += (_, _) =>
        {
            _balloonClick = null;
            // Hides the icon again once a single-edition balloon is gone.
            if (Edition.IsSingle) _icon.Visible = false;
        };
        Build();
    }

    public void Refresh()
    {
        // Only modules marked installed in the settings count; with 3 installed and 2 running the
        // tip reads "… · 2 of 3 running".
        var mods = _app.Host.All.Where(m => Settings.Module(m.Info.Id).Installed).ToList();
        int running = mods.Count(m => m.Status.State == ModuleState.Running);
        string tip = mods.Count == 0
            ? Edition.AppName
            : $"{Edition.AppName} · {running} of {mods.Count} running";
        // Clipped to 127 characters, the longest tooltip NotifyIcon accepts.
        _icon.Text = tip.Length > 127 ? tip[..127] : tip;
    }

    public void Notify(string title, string text, Action? onClick = null)
    {
        _balloonClick = onClick;
        // A single-module install keeps the icon hidden, so it is shown for as long as the balloon may be up.
        if (Edition.IsSingle && !_icon.Visible)
        {
            _icon.Visible = true;
            // The timer runs longer than the balloon's requested 6 seconds and disposes itself on
            // its first tick, so it hides the icon once.
            var hide = new System.Windows.Forms.Timer { Interval = 10000 };
            hide.Tick += (_, _) => { hide.Dispose(); _icon.Visible = false; };
            hide.Start();
        }
        _icon.ShowBalloonTip(6000, title, text, ToolTipIcon.None);
    }

    private void Build()
    {
        // Items are recreated on every opening, so names, status messages and dots reflect the
        // state at that moment.
        _menu.Items.Clear();
        var open = new ToolStripMenuItem("Open " + Edition.AppName, null, (_, _) => _app.ShowWindow())
        {
            Font = new Font(_menu.Font, FontStyle.Bold),
        };
        _menu.Items.Add(open);
        _menu.Items.Add(new ToolStripSeparator());

        var installed = _app.Host.All.Where(m => Settings.Module(m.Info.Id).Installed).ToList();
        if (installed.Count == 0)
            _menu.Items.Add(new ToolStripMenuItem("No modules yet") { Enabled = false });
        foreach (var module in installed)
        {
            var status = module.Status;
            // Copied into a local so each item's click opens its own module.
            var id = module.Info.Id;
            _menu.Items.Add(new ToolStripMenuItem(
                module.Info.Name + "  ·  " + status.Message,
                Dot(status.State),
                (_, _) => _app.ShowWindow("module", id)));
        }

        _menu.Items.Add(new ToolStripSeparator());
        if (Edition.IsSingle)
            _menu.Items.Add(new ToolStripMenuItem("Get all modules…", null,
                (_, _) => Bridge.OpenUrl("https://store.example/products/hub")));
        else
            _menu.Items.Add(new ToolStripMenuItem("Add modules…", null, (_, _) => _app.ShowWindow("add")));
        _menu.Items.Add(new ToolStripMenuItem("Settings", null, (_, _) => _app.ShowWindow("settings")));
        // The item's text and action depend on whether an update is already downloaded and ready.
        if (_app.Updater.Installed)
            _menu.Items.Add(new ToolStripMenuItem(
                _app.Updater.State == "ready" ? "Restart to update" : "Check for updates",
                null, (_, _) =>
                {
                    // If applying fails, or nothing is ready, it falls back to a fresh check and
                    // shows the settings view.
                    if (_app.Updater.State == "ready" && _app.Updater.Apply(out _, false))
                        _app.Quit();
                    else
                    {
                        _app.Updater.Check();
                        _app.ShowWindow("settings");
                    }
                }));
        _menu.Items.Add(new ToolStripMenuItem("Quit " + Edition.AppName, null, (_, _) => _app.Quit()));
    }

    private static Image Dot(ModuleState state)
    {
        // Stopped and any other state fall back to the dim colour.
        var color = state switch
        {
            ModuleState.Running => Palette.Green,
            ModuleState.Starting => Palette.Amber,
            ModuleState.Error => Palette.Red,
            _ => Palette.Dim,
        };
        var bmp = new Bitmap(16, 16);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var brush = new SolidBrush(color);
        // An 8-pixel circle centred in the 16-pixel image, leaving a 4-pixel margin on every side.
        g.FillEllipse(brush, 4, 4, 8, 8);
        return bmp;
    }

    public void Dispose()
    {
        // Hiding before disposing takes the icon out of the notification area at once.
        _icon.Visible = false;
        _icon.Dispose();
        _menu.Dispose();
    }
}

// The default ToolStripProfessionalRenderer draws in light system colours, so the menu strip gets
// the app's palette.
internal sealed class DarkMenuRenderer : ToolStripProfessionalRenderer
{
    /// <summary>
    /// The colour table replaces the light system colours; square corners match the flat dark
    /// style.
    /// </summary>
    public DarkMenuRenderer() : base(new Colors()) => RoundedEdges = false;

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        // Disabled items such as "No modules yet" are drawn muted.
        e.TextColor = e.Item.Enabled ? Palette.Text : Palette.Muted;
        base.OnRenderItemText(e);
    }

    protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
    {
        int midY = (e.Item.Height / 2);
        using var pen = new Pen(Palette.Line);
        // One thin line inset 8 pixels from each side replaces the default two-tone separator.
        e.Graphics.DrawLine(pen, 8, midY, e.Item.Width - 8, midY);
    }

    private sealed class Colors : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground => Palette.Panel;
        public override Color MenuBorder => Palette.Line2;
        /// <summary>
        /// Selected and pressed items all take the same flat raised colour, with no gradient.
        /// </summary>
        public override Color MenuItemBorder => Palette.Raised;
        public override Color MenuItemSelected => Palette.Raised;
        public override Color MenuItemSelectedGradientBegin => Palette.Raised;
        public override Color MenuItemSelectedGradientEnd => Palette.Raised;
        public override Color MenuItemPressedGradientBegin => Palette.Raised;
        public override Color MenuItemPressedGradientEnd => Palette.Raised;
        public override Color ImageMarginGradientBegin => Palette.Panel;
        public override Color ImageMarginGradientMiddle => Palette.Panel;
        public override Color ImageMarginGradientEnd => Palette.Panel;
        public override Color SeparatorDark => Palette.Line;
        public override Color SeparatorLight => Palette.Line;
    }
}

/// <summary>
/// The shared dark colours of the window background, the tray menu and the status dots.
/// </summary>
public static class Palette
{
    public static readonly Color Ink = Color.FromArgb(9, 9, 11);
    public static readonly Color Panel = Color.FromArgb(19, 19, 23);
    public static readonly Color Raised = Color.FromArgb(26, 26, 31);
    public static readonly Color Line = Color.FromArgb(35, 35, 43);
    public static readonly Color Line2 = Color.FromArgb(46, 46, 56);
    public static readonly Color Text = Color.FromArgb(242, 242, 244);
    public static readonly Color Muted = Color.FromArgb(154, 154, 166);
    public static readonly Color Dim = Color.FromArgb(99, 99, 111);
    public static readonly Color Amber = Color.FromArgb(248, 169, 31);
    public static readonly Color Green = Color.FromArgb(16, 185, 129);
    public static readonly Color Red = Color.FromArgb(242, 95, 92);
}
