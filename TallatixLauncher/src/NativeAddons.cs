using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using System.Web.Script.Serialization;

internal sealed class NativeLoginProfile {
    internal Uri Endpoint;
    internal Uri Redirect;
    internal string Issuer, ClientId, Region, Hash, Provider, DiscoveryUri, Resource, AccountBase;
}
internal sealed class NativeOidcEndpoints {
    internal string Authorization, Token, Jwks, Revocation, EndSession;
}
internal sealed class SessionLoginRequiredException : Exception { }
internal sealed class ReleaseNotAvailableException : Exception { }
internal sealed class CaptivePortalException : IOException { }

internal sealed class NativeLoginFailure : Exception {
    internal readonly string Stage;
    internal NativeLoginFailure(string stage, Exception cause) : base("native_login_failed", cause) { Stage = stage; }
}
internal static class NativeFeedback {
    internal static NativeLoginFailure At(string stage, Exception error) {
        return error as NativeLoginFailure ?? new NativeLoginFailure(stage, error);
    }
    internal static T Run<T>(string stage, Func<T> action) {
        try { return action(); } catch (Exception error) { throw At(stage, error); }
    }
    internal static void Save(Action action) {
        Run("persistence", delegate { action(); return true; });
    }
    // Stage strings assigned by call sites select authoritative messages.
    internal static Dictionary<string, object> Error(Exception error, string fallback) {
        NativeLoginFailure classified = At(fallback, error);
        string stage = classified.Stage, code;
        if (classified.InnerException is OperationCanceledException) code = "login_cancelled";
        else if (classified.InnerException is ReleaseNotAvailableException) { code = "account_not_enabled"; stage = "regional"; }
        else if (classified.InnerException is SessionLoginRequiredException) code = "login_required";
        else if (stage == "callback" && classified.InnerException is TimeoutException) code = "login_timeout";
        else switch (stage) {
            case "configuration": code = "configuration_invalid"; break;
            case "discovery": code = "identity_service_unavailable"; break;
            case "callback": code = "callback_unavailable"; break;
            case "browser": code = "browser_open_failed"; break;
            case "token": code = "token_exchange_failed"; break;
            case "identity": code = "identity_validation_failed"; break;
            case "regional": code = "regional_authorization_failed"; break;
            case "account": code = "account_mismatch"; break;
            case "registration": code = "device_registration_failed"; break;
            case "device": code = "device_revoke_failed"; break;
            case "persistence": code = "session_save_failed"; break;
            case "login": code = "login_failed"; break;
            case "logout": code = "logout_failed"; break;
            default: stage = stage == "startup" ? "startup" : "session"; code = stage == "startup" ? "client_start_failed" : "session_operation_failed"; break;
        }
        return new Dictionary<string, object> {
            { "code", code }, { "stage", stage }, { "message", Message(code) }
        };
    }
    static string Message(string code) {
        switch (code) {
            case "configuration_invalid": return "登录配置校验失败，请使用运营方提供的完整安装包。";
            case "identity_service_unavailable": return "无法连接身份服务，请检查网络和身份服务后重新登录。";
            case "callback_unavailable": return "本机登录回调不可用，请关闭其他登录窗口后重新登录。";
            case "browser_open_failed": return "未能打开系统浏览器，请检查默认浏览器后重新登录。";
            case "login_timeout": return "等待浏览器登录已超时，请重新登录；草稿保留。";
            case "login_cancelled": return "登录已取消；草稿保留。";
            case "login_required": return "登录授权已失效，请重新登录；草稿保留。";
            case "token_exchange_failed": return "登录结果未能完成换票，请重新登录；不会自动重用登录结果。";
            case "identity_validation_failed": return "登录身份校验失败，请重新登录或联系运营方。";
            case "regional_authorization_failed": return "区域服务未能确认账号授权，请稍后重新登录。";
            case "account_mismatch": return "登录账号与本机登记不一致，请使用原账号登录；原登记保留。";
            case "device_registration_failed": return "设备登记未确认，请在账号页核对设备后再操作；不会自动重复登记。";
            case "device_revoke_failed": return "撤销本机授权未确认，本机授权保持不变；请稍后重试。";
            case "account_not_enabled": return "此账号尚未开通候选版访问，请联系运营方；草稿保留。";
            case "session_save_failed": return "未能安全保存本机登录状态，请检查当前用户的存储权限和磁盘空间。";
            case "login_failed": return "登录未完成，请重新登录；原登记和草稿保留。";
            case "logout_failed": return "退出未完成，请检查本机状态后再操作。";
            case "session_operation_failed": return "客户端未能读取登录状态，请稍后再试；草稿保留。";
            default: return "客户端未能启动，请检查运行依赖与本机登记；原登记和草稿保留。";
        }
    }
    internal static string Text(Exception error, string stage) {
        return (string)Error(error, stage)["message"];
    }
    internal static Dictionary<string, object> Reply(Exception error, string stage) {
        Dictionary<string, object> classified = Error(error, stage);
        return new Dictionary<string, object> {
            { "status", (string)classified["code"] == "login_required" ? "login_required" : "temporarily_unavailable" },
            { "error", classified }
        };
    }
}

