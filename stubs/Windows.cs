// Stand-in for Windows: one call that makes this process report Win32NT, which the plug-in
// requires. The example and the tests make it before the plug-in loads; the plug-in never does.
using System;
using System.Reflection;

public static class WindowsStandIn {
    public static void ReportWin32NT() {
        typeof(Environment).GetField("s_osVersion", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new OperatingSystem(PlatformID.Win32NT, new Version(10, 0)));
    }
}
