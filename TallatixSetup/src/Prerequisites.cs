/*
 * Checks that the machine can run the client and, when the WebView2 runtime is missing, installs
 * it from a bootstrapper embedded in this assembly. Check reads the Windows build and the
 * runtime's registered version, returns a user message or null, and records in the static
 * missingDependency field which dependency is missing. EnsureInstalled reads that field right
 * after calling Check. It then copies the bootstrapper to a temp file, verifies its Authenticode
 * signature and publisher, runs it silently and checks again. Failures are appended to
 * prerequisites.log with the stage reached.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Prerequisites {
    /// <summary>
    /// The embedded bootstrapper must be between 4096 bytes and this limit, 120 MiB (125,829,120
    /// bytes).
    /// </summary>
    const long MaximumDownloadBytes = 120L * 1024 * 1024;
    /// <summary>
    /// Set by every Check call: null when nothing is missing or when the failure is an OS
    /// requirement, and "webview2" when the runtime is absent. Being static, it reflects only the
    /// latest call.
    /// </summary>
    static string missingDependency;

    /// <summary>
    /// Managed mirror of the Win32 WINTRUST_FILE_INFO; field order and types must match the native
    /// layout because it is copied into unmanaged memory.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WinTrustFileInfo {
        internal uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)] internal string pcwszFilePath;
        internal IntPtr hFile;
        internal IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WinTrustData {
        internal uint cbStruct;
        internal IntPtr pPolicyCallbackData;
        internal IntPtr pSIPClientData;
        internal uint dwUIChoice;
        internal uint fdwRevocationChecks;
        internal uint dwUnionChoice;
        internal IntPtr pFile;
        internal uint dwStateAction;
        internal IntPtr hWVTStateData;
        internal IntPtr pwszURLReference;
        internal uint dwProvFlags;
        internal uint dwUIContext;
        internal IntPtr pSignatureSettings;
    }

    /// <summary>
    /// WinVerifyTrust returns 0 when the file's signature is trusted under the given action; any
    /// other value is a failure code.
    /// </summary>
    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    static extern uint WinVerifyTrust(
        IntPtr hwnd,
        [In, MarshalAs(UnmanagedType.LPStruct)] Guid action,
        ref WinTrustData data);

    /// <summary>
    /// Only webview2 has known switches. Any other name throws, which EnsureInstalled records as a
    /// start-stage failure.
    /// </summary>
    internal static string InstallerArguments(string dependency) {
        if (dependency == "webview2") return "/silent /install";
        throw new InvalidDataException();
    }

    internal static bool IsMicrosoftPublisher(string simpleName) =>
        String.Equals(simpleName, "Microsoft Corporation", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Besides 0, the codes 3010, 1641 and 1638 also count as success for the bootstrapper.
    /// </summary>
    internal static bool IsSuccessfulInstallerExit(int code) =>
        code == 0 || code == 3010 || code == 1641 || code == 1638;

    /// <summary>
    /// Adds TLS 1.2 to the protocols already enabled rather than replacing them; for example, Tls |
    /// Ssl3 becomes Tls | Ssl3 | Tls12.
    /// </summary>
    internal static SecurityProtocolType DownloadProtocols(SecurityProtocolType current) =>
        current | SecurityProtocolType.Tls12;

    /// <summary>
    /// The signature and start stages are checked first, then exit codes 1602 and 1618 from any
    /// later stage, then the verify and download stages. Example: stage "exit" with 1618 gives the
    /// message about another installation in progress, while stage "wait" with 0 falls through to
    /// the generic message.
    /// </summary>
    internal static string FailureReason(string stage, int exitCode) {
        if (stage == "signature") return "微软数字签名校验未通过";
        if (stage == "start") return "组件安装程序无法启动";
        if (exitCode == 1602) return "组件安装被取消";
        if (exitCode == 1618) return "Windows 正在进行另一个安装";
        if (stage == "verify") return "安装后仍未检测到 WebView2";
        if (stage == "download") return "安装包中的微软组件无法读取";
        return "组件安装未完成";
    }

    /// <summary>
    /// Unlike InstallerFailureLog, this log also records the dependency and the TLS protocols in
    /// effect. A write error is swallowed and the expected path is returned.
    /// </summary>
    static string LogFailure(string dependency, string stage, Exception error, int exitCode) {
        var detail = error == null ? "" : error.GetType().Name +
            " hresult=0x" + error.HResult.ToString("X8");
        try {
            string logDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TallatixUnifiedInstallerLogs");
            Directory.CreateDirectory(logDirectory);
            string log = Path.Combine(logDirectory, "prerequisites.log");
            File.AppendAllText(
                log,
                DateTime.UtcNow.ToString("o") + " dependency=" + dependency +
                " stage=" + stage + " exit=" + exitCode +
                " protocols=" + ServicePointManager.SecurityProtocol +
                " error=" + detail + Environment.NewLine);
            return log;
        } catch {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TallatixUnifiedInstallerLogs",
                "prerequisites.log");
        }
    }

    public static bool EnsureInstalled(bool quiet) {
        // Check must run right before missingDependency is read, because every call overwrites the
        // field.
        string missing = Check();
        if (missing == null) return true;

        string dependency = missingDependency;
        // Only a missing WebView2 can be repaired. An OS requirement failure leaves the field
        // null, so it is logged as unknown and reported without an install attempt.
        if (dependency != "webview2") {
            string log = LogFailure("unknown", "check", null, 0);
            if (!quiet) MessageBox.Show(
                missing + " 诊断日志：" + log,
                "启程安装",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return false;
        }
        Form progress = null;
        if (!quiet) {
            // Modeless progress window; DoEvents lets it paint before the blocking work starts,
            // since no message loop runs here.
            progress = new Form {
                Text = "启程安装",
                Width = 390,
                Height = 112,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                StartPosition = FormStartPosition.CenterScreen,
                ShowInTaskbar = true
            };
            progress.Controls.Add(new Label {
                Text = "正在自动安装缺少的 WebView2 运行时…",
                AutoSize = true,
                Left = 22,
                Top = 25
            });
            progress.Show();
            progress.Activate();
            Application.DoEvents();
        }

        string bootstrapper = null;
        // stage records how far the attempt got, so the catch block can log and explain the
        // failure; exitCode stays 0 until the bootstrapper exits.
        string stage = "download";
        int exitCode = 0;
        try {
            // A GUID-based name gives each run a fresh temp file, and CopyEmbeddedBootstrapper
            // refuses a path that already exists.
            bootstrapper = Path.Combine(
                Path.GetTempPath(),
                "TallatixPrerequisite-" + Guid.NewGuid().ToString("N") + ".exe");
            CopyEmbeddedBootstrapper(bootstrapper);

            stage = "signature";
            // The signature is verified on the copied file before it is executed.
            VerifyMicrosoftAuthenticode(bootstrapper);

            stage = "start";
            // The protocol change affects this process's ServicePointManager, and LogFailure
            // records the resulting value.
            ServicePointManager.SecurityProtocol = DownloadProtocols(
                ServicePointManager.SecurityProtocol);
            ProcessStartInfo startInfo = new ProcessStartInfo(
                bootstrapper, InstallerArguments(dependency)) {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using (Process process = Process.Start(startInfo)) {
                // Process.Start can return null; throwing keeps this case in the start stage.
                if (process == null) throw new InvalidOperationException();
                stage = "wait";
                process.WaitForExit();
                stage = "exit";
                exitCode = process.ExitCode;
                if (!IsSuccessfulInstallerExit(exitCode))
                    throw new InvalidOperationException();
            }
            stage = "verify";
            // Verification fails only if Check still names the same dependency as missing; this
            // call also refreshes missingDependency.
            if (Check() != null && missingDependency == dependency)
                throw new InvalidOperationException();
            return true;
        } catch (Exception failure) {
            string log = LogFailure(dependency, stage, failure, exitCode);
            // The progress window is hidden before the error box appears; finally closes and
            // disposes it on every path.
            if (progress != null) progress.Hide();
            if (!quiet) MessageBox.Show(
                "启程无法自动安装缺少的 WebView2 运行时，原因是「" + FailureReason(stage, exitCode) +
                "」。请检查网络后重新运行安装程序。诊断日志：" + log,
                "启程安装",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return false;
        } finally {
            if (progress != null) {
                progress.Close();
                progress.Dispose();
            }
            // The temp bootstrapper is deleted after both success and failure; a delete error is
            // ignored.
            if (bootstrapper != null && File.Exists(bootstrapper)) {
                try { File.Delete(bootstrapper); } catch { }
            }
        }
    }

    /// <summary>
    /// Copies the embedded bootstrapper into a new unshared file. A missing resource or a size
    /// outside 4096 bytes to MaximumDownloadBytes is rejected, leaving an empty file for the caller
    /// to delete. Flush(true) pushes the data to disk before the signature is checked.
    /// </summary>
    static void CopyEmbeddedBootstrapper(string path) {
        if (File.Exists(path)) throw new InvalidDataException();
        using (Stream input = Assembly.GetExecutingAssembly()
                   .GetManifestResourceStream("client.webview2.bootstrapper.exe"))
        using (FileStream output = new FileStream(
                   path,
                   FileMode.CreateNew,
                   FileAccess.Write,
                   FileShare.None)) {
            if (input == null ||
                input.Length < 4096 ||
                input.Length > MaximumDownloadBytes)
                throw new InvalidDataException();
            input.CopyTo(output);
            output.Flush(true);
        }
    }

    /// <summary>
    /// Two checks must both pass: WinVerifyTrust must accept the file's Authenticode signature
    /// without UI, and the signing certificate's simple name must be Microsoft Corporation. A
    /// missing file or a reparse point at the path throws before verification.
    /// </summary>
    static void VerifyMicrosoftAuthenticode(string path) {
        if (!File.Exists(path) ||
            (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException();

        var info = new WinTrustFileInfo();
        info.cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo));
        info.pcwszFilePath = Path.GetFullPath(path);
        // The file info is marshaled into unmanaged memory because WinTrustData holds only a
        // pointer to it.
        IntPtr infoPointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
        bool trusted = false;
        var data = new WinTrustData();
        data.cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustData));
        data.dwUIChoice = 2; // WTD_UI_NONE
        data.fdwRevocationChecks = 0; // WTD_REVOKE_NONE
        data.dwUnionChoice = 1; // WTD_CHOICE_FILE
        data.dwStateAction = 1; // WTD_STATEACTION_VERIFY
        data.dwProvFlags = 0x00000010; // WTD_REVOCATION_CHECK_NONE
        try {
            Marshal.StructureToPtr(info, infoPointer, false);
            data.pFile = infoPointer;
            // Zero means trusted; the verify call leaves state in hWVTStateData that the close
            // call must release.
            trusted = WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref data) == 0;
        } finally {
            // Runs even if verification threw, releasing the verifier state; DestroyStructure
            // frees the marshaled path string before the block itself is freed.
            data.dwStateAction = 2; // WTD_STATEACTION_CLOSE
            try { WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref data); } catch { }
            Marshal.DestroyStructure(infoPointer, typeof(WinTrustFileInfo));
            Marshal.FreeHGlobal(infoPointer);
        }
        if (!trusted) throw new CryptographicException();

        // CreateFromSignedFile reads the signer certificate from the file; false asks for the
        // subject's simple name, not the issuer's.
        using (var certificate = new X509Certificate2(
                   X509Certificate.CreateFromSignedFile(path)))
            if (!IsMicrosoftPublisher(certificate.GetNameInfo(X509NameType.SimpleName, false)))
                throw new CryptographicException();
    }

    /// <summary>
    /// Action GUID passed to both the verify and close calls of WinVerifyTrust.
    /// </summary>
    static readonly Guid GenericVerifyV2 =
        new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");

    /// <summary>
    /// Quiet mode returns without logging. Otherwise it logs stage first-start with code 5100 and
    /// shows a message.
    /// </summary>
    public static void ShowMissing(string missing, bool quiet) {
        if (quiet) return;
        string log = InstallerFailureLog.Write("first-start", 5100, null);
        MessageBox.Show("启程会在缺少 WebView2 运行时的情况下自动安装。请重新运行安装程序；诊断日志：" + log,
            "启程安装", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    public static string Check() {
        // Cleared first, so an early return for an OS requirement leaves no stale dependency.
        missingDependency = null;
        if (!Environment.Is64BitOperatingSystem)
            return "此安装包需要 64 位 Windows。";
        using (var version = Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion")) {
            // A missing key or a non-numeric value fails this check just like an old build; for
            // example, "19045" passes and "17134" fails.
            object build = version == null
                ? null
                : version.GetValue("CurrentBuildNumber", "");
            int buildNumber;
            if (build == null ||
                !int.TryParse(build.ToString(), out buildNumber) ||
                buildNumber < 17763)
                return "此设备需运行 Windows 10 版本 1809（内部版本 17763）或更高版本（含 Windows 11），才能运行启程。";
        }

        bool found = false;
        // All four hive and view pairs are probed, covering machine-wide and per-user entries in
        // both the 32-bit and 64-bit views; one usable version anywhere is enough.
        var hives = new[] {
            Microsoft.Win32.RegistryHive.LocalMachine,
            Microsoft.Win32.RegistryHive.CurrentUser
        };
        var views = new[] {
            Microsoft.Win32.RegistryView.Registry32,
            Microsoft.Win32.RegistryView.Registry64
        };
        foreach (var hive in hives)
        foreach (var view in views) {
            try {
                using (var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, view))
                using (var runtime = baseKey.OpenSubKey(
                    @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}")) {
                    object pv = runtime == null ? null : runtime.GetValue("pv", "");
                    Version version;
                    if (pv != null && Version.TryParse(pv.ToString(), out version) &&
                        version > new Version(0, 0, 0, 0))
                        found = true;
                }
            } catch (UnauthorizedAccessException) {
            } catch (System.Security.SecurityException) {}
        }
        if (!found) {
            missingDependency = "webview2";
            return "缺少 Microsoft WebView2 Evergreen Runtime。请重新运行启程安装程序。";
        }
        return null;
    }
}