internal sealed class NativeSessionPipe : IDisposable {
    const int Instances = 2;
    // Queued plus running; failed/stalled handlers must not consume every worker.
    const int MaxConcurrentHandlers = 32;

    readonly object children = new object(), waiting = new object();
    readonly NativeSessionCoordinator owner;
    readonly Func<Dictionary<string, object>, string, Dictionary<string, object>> login;
    readonly Func<Dictionary<string, object>, Dictionary<string, object>> authorizeDevice;
    readonly Func<Dictionary<string, object>, Dictionary<string, object>> revokeDevice;
    readonly Func<Dictionary<string, object>> freshEnrollment;
    readonly Func<string> updateCheck;
    readonly Func<string> cancelUpdate;
    internal int ListenFailures { get { return Interlocked.CompareExchange(ref listenFailures, 0, 0); } }
    internal int ActiveListeners { get { lock (waiting) return pending.Count; } }
    public Func<Dictionary<string, object>> StartDeviceRequested;
    public Func<Dictionary<string, object>> ReadDeviceStatus;
    public Action<bool> TaskRunningChanged;
    readonly string shellPath, shellHash;
    long shellHashLength, shellHashWriteUtcTicks;
    static string Hash(string path) { using (SHA256 sha = SHA256.Create()) using (FileStream stream = File.OpenRead(path)) { return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""); } }
    static string HashWithMetadata(string path, out long length, out long writeUtcTicks) {
        FileInfo info = new FileInfo(path);
        if (!info.Exists) throw new FileNotFoundException(null, path);
        length = info.Length; writeUtcTicks = info.LastWriteTimeUtc.Ticks;
        return Hash(path);
    }
    bool VerifyShellBinaryHash() {
        FileInfo info = new FileInfo(shellPath);
        if (!info.Exists) return false;
        long length = info.Length, writeUtcTicks = info.LastWriteTimeUtc.Ticks;
        if (length == shellHashLength && writeUtcTicks == shellHashWriteUtcTicks) return true;
        string observed = Hash(shellPath);
        if (observed != shellHash) return false;
        shellHashLength = length; shellHashWriteUtcTicks = writeUtcTicks;
        return true;
    }
    [DllImport("kernel32.dll", SetLastError=true)] static extern bool GetNamedPipeClientProcessId(IntPtr handle, out uint pid);

    public readonly string Name = "TallatixSession-" + Guid.NewGuid().ToString("N");
    public readonly string Nonce;

    public Action SignedOut, SignedIn;
    public Action<bool> SessionChanged;

    volatile bool disposed;
    Process shell;
    readonly ManualResetEventSlim shellRegistrationReady = new ManualResetEventSlim(true);
    long created;
    readonly List<NamedPipeServerStream> pending = new List<NamedPipeServerStream>();
    int activeHandlers, listenFailures;
    public NativeSessionPipe(NativeSessionCoordinator state, string expectedShell, Func<Dictionary<string, object>, string, Dictionary<string, object>> signIn, Func<Dictionary<string, object>, Dictionary<string, object>> authorize = null, Func<Dictionary<string, object>, Dictionary<string, object>> revoke = null, Func<Dictionary<string, object>> fresh = null, Func<string> checkUpdate = null, Func<string> cancelUpdate = null) {
        owner = state;
        shellPath = Path.GetFullPath(expectedShell);
        shellHash = HashWithMetadata(shellPath, out shellHashLength, out shellHashWriteUtcTicks);
        login = signIn; authorizeDevice = authorize; revokeDevice = revoke; freshEnrollment = fresh;
        updateCheck = checkUpdate; this.cancelUpdate = cancelUpdate;
        byte[] nonce = new byte[32];
        using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(nonce);
        Nonce = Convert.ToBase64String(nonce); Array.Clear(nonce, 0, nonce.Length);
        for (int i = 0; i < Instances; i++) ArmListener();
    }
    public void BeginShellRegistration() { if (!disposed) shellRegistrationReady.Reset(); }
    public void CompleteShellRegistration() { try { shellRegistrationReady.Set(); } catch { } }
    public void RegisterShell(Process value) {
        // A replacement/refresh shell may cancel an in-process OAuth wait.
        EmailLogin.CancelPending();
        try {
            lock (children) {
                if (value == null || value.HasExited || !string.Equals(Path.GetFullPath(value.StartInfo.FileName), shellPath, StringComparison.OrdinalIgnoreCase) || !VerifyShellBinaryHash()) throw new InvalidDataException();
                shell = value; created = value.StartTime.ToUniversalTime().Ticks;
            }
        } finally { CompleteShellRegistration(); }
    }

    bool IsShell(NamedPipeServerStream pipe) {
        uint observed;
        if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out observed)) return false;
        try { shellRegistrationReady.Wait(2000); } catch { }
        lock (children) try { return shell != null && (int)observed == shell.Id && !shell.HasExited && shell.StartTime.ToUniversalTime().Ticks == created && shell.SessionId == Process.GetCurrentProcess().SessionId && string.Equals(Path.GetFullPath(shell.MainModule.FileName), shellPath, StringComparison.OrdinalIgnoreCase) && VerifyShellBinaryHash(); } catch { return false; }
    }
    static byte[] Read(NamedPipeServerStream pipe, int count) {
        byte[] bytes = new byte[count];
        int offset = 0;
        while (offset < count) { int n = pipe.Read(bytes, offset, count - offset); if (n == 0) throw new EndOfStreamException(); offset += n; }
        return bytes;
    }
    // Disclosure retries and updater refresh must not open a browser/device flow.
    internal static bool ConsentOperation(string operation) { return operation == "enroll" || operation == "authorize_device"; }
    internal static bool KnownOperation(string operation) {
        switch (operation) {
            case "session": case "renew": case "login": case "register": case "enroll":
            case "logout": case "authorize_device": case "revoke_device": case "switch_account":
            case "cancel_login": case "check_update": case "cancel_update":
            case "start_device": case "device_status": case "task_running_state": return true;
            default: return false;
        }
    }

    string CheckUpdate() {
        string status = "failed";
        try { if (updateCheck != null) status = updateCheck(); } catch { }
        if (!UpdateNotice.IsAllowed(status)) status = "failed";
        return status;
    }
    string UpdateText(string status, string reason) {
        bool published = RemoteUpdate.NoticeStatus == status;
        string authored = published ? RemoteUpdate.NoticeText : null;
        return !string.IsNullOrEmpty(authored) ? authored : UpdateNotice.Text(status, RemoteUpdate.InstalledVersion, published ? RemoteUpdate.NoticeVersion : null, reason);
    }
    Dictionary<string, object> UpdateReply() {
        string status = CheckUpdate();
        string reason = Launcher.RemoteUpdateReason(status);
        var reply = new Dictionary<string, object> { { "update", status }, { "update_reason", reason }, { "update_text", UpdateText(status, reason) } };
        if (status != "current" && status != "disabled" && RemoteUpdate.NoticeStatus == status && UpdateNotice.IsVersion(RemoteUpdate.NoticeVersion)) reply["update_version"] = RemoteUpdate.NoticeVersion;
        return reply;
    }
    Dictionary<string, object> CancelUpdateReply() {
        string status = "failed";
        try { if (cancelUpdate != null) status = cancelUpdate(); } catch { }
        if (!UpdateNotice.IsAllowed(status)) status = "failed";
        string reason = Launcher.RemoteUpdateReason(status);
        var reply = new Dictionary<string, object> { { "update", status }, { "update_reason", reason }, { "update_text", UpdateText(status, reason) } };
        if (status != "current" && status != "disabled" && RemoteUpdate.NoticeStatus == status && UpdateNotice.IsVersion(RemoteUpdate.NoticeVersion)) reply["update_version"] = RemoteUpdate.NoticeVersion;
        return reply;
    }
    void NotifySessionChanged(bool resetAttempt) { try { if (SessionChanged != null) SessionChanged(resetAttempt); } catch { } }
    internal Dictionary<string, object> Handle(string operation, long generation, bool consent, bool? taskRunning = null) {
        if (!KnownOperation(operation) || ConsentOperation(operation) != consent) throw new InvalidDataException();
        if (operation == "task_running_state") {
            if (!taskRunning.HasValue) throw new InvalidDataException();
            try { if (TaskRunningChanged != null) TaskRunningChanged(taskRunning.Value); } catch { }
            return new Dictionary<string, object> { { "status", "ready" } };
        }
        if (taskRunning != null) throw new InvalidDataException();
        if (operation == "check_update") return UpdateReply();

        if (operation == "cancel_update") return CancelUpdateReply();

        if (operation == "start_device") {
            if (StartDeviceRequested != null) return StartDeviceRequested();
            return new Dictionary<string, object> { { "device", "unavailable" }, { "reason", "device_start_unavailable" } };
        }
        if (operation == "device_status") {
            if (ReadDeviceStatus != null) return ReadDeviceStatus();
            return new Dictionary<string, object> { { "device", "stopped" }, { "reason", null } };
        }

        if (operation == "logout" || operation == "switch_account" || operation == "revoke_device") {
            if (RemoteUpdate.IsCancellable && cancelUpdate != null) { try { cancelUpdate(); } catch { } }
        }
        Dictionary<string, object> reply;
        switch (operation) {
            case "session":
            case "renew": {
                Dictionary<string, object> refreshed = owner.Session(operation == "renew", generation);
                NotifySessionChanged(false);
                return refreshed;
            }
            case "cancel_login":
                EmailLogin.CancelPending();
                return new Dictionary<string, object> { { "status", "temporarily_unavailable" } };
            case "login":
            case "register":
            case "enroll": {
                EmailLogin.CancelPending();
                Dictionary<string, object> current = owner.Snapshot();
                Dictionary<string, object> signedIn = login(current, operation);
                if (Launcher.SameAccount(current, signedIn)) { reply = owner.SignIn(delegate { return signedIn; }); break; }
                // Reauthentication as another account must not inherit either the
                // saved session or any device this machine registered as the old one.
                if (freshEnrollment == null) throw new InvalidDataException();
                if (SignedOut != null) SignedOut();
                // Server revocation is best-effort; the sign-out is signalled locally first.
                if (revokeDevice != null) { try { owner.RevokeDevice(revokeDevice); } catch { } }
                owner.Reset(freshEnrollment());
                reply = owner.SignIn(delegate { return signedIn; });
                break;
            }
            case "switch_account":
                if (freshEnrollment == null) throw new InvalidDataException();
                EmailLogin.CancelPending();
                Dictionary<string, object> switched = login(freshEnrollment(), "login");
                if (SignedOut != null) SignedOut();
                // Best-effort server+local revocation; sign-out is never blocked by the server.
                if (revokeDevice != null) { try { owner.RevokeDevice(revokeDevice); } catch { } }
                owner.Reset(freshEnrollment());
                reply = owner.SignIn(delegate { return switched; });
                break;
            case "authorize_device":
                if (authorizeDevice == null) throw new InvalidDataException();
                reply = owner.AuthorizeDevice(authorizeDevice);
                break;
            case "revoke_device":
                if (revokeDevice == null) throw new InvalidDataException();
                Dictionary<string, object> revoked = owner.RevokeDevice(revokeDevice);
                if (SignedOut != null) SignedOut();
                NotifySessionChanged(true);
                return revoked;
            default: {
                EmailLogin.CancelPending();
                Dictionary<string, object> result = owner.Logout();
                if (SignedOut != null) SignedOut();
                NotifySessionChanged(true);
                return result;
            }
        }
        NotifySessionChanged(operation == "login" || operation == "register" || operation == "enroll" || operation == "switch_account");
        if ((string)reply["status"] == "ready" && reply.ContainsKey("device_id") && SignedIn != null) SignedIn();
        return reply;
    }
    // Explicit per-user + LocalSystem ACL instead of the default pipe security.
    NamedPipeServerStream CreateServerPipe() {
        PipeSecurity access = new PipeSecurity();
        SecurityIdentifier user = WindowsIdentity.GetCurrent().User;
        access.SetOwner(user);
        access.SetAccessRuleProtection(true, false);
        access.AddAccessRule(new PipeAccessRule(user, PipeAccessRights.FullControl, AccessControlType.Allow));
        access.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        return new NamedPipeServerStream(Name, PipeDirection.InOut, -1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, access);
    }
    void ArmListener() {
        if (disposed) return;
        NamedPipeServerStream pipe = null;
        try {
            pipe = CreateServerPipe();
            lock (waiting) {
                if (disposed) { pipe.Dispose(); return; }
                pending.Add(pipe);
            }
            pipe.BeginWaitForConnection(OnClientConnected, pipe);
        } catch {
            // Retire the unoperated server. While not disposed, retry after a short delay
            // so a temporary resource exhaustion does not turn into silent IPC death.
            if (pipe != null) { lock (waiting) pending.Remove(pipe); try { pipe.Dispose(); } catch { } }
            if (disposed) return;
            Interlocked.Increment(ref listenFailures);
            ThreadPool.QueueUserWorkItem(delegate { if (!disposed) { Thread.Sleep(50); ArmListener(); } });
        }
    }
    void OnClientConnected(IAsyncResult ar) {
        NamedPipeServerStream pipe = (NamedPipeServerStream)ar.AsyncState;
        lock (waiting) pending.Remove(pipe);
        try {
            // A client may connect concurrently with Dispose. Never wait for a
            // connection after the listener has transitioned to fail-closed.
            if (disposed) { try { pipe.Dispose(); } catch { } return; }
            pipe.EndWaitForConnection(ar);
        } catch {
            // After a failed handshake, rebind only while alive.
            try { pipe.Dispose(); } catch { }
            if (!disposed) { Interlocked.Increment(ref listenFailures); ArmListener(); }
            return;
        }
        ArmListener();
        // Bound queued + running handlers so stalled/silent connections cannot
        // starve the pool or retain unbounded handler state. At capacity, answer
        // one retryable message without reading or enqueuing peer-controlled work.
        if (Interlocked.Increment(ref activeHandlers) > MaxConcurrentHandlers) {
            Interlocked.Decrement(ref activeHandlers);
            try {
                byte[] reply = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "status", "temporarily_unavailable" } }));
                WriteBounded(pipe, BitConverter.GetBytes(reply.Length));
                WriteBounded(pipe, reply);
            } catch { }
            try { pipe.Dispose(); } catch { }
            return;
        }
        ThreadPool.QueueUserWorkItem(delegate { try { ServeClient(pipe); } finally { Interlocked.Decrement(ref activeHandlers); try { pipe.Dispose(); } catch { } } });
    }
    void ServeClient(NamedPipeServerStream pipe) {
        try {
            Dictionary<string, object> reply = new Dictionary<string, object> { { "status", "refused" } };
            if (IsShell(pipe)) {
                int length = BitConverter.ToInt32(Read(pipe, 4), 0);
                if (length <= 0 || length > 2048) throw new InvalidDataException();
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                var request = serializer.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(Read(pipe, length)));
                // Strict schema: allowlisted operation + fixed fields only, never arbitrary JSON.
                object taskRunningValue; bool hasTaskRunning = request.TryGetValue("task_running", out taskRunningValue);
                // task_running_state carries a fifth, boolean field; every other command has exactly
                // four fields and must never be able to coerce/carry that state by accident.
                if (!request.ContainsKey("nonce") || !request.ContainsKey("operation") || !request.ContainsKey("generation")
                    || !request.ContainsKey("consent") || (string)request["nonce"] != Nonce
                    || ((string)request["operation"] == "task_running_state" && (request.Count != 5 || !(taskRunningValue is bool)))
                    || ((string)request["operation"] != "task_running_state" && (request.Count != 4 || hasTaskRunning))) throw new InvalidDataException();
                string operation = (string)request["operation"];
                long generation = Convert.ToInt64(request["generation"]);
                // Failures are mapped to a stable code and message for the operation's stage.
                try { reply = Handle(operation, generation, Convert.ToBoolean(request["consent"]), hasTaskRunning ? (bool?)Convert.ToBoolean(taskRunningValue) : null); }
                catch (Exception error) { reply = NativeFeedback.Reply(error, operation == "authorize_device" ? "registration" : operation == "revoke_device" ? "device" : operation == "register" || operation == "switch_account" ? "login" : operation); }
            }
            byte[] bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(reply));
            byte[] size = BitConverter.GetBytes(bytes.Length);
            try { WriteBounded(pipe, size); WriteBounded(pipe, bytes); }
            finally { Array.Clear(bytes, 0, bytes.Length); }
        } catch { /* malformed or half-closed client cannot alter login state */ }
    }
    static void WriteBounded(Stream stream, byte[] bytes) {
        stream.Write(bytes, 0, bytes.Length);
        stream.Flush();
    }
    public void Dispose() {
        disposed = true;
        CompleteShellRegistration();
        // A listener is only useful while its paired shell is still alive. Retire
        // it now rather than stranding an unowned reconnect endpoint.
        EmailLogin.CancelPending();
        lock (waiting) { foreach (NamedPipeServerStream pipe in pending) { try { pipe.Dispose(); } catch { } } pending.Clear(); }
    }
}
