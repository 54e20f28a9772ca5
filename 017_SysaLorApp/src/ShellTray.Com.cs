using System.Runtime.InteropServices;

namespace SysaLor.App;

internal sealed partial class ShellTray
{
    /// <summary>The UI Automation object (CUIAutomation) the tray is read through.</summary>
    [ComImport]
    [Guid("ff48dba4-60ef-4201-aa87-54103eef594e")]
    private class CUIAutomation
    {
    }

    /// <summary>Only handed back to FindAll, so it needs no members of its own.</summary>
    [ComImport]
    [Guid("352ffba8-0973-437c-a61f-f64cafd81df9")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IUIAutomationCondition
    {
    }
}
