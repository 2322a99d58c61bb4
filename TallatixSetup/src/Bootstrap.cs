/*
 * Runs a per-user install or uninstall of the embedded MSI through msiexec and reports the
 * outcome. Main parses switches and checks for a 64-bit desktop session. It then ensures the
 * WebView2 prerequisite and asks a running launcher in this session to close through named events.
 * Next it extracts and hash-checks the MSI into a private temp folder and invokes msiexec with a
 * timestamped verbose log. Failures go to the shared failure log and, unless /quiet is given, to a
 * message box; the return value becomes the process exit code, and a successful interactive
 * install starts the launcher from the per-user install folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

internal static class Bootstrap {
    /// <summary>
    /// Windows Installer uses 3010 for success that needs a restart; both it and 0 count as success
    /// here, so a pending reboot still takes the launch and report paths.
    /// </summary>
    internal static bool IsSuccessfulMsiExit(int code) => code == 0 || code == 3010;

    /// <summary>
    /// Auto-launch happens only after a successful run with a UI; quiet runs and uninstalls never
    /// start the client.
    /// </summary>
    internal static bool ShouldAutoLaunch(bool quiet, bool uninstall, int exitCode) =>
        !quiet && !uninstall && IsSuccessfulMsiExit(exitCode);

    /// <summary>
    /// Builds the per-user folder under LocalApplicationData\Programs; true picks the unified
    /// folder name, and true is the only value passed in this file.
    /// </summary>
    internal static string ResolveInstallDirectory(bool unified) =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs",
            unified ? "TallatixUnifiedCandidate" : "Tallatix2Candidate");

    [STAThread]
    static int Main(string[] args) {
        bool quiet = false, uninstall = false, check = false;
        // Switches are matched exactly and case-sensitively. Any other argument, including
        // "/Quiet", stops parsing at once with code 87, so later switches are never read; if
        // /quiet comes after the bad argument, the dialog is still shown.
        foreach (string arg in args) {
            if (arg == "/quiet") quiet = true;
            else if (arg == "/uninstall") uninstall = true;
            else if (arg == "/check") check = true;
            else if (arg == "/production")
                return ReportFailure("此安装包尚未签名，不能作为正式版安装。请联系启程支持获取正式安装包。", 1625, quiet);
            else
                return ReportFailure("安装参数不受支持。请双击安装包，或使用 /quiet、/uninstall、/check。", 87, quiet);
        }
        // Session 0 is the non-interactive services session; this run needs a user desktop because
        // it shows dialogs and installs into the current user's profile.
        if (!Environment.Is64BitOperatingSystem || Process.GetCurrentProcess().SessionId == 0)
            return ReportFailure("安装失败：请在目标 Windows 用户的桌面会话中运行 64 位安装程序。", 1633, quiet);

        // /check only reports prerequisites and exits. It takes precedence over /uninstall and
        // installs nothing.
        if (check) {
            string checkResult = Prerequisites.Check();
            return checkResult == null ? 0 : ReportFailure(checkResult, 5100, quiet);
        }
        // Prerequisites are ensured only for installs; a failed attempt has already logged and
        // reported itself, so 5100 is returned directly.
        if (!uninstall && !Prerequisites.EnsureInstalled(quiet)) return 5100;

        // An interactive uninstall asks for confirmation first. Cancel or closing the box yields
        // 1602 before any running launcher is touched.
        if (!quiet &&
            uninstall &&
            MessageBox.Show("要卸载启程吗？",
                "启程安装",
                MessageBoxButtons.OKCancel,
                MessageBoxIcon.Information) != DialogResult.OK)
            return 1602;
        // False means quiet mode met a busy launcher or the user declined to close it; nothing is
        // installed and 1602 is returned.
        if (!TryGracefulShutdownRunningLauncher(quiet, uninstall)) return 1602;

        // Set only on the install path, so the finally block deletes a temp folder only when one
        // was created.
        string temporaryDirectory = null;
        try {
            string arguments;
            if (uninstall) {
                arguments = "/x " + BuildInfo.ProductCode;
            } else {
                // A fresh GUID-named folder per run keeps the extracted MSI apart from earlier
                // runs; FileMode.CreateNew below fails rather than overwrite an existing file.
                temporaryDirectory = Path.Combine(
                    Path.GetTempPath(),
                    "tallatix-installer-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(temporaryDirectory);
                string msi = Path.Combine(temporaryDirectory, "tallatix-client.msi");
                using (Stream input = Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("client.msi"))
                using (FileStream output = new FileStream(
                    msi,
                    FileMode.CreateNew,
                    FileAccess.Write))
                    input.CopyTo(output);

                // Reopens the written file and hashes it. BitConverter gives uppercase pairs such
                // as "AB-0C", which become "AB0C" to match the constant's format; a mismatch
                // throws and ends in the generic 1603 failure.
                using (SHA256 hasher = SHA256.Create())
                using (FileStream output = File.OpenRead(msi)) {
                    string actual = BitConverter.ToString(hasher.ComputeHash(output))
                        .Replace("-", "");
                    if (actual != BuildInfo.MsiSha256)
                        throw new InvalidDataException();
                }

                // The path is quoted because the temp folder may contain spaces.
                arguments = "/i \"" + msi + "\"";
            }

            // The same folder name is hard-coded here and in both log writers. If the build
            // constant disagrees, the run fails with 1603 before msiexec starts.
            const string LogDirectoryName = "TallatixUnifiedInstallerLogs";
            if (!String.Equals(
                LogDirectoryName,
                BuildInfo.InstallerLogStateName,
                StringComparison.Ordinal))
                throw new InvalidDataException();
            string logDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                LogDirectoryName);
            Directory.CreateDirectory(logDirectory);
            // The UTC timestamp down to milliseconds gives each run its own log file.
            string log = Path.Combine(
                logDirectory,
                "install-" + DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff") + ".log");
            // Quiet runs get /qn (no UI) and interactive runs get /qb! (basic UI without a cancel
            // button). /norestart stops msiexec from rebooting and /L*v writes a verbose log.
            // Example for a quiet install: /i "<temp>\<msi>" /qn /norestart /L*v "<log>".
            arguments += (quiet ? " /qn" : " /qb!") + " /norestart /L*v \"" + log + "\"";

            // msiexec is taken by full path from the System folder rather than resolved through
            // PATH.
            ProcessStartInfo startInfo = new ProcessStartInfo(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                    "msiexec.exe"),
                arguments) {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using (Process process = Process.Start(startInfo)) {
                process.WaitForExit();
                // Any exit code other than 0 or 3010 is passed through as this process's exit
                // code, with a message pointing at the verbose log.
                if (!IsSuccessfulMsiExit(process.ExitCode))
                    return ReportFailure(
                        "安装失败（Windows Installer 错误码 " + process.ExitCode +
                        "）。请把安装日志发给启程支持：" + log,
                        process.ExitCode,
                        quiet);
                // A successful uninstall is reported with msiexec's own code, which may be 3010.
                if (uninstall) return Report("已卸载当前用户的启程客户端。", process.ExitCode, quiet);
                if (ShouldAutoLaunch(quiet, uninstall, process.ExitCode)) {
                    bool launched = TryAutoLaunchClient();
                    // For 3010 the code is kept so callers see the restart requirement; the
                    // message depends on whether the launch worked.
                    if (process.ExitCode == 3010)
                        return Report(launched
                                ? "安装完成并已自动打开启程。Windows 提示稍后重启电脑以完成后续清理，启程不会自动重启电脑。"
                                : "安装完成。Windows 提示稍后重启电脑后，请从桌面快捷方式或开始菜单打开启程。",
                            3010,
                            quiet);
                    // A successful launch returns 0 silently. A failed launch also returns 0 after
                    // a notice, since the install itself succeeded.
                    return launched
                        ? 0
                        : Report("安装完成，但未能自动启动启程。请从桌面快捷方式或开始菜单打开启程。", 0, quiet);
                }
                // Reached only in quiet mode, where the successful msiexec code (0 or 3010) is
                // returned without any dialog.
                return process.ExitCode;
            }
        } catch (Exception failure) {
            // Any exception, such as a hash or log-name mismatch, becomes 1603, with its type and
            // HRESULT in the failure log.
            return ReportFailure(
                "安装程序未能完成。请把安装日志目录中的最新日志发给启程支持。",
                1603,
                quiet,
                failure);
        } finally {
            if (temporaryDirectory != null) {
                try {
                    // Cleanup errors are swallowed so they cannot replace the exit code already
                    // chosen.
                    Directory.Delete(temporaryDirectory, true);
                } catch { }
            }
        }
    }

    /// <summary>
    /// Returns false only when the launcher reports a running task and the run is quiet or the user
    /// declines to close it. Every other outcome, including timeouts, refusals, missing events and
    /// errors, returns true and lets setup proceed.
    /// </summary>
    static bool TryGracefulShutdownRunningLauncher(bool quiet, bool uninstall) {
        string installDirectory = ResolveInstallDirectory(true);
        string launcherPath = Path.GetFullPath(Path.Combine(installDirectory, "TallatixLauncher.exe"));
        int sessionId = Process.GetCurrentProcess().SessionId;
        var running = new System.Collections.Generic.List<Process>();
        // Only launchers in this session whose executable is exactly the per-user install path are
        // handled. A process whose main module cannot be read counts as not owned and is disposed
        // at once.
        foreach (Process candidate in Process.GetProcessesByName("TallatixLauncher")) {
            bool owned = false;
            try {
                if (candidate.SessionId == sessionId &&
                    String.Equals(
                        Path.GetFullPath(candidate.MainModule.FileName),
                        launcherPath,
                        StringComparison.OrdinalIgnoreCase))
                    owned = true;
            } catch { }
            if (owned) running.Add(candidate);
            else candidate.Dispose();
        }
        if (running.Count == 0) return true;
        try {
            // The name combines the user's SID and the session id under the Local\ namespace. The
            // events are opened, not created, so they exist only if the launcher created them
            // under these names.
            string eventName = "Local\\TallatixClientUpdate_" +
                System.Security.Principal.WindowsIdentity.GetCurrent().User.Value + "_" +
                sessionId;
            EventWaitHandle installRequest = null;
            EventWaitHandle interactiveRequest = null;
            EventWaitHandle installClosed = null;
            EventWaitHandle installRefused = null;
            EventWaitHandle busy = null;
            try {
                // Each open is tried separately, so a missing event leaves its handle null instead
                // of aborting.
                try { installRequest = EventWaitHandle.OpenExisting(eventName + "_install_request"); }
                catch { }
                try { interactiveRequest = EventWaitHandle.OpenExisting(eventName + "_install_interactive_request"); }
                catch { }
                try { installClosed = EventWaitHandle.OpenExisting(eventName + "_install_closed"); }
                catch { }
                try { installRefused = EventWaitHandle.OpenExisting(eventName + "_install_refused"); }
                catch { }
                try { busy = EventWaitHandle.OpenExisting(eventName + "_install_task_busy"); }
                catch { }
                // The close handshake needs request, closed and refused; without any of them the
                // code goes straight to waiting for the processes to exit.
                if (installRequest != null && installClosed != null && installRefused != null) {
                    // Old signals are cleared before the request is raised, so the wait below
                    // reacts only to the answer to this request.
                    installClosed.Reset();
                    installRefused.Reset();
                    if (busy != null) busy.Reset();
                    installRequest.Set();
                    // Index 0 means closed, 1 refused and 2 busy; after 20 seconds WaitAny returns
                    // WaitTimeout. Busy is in the array only when it exists, so index 2 can come
                    // only from it.
                    int signalledIndex = busy == null
                        ? WaitHandle.WaitAny(
                            new WaitHandle[] { installClosed, installRefused }, 20000)
                        : WaitHandle.WaitAny(
                            new WaitHandle[] { installClosed, installRefused, busy }, 20000);
                    // Only the busy answer needs a decision; closed, refused and timeout all fall
                    // through to the process wait.
                    if (signalledIndex == 2) {
                        if (quiet) return false;
                        string actionName = uninstall ? "卸载" : "升级安装";
                        if (MessageBox.Show(
                                "启程当前有 AI 任务正在运行，是否关闭当前客户端并继续" +
                                actionName + "？",
                                "启程安装",
                                MessageBoxButtons.YesNo,
                                MessageBoxIcon.Warning) != DialogResult.Yes)
                            return false;
                        // The interactive request asks the launcher to close despite its running
                        // task. Its answer is awaited for up to 20 seconds, but the result is not
                        // checked.
                        if (interactiveRequest != null) {
                            installClosed.Reset();
                            installRefused.Reset();
                            interactiveRequest.Set();
                            WaitHandle.WaitAny(
                                new WaitHandle[] { installClosed, installRefused }, 20000);
                        }
                    }
                }
            } finally {
                // Handles are disposed in reverse order of opening; null marks an event that did
                // not exist.
                if (busy != null) busy.Dispose();
                if (installRefused != null) installRefused.Dispose();
                if (installClosed != null) installClosed.Dispose();
                if (interactiveRequest != null) interactiveRequest.Dispose();
                if (installRequest != null) installRequest.Dispose();
            }
            // Each owned launcher gets up to 10 seconds to exit, so the total wait grows with the
            // number of instances.
            foreach (Process candidate in running) {
                try { candidate.WaitForExit(10000); } catch { }
            }
        } catch {
        } finally {
            // Process objects are released on every path, including when the handshake throws.
            foreach (Process candidate in running) {
                candidate.Dispose();
            }
        }
        return true;
    }

    static void EnsureNoReparse(string path) {
        for (string current = Path.GetFullPath(path);
             !String.IsNullOrEmpty(current);
             current = Path.GetDirectoryName(current)) {
            if ((Directory.Exists(current) || File.Exists(current)) &&
                (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException();
            string parent = Path.GetDirectoryName(current);
            if (String.Equals(parent, current, StringComparison.OrdinalIgnoreCase)) break;
        }
    }

    /// <summary>
    /// Starts the launcher from the unified install folder with that folder as working directory.
    /// Any exception, including a reparse point found by EnsureNoReparse, yields false rather than
    /// failing the install.
    /// </summary>
    static bool TryAutoLaunchClient() {
        try {
            string installDirectory = ResolveInstallDirectory(true);
            string launcher = Path.Combine(installDirectory, "TallatixLauncher.exe");
            EnsureNoReparse(launcher);
            // A missing launcher is reported as a failed launch, not as an error.
            if (!File.Exists(launcher)) return false;
            ProcessStartInfo startInfo = new ProcessStartInfo(launcher) {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = installDirectory
            };
            using (Process process = Process.Start(startInfo))
                return process != null;
        } catch {
            return false;
        }
    }

    /// <summary>
    /// Shows an information icon for code 0 and a warning for anything else, then returns the code
    /// unchanged; quiet mode only returns it.
    /// </summary>
    static int Report(string message, int code, bool quiet) {
        if (!quiet)
            MessageBox.Show(
                message,
                "启程安装",
                MessageBoxButtons.OK,
                code == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        return code;
    }

    static int ReportFailure(
        string message,
        int code,
        bool quiet,
        Exception error = null) {
        // The failure log is written even in quiet mode, so unattended runs still leave a record;
        // the returned path is added to the dialog text.
        string log = InstallerFailureLog.Write("setup", code, error);
        if (!quiet)
            MessageBox.Show(
                message + " 诊断日志：" + log,
                "启程安装",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        return code;
    }
}
