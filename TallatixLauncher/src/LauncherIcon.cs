using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal static class LauncherIcon
{
    [DllImport("shell32.dll", CharSet=CharSet.Unicode)]
    private static extern uint ExtractIconEx(
        string file, int index, IntPtr[] large, IntPtr[] small, uint icons);
    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr icon);

    public static Icon Load()
    {
        try {
            // The standalone executable owns the launcher brand resource;
            // retain the stock tray icon if an unusual host denies it.
            var small = new IntPtr[1];
            if (ExtractIconEx(Application.ExecutablePath, 0, null, small, 1) > 0
                && small[0] != IntPtr.Zero) try {
                return (Icon)Icon.FromHandle(small[0]).Clone();
            } finally { DestroyIcon(small[0]); }
        } catch {}
        return SystemIcons.Application;
    }
}
