using Microsoft.Win32;
using Xunit;

// Mono's own registry stands in for Windows' here; the test writes and restores its own values.
public class PrerequisitesTests
{
    const string CurrentVersion = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
    const string WebView2 = @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

    static void Set(RegistryKey hive, string key, string name, string value)
    {
        using (var opened = hive.CreateSubKey(key)) {
            if (value == null) opened.DeleteValue(name, false);
            else opened.SetValue(name, value);
        }
    }

    static string Get(RegistryKey hive, string key, string name)
    {
        using (var opened = hive.OpenSubKey(key)) return opened == null ? null : opened.GetValue(name) as string;
    }

    [Fact]
    public void Check_names_the_old_windows_build_then_webview2_then_passes()
    {
        string build = Get(Registry.LocalMachine, CurrentVersion, "CurrentBuildNumber");
        string machinePv = Get(Registry.LocalMachine, WebView2, "pv"), userPv = Get(Registry.CurrentUser, WebView2, "pv");
        try {
            Set(Registry.LocalMachine, WebView2, "pv", null);
            Set(Registry.CurrentUser, WebView2, "pv", null);
            Set(Registry.LocalMachine, CurrentVersion, "CurrentBuildNumber", "17134");
            Assert.Contains("17763", Prerequisites.Check());
            Set(Registry.LocalMachine, CurrentVersion, "CurrentBuildNumber", "19045");
            Assert.Contains("WebView2", Prerequisites.Check());
            Set(Registry.CurrentUser, WebView2, "pv", "0.0.0.0");
            Assert.Contains("WebView2", Prerequisites.Check());
            Set(Registry.CurrentUser, WebView2, "pv", "120.0.2210.91");
            Assert.Null(Prerequisites.Check());
            Set(Registry.CurrentUser, WebView2, "pv", null);
            Set(Registry.LocalMachine, WebView2, "pv", "120.0.2210.91");
            Assert.Null(Prerequisites.Check());
        } finally {
            Set(Registry.LocalMachine, CurrentVersion, "CurrentBuildNumber", build);
            Set(Registry.LocalMachine, WebView2, "pv", machinePv);
            Set(Registry.CurrentUser, WebView2, "pv", userPv);
        }
    }
}
