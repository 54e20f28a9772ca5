using System.Drawing;
using SolvaRo.Core;

namespace SolvaRo.Ui;

// The app's icon, loaded once from the embedded resource.
public static class AppIcon
{
    private static Icon? _icon;

    public static Icon Get()
    {
        // The icon is created on the first call and reused after that; without the embedded
        // resource, the system application icon is used.
        if (_icon != null) return _icon;
        using var stream = typeof(AppIcon).Assembly.GetManifestResourceStream("SolvaRo.app.ico");
        return _icon = stream != null ? new Icon(stream) : SystemIcons.Application;
    }

    // The icon at the small size the notification area uses.
    public static Icon Small() => new(Get(), SystemInformation.SmallIconSize);
}
