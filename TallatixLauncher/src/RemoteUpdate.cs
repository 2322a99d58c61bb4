using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>
/// The update side of the launcher. This build has no release channel: BuildInfo carries no
/// product code or package pin, so the channel verbs that Launcher looks up by reflection are not
/// here and Launcher answers "disabled". What stays is the installer's close handshake, the
/// notice the shell and tray read (never published here) and the relaunch state.
/// </summary>
internal static class RemoteUpdate
{
    // The same expressions as Bootstrap.TryGracefulShutdownRunningLauncher, so the setup and the
    // launcher of this user on this desktop meet on the same events.
    private static string EventPrefix {
        get {
            return "Local\\TallatixClientUpdate_" +
                WindowsIdentity.GetCurrent().User.Value + "_" +
                Process.GetCurrentProcess().SessionId;
        }
    }
    internal static string InstallRequestEventName { get { return EventPrefix + "_install_request"; } }
    internal static string InstallInteractiveRequestEventName { get { return EventPrefix + "_install_interactive_request"; } }
    internal static string InstallClosedEventName { get { return EventPrefix + "_install_closed"; } }
    internal static string InstallRefusedEventName { get { return EventPrefix + "_install_refused"; } }
    internal static string InstallTaskBusyEventName { get { return EventPrefix + "_install_task_busy"; } }
    internal static string TrayNoticeChangedEventName { get { return EventPrefix + "_tray_notice_changed"; } }
    internal static string NoticeChangedEventName { get { return EventPrefix + "_notice_changed"; } }
    internal static string DeviceStatusEventName { get { return EventPrefix + "_device_status"; } }

    internal static string InstalledVersion {
        get {
            Version version = typeof(RemoteUpdate).Assembly.GetName().Version;
            return version.Major + "." + version.Minor + "." + version.Build;
        }
    }

    // No notice is ever published without a channel.
    internal static string NoticeStatus { get { return null; } }
    internal static string NoticeText { get { return null; } }
    internal static string NoticeVersion { get { return null; } }
    internal static string NoticeTooltip { get { return null; } }

    // Nothing is ever under way, so nothing can be cancelled or deferred.
    internal static bool IsCancellable { get { return false; } }
    internal static string Cancel() { return "disabled"; }
    internal static bool HasDeferredAutoInstall() { return false; }

    private static string RelaunchPath {
        get {
            return Path.Combine(
                Launcher.ResolveEnrollmentRoot(BuildInfo.UnifiedCandidate, BuildInfo.EnrollmentStateName),
                "relaunch-ui.json");
        }
    }

    /// <summary>
    /// Records whether the chat was open when the installer closed the client, so the next start
    /// reopens it.
    /// </summary>
    internal static void SaveRelaunchUi(bool showChat, string version)
    {
        var state = new Dictionary<string, object> { { "show_chat", showChat }, { "version", version } };
        File.WriteAllText(RelaunchPath, new JavaScriptSerializer().Serialize(state), new UTF8Encoding(false));
    }

    internal static void ClearRelaunchUi()
    {
        if (File.Exists(RelaunchPath)) File.Delete(RelaunchPath);
    }

    /// <summary>
    /// Reads the relaunch state once and removes it. A missing or unreadable state is false.
    /// </summary>
    internal static bool ConsumeRelaunchShowChat()
    {
        try {
            string path = RelaunchPath;
            if (!File.Exists(path)) return false;
            string text = File.ReadAllText(path);
            File.Delete(path);
            var state = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
            object showChat;
            return state != null && state.TryGetValue("show_chat", out showChat) && showChat is bool && (bool)showChat;
        } catch {
            return false;
        }
    }
}
