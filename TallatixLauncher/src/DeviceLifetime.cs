using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

internal sealed class DeviceAuthorizationRequiredException : Exception
{
    public DeviceAuthorizationRequiredException() { }
}

// Owns optional user-visible shells plus one device process.
internal sealed class DeviceLifetime : IDisposable
{
    private readonly Action<ClientLifetimeEvent> record;
    private readonly Func<Int32, String> deviceFailureReason;
    // Named event signalled whenever the device status changes.
    private readonly EventWaitHandle deviceStatusSignal;
    private Action<Action> dispatch;
    private readonly Object exitGate = new Object();
    private static readonly Object ConnectionGate = new Object();
    private static readonly HashSet<Int32> ConnectedPids = new HashSet<Int32>();
    private static readonly HashSet<Int32> AgentErrors = new HashSet<Int32>();
    private static readonly Dictionary<Int32, String> AgentErrorCodes = new Dictionary<Int32, String>();
    private Process device, shell;
    private Func<String, Process> restart;
    private Boolean explicitStop, disposed;

    [DllImport("user32.dll", EntryPoint = "PostThreadMessage")]
    private static extern Boolean PostThreadMessage(UInt32 thread, UInt32 message, UIntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll", EntryPoint = "RegisterWindowMessage", CharSet = CharSet.Unicode)]
    private static extern UInt32 RegisterWindowMessage(String name);
    [DllImport("user32.dll", EntryPoint = "PostMessage")]
    private static extern Boolean PostMessage(IntPtr window, UInt32 message, UIntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
    private static extern Boolean IsWindowVisible(IntPtr window);
    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
    private static extern UInt32 GetWindowThreadProcessId(IntPtr window, out UInt32 processId);

    public ClientExitResult LastDeviceExit { get; private set; }
    public ClientExitResult LastShellExit { get; private set; }
    public Boolean RestartPending { get { return false; } }
    public event Action Changed, ShellExited;
    // Without an installed dispatcher, actions run directly.
    public Action<Action> Dispatcher { get { return dispatch; }
        set { dispatch = value ?? delegate(Action action) { action(); }; } }

    public DeviceLifetime(Action<ClientLifetimeEvent> record = null, Func<Int64> clock = null,
        Func<Int32, String> deviceFailureReason = null)
    {
        this.record = record ?? delegate(ClientLifetimeEvent ignored) { };
        this.deviceFailureReason = deviceFailureReason;
        dispatch = delegate(Action action) { action(); };
        try { deviceStatusSignal = new EventWaitHandle(false, EventResetMode.AutoReset, DeviceStatusEventName); }
        catch { }
    }

    private void Emit(String operation, Int32 pid, ClientExitResult result = null)
    {
        try { record(new ClientLifetimeEvent(operation, pid, result)); }
        catch { }
    }

    // A dead device PID may be reused quickly. Forget its pairing signal when
    // that process exits so a future PID cannot inherit a false success.
    private static Boolean TakeConnected(Int32 pid)
    {
        lock (ConnectionGate)
        {
            Boolean connected = ConnectedPids.Remove(pid);
            AgentErrors.Remove(pid);
            AgentErrorCodes.Remove(pid);
            return connected;
        }
    }

    internal static void MarkConnected(Int32 pid)
    {
        if (pid <= 0) return;
        lock (ConnectionGate) { ConnectedPids.Add(pid); }
        SignalDeviceStatus();
    }

    internal static void RecordAgentError(Int32 pid, String code)
    {
        if (pid <= 0 || code == null) return;
        lock (ConnectionGate)
        {
            AgentErrors.Add(pid);
            AgentErrorCodes[pid] = code;
        }
    }

    internal static String AgentErrorCode(Int32 pid)
    {
        String code;
        lock (ConnectionGate)
            return AgentErrorCodes.TryGetValue(pid, out code) ? code : null;
    }

    private void RaiseChanged() { try { var changed = Changed; if (changed != null) changed(); } catch { } }
    private void RaiseShellExited() { try { var exited = ShellExited; if (exited != null) exited(); } catch { } }
    private static String DeviceStatusEventName { get { return RemoteUpdate.DeviceStatusEventName; } }

    internal static void SignalDeviceStatus()
    {
        try
        {
            using (EventWaitHandle ready = new EventWaitHandle(false, EventResetMode.AutoReset, DeviceStatusEventName)) { ready.Set(); }
        }
        catch { }
    }

    // Queue exit handling on a thread pool thread so the process watcher is
    // never blocked by the dispatcher.
    private void QueueExit(Process process)
    {
        var action = new Action(delegate { HandleExit(process); });
        ThreadPool.QueueUserWorkItem(delegate
        {
            try { dispatch(action); } catch { action(); }
        });
    }
    private void Watch(Process process) { process.EnableRaisingEvents = true; process.Exited += delegate { QueueExit(process); }; if (process.HasExited) QueueExit(process); }

    public Boolean DeviceRunning { get { Boolean entered = false;
        try { Monitor.Enter(exitGate, ref entered);
            return device != null && !device.HasExited; }
        finally { if (entered) Monitor.Exit(exitGate); } } }
    public Boolean ShellRunning { get { Boolean entered = false;
        try { Monitor.Enter(exitGate, ref entered);
            return shell != null && !shell.HasExited; }
        finally { if (entered) Monitor.Exit(exitGate); } } }

    public void PreventRestartForUpdate() { Boolean entered = false;
        try { Monitor.Enter(exitGate, ref entered); explicitStop = true; restart = null; }
        finally { if (entered) Monitor.Exit(exitGate); } }
    public void StartDevice(Func<Process> start)
    {
        if (start == null) throw new ArgumentNullException("start");
        StartDevice(delegate(String ignored) { return start(); }, "user");
    }

    public void StartDevice(Func<String, Process> start, String startKind)
    {
        if (start == null) throw new ArgumentNullException("start");
        if (startKind != "user" && startKind != "automatic")
            throw new ArgumentOutOfRangeException("startKind");
        Boolean entered = false;
        try { Monitor.Enter(exitGate, ref entered);
        if (disposed) throw new ObjectDisposedException("DeviceLifetime");
        if (DeviceRunning) throw new InvalidOperationException();
        if (device != null) device.Dispose();
        restart = start; explicitStop = false; LastDeviceExit = null;
        StartDeviceProcess(start, startKind);
        }
        finally { if (entered) Monitor.Exit(exitGate); }
    }

    private void StartDeviceProcess(Func<String, Process> start, String startKind)
    {
        device = start(startKind); Watch(device);
        Emit("device_started", device.Id);
        SignalDeviceStatus();
        RaiseChanged();
    }

    // The already-running check and the start are one serialized operation,
    // so a second start cannot interleave.
    public Dictionary<String, Object> StartDeviceForUser(Func<Process> start)
    {
        if (start == null) throw new ArgumentNullException("start");
        return StartDeviceForUser(delegate(String ignored) { return start(); });
    }

    public Dictionary<String, Object> StartDeviceForUser(Func<String, Process> start)
    {
        Boolean entered = false;
        try
        {
            Monitor.Enter(exitGate, ref entered);
            if (DeviceRunning)
                return new Dictionary<String, Object> { { "device", "already_running" }, { "reason", null } };
            try
            {
                StartDevice(start, "user");
                return new Dictionary<String, Object> { { "device", "started" }, { "reason", null } };
            }
            catch (DeviceAuthorizationRequiredException)
            {
                return new Dictionary<String, Object> { { "device", "unavailable" }, { "reason", "device_authorization_required" } };
            }
            catch (Exception ex)
            {
                String reason = ex.GetType().Name == "SessionLoginRequiredException" ? "login_required" : "device_start_failed";
                return new Dictionary<String, Object> { { "device", "unavailable" }, { "reason", reason } };
            }
        }
        finally { if (entered) Monitor.Exit(exitGate); }
    }

    public void OpenShell(Func<Process> start)
    {
        IntPtr toRaise = IntPtr.Zero; UInt32 targetPid = 0;
        Boolean entered = false;
        try { Monitor.Enter(exitGate, ref entered);
        if (ShellRunning) {
            toRaise = ChatWindow(shell); targetPid = (UInt32)shell.Id;
        } else {
            if (shell != null) { try { shell.Dispose(); } catch { } shell = null; }
            shell = start(); Watch(shell); LastShellExit = null;
            Emit("shell_started", shell.Id);
            RaiseChanged();
            return;
        }
        }
        finally { if (entered) Monitor.Exit(exitGate); }
        if (toRaise != IntPtr.Zero) RunningClient.WakeChatWindow(toRaise, targetPid);
    }

    private static IntPtr ChatWindow(Process process)
    {
        return RunningClient.FindChatForProcess((UInt32)process.Id);
    }

    private void HandleExit(Process process)
    {
        lock (exitGate)
        {
            if (disposed || (!Object.ReferenceEquals(process, shell) && !Object.ReferenceEquals(process, device))) return;
            Int32 pid = process.Id, exit = 0;
            try { exit = process.ExitCode; } catch { }
            if (Object.ReferenceEquals(process, shell)) {
                if (LastShellExit == null || !LastShellExit.Forced) LastShellExit = new ClientExitResult(true, false, exit, null);
                shell.Dispose(); shell = null;
                Emit("shell_exited", pid, LastShellExit);
                RaiseShellExited();
                RaiseChanged(); return;
            }
            if (!Object.ReferenceEquals(process, device)) return;
            String agentCode = AgentErrorCode(pid);
            Boolean hadConnection = TakeConnected(pid); String failureReason = null;
            if (exit == 23) { try { if (deviceFailureReason != null) failureReason = deviceFailureReason(pid); } catch { }
                if (String.IsNullOrEmpty(failureReason)) failureReason = "link_refused";
            }
            else if (exit == 0) { try { if (deviceFailureReason != null) failureReason = deviceFailureReason(pid); } catch { }
                if (failureReason != "stop_hotkey") failureReason = null;
            }
            else if (!hadConnection) failureReason = String.IsNullOrEmpty(agentCode) ? "device_agent_failed_before_connection" : agentCode;
            LastDeviceExit = new ClientExitResult(true, false, exit, failureReason);
            Emit(exit == 23 ? "device_refused" : "device_exited", pid, LastDeviceExit);
            device.Dispose(); device = null;
            if (exit == 0 || explicitStop)
            { explicitStop = true; restart = null; }
            else if (exit == 23)
            { explicitStop = true; restart = null;
                Emit("device_restart_refused", pid, LastDeviceExit);
            }
            else if (hadConnection && restart != null)
            { Func<String, Process> retry = restart;
                // Only a completed device pairing earns the automatic retry.
                try { StartDeviceProcess(retry, "automatic");
                    Emit("device_restarted_after_connection", device != null ? device.Id : 0);
                } catch { explicitStop = true; restart = null;
                    LastDeviceExit = new ClientExitResult(false, false, null, "device_restart_failed");
                    Emit("device_restart_failed", 0, LastDeviceExit);
                } }
            else { explicitStop = true; restart = null;
                Emit("device_failed_before_connection", pid, LastDeviceExit);
            }
            SignalDeviceStatus();
            RaiseChanged();
        }
    }

    // Reports whether the device runs, or the reason of its last exit.
    public Dictionary<String, Object> DeviceStatus()
    {
        Boolean entered = false;
        try { Monitor.Enter(exitGate, ref entered);
            return DeviceRunning ? new Dictionary<String, Object> { { "device", "running" }, { "reason", null } } :
                new Dictionary<String, Object> { { "device", "stopped" }, { "reason", LastDeviceExit == null ? null : LastDeviceExit.Reason } };
        }
        finally { if (entered) Monitor.Exit(exitGate); }
    }
    public Boolean StopDevice()
    {
        return StopDeviceDetailed().Terminated;
    }

    public ClientExitResult StopDeviceDetailed()
    {
        Boolean entered = false;
        try { Monitor.Enter(exitGate, ref entered);
        explicitStop = true; restart = null;
        if (!DeviceRunning) { ClientExitResult already = LastDeviceExit ?? new ClientExitResult(true, false, device != null ? device.ExitCode : (Int32?)null, null);
            LastDeviceExit = already;
            Emit("device_stop_settled", device != null ? device.Id : 0, already);
            return already; }
        Process running = device; Int32 pid = running.Id;
        try { running.StandardInput.WriteLine(); running.StandardInput.WriteLine("stop");
            running.StandardInput.Flush(); } catch { }
        try {
            if (!running.WaitForExit(10000)) {
                // Force the process down when graceful shutdown has hung.
                try { running.Kill(); } catch { }
                running.WaitForExit(5000);
                LastDeviceExit = new ClientExitResult(running.HasExited, true, running.HasExited ? (Int32?)running.ExitCode : null,
                    "device_stop_timeout_forced");
            } else LastDeviceExit = new ClientExitResult(true, false, running.ExitCode, null);
        } catch { Boolean exited = false; Int32? code = null;
            try { exited = running.HasExited; if (exited) code = running.ExitCode; } catch { }
            LastDeviceExit = new ClientExitResult(exited, false, code, null); }
        Emit("device_stop_settled", pid, LastDeviceExit);
        return LastDeviceExit;
        } finally { if (entered) Monitor.Exit(exitGate); }
    }
    public ClientExitResult StopDeviceForUpdate()
    {
        Boolean locked = false;
        try {
            Monitor.Enter(exitGate, ref locked);
            explicitStop = true; restart = null;
            if (!DeviceRunning) {
                ClientExitResult already = LastDeviceExit != null && LastDeviceExit.Normal
                    ? LastDeviceExit : new ClientExitResult(true, false, 0, null);
                LastDeviceExit = already;
                Emit("device_stop_settled", device != null ? device.Id : 0, already);
                return already;
            }
            Int32 pid = device.Id;
            try { device.StandardInput.WriteLine(); device.StandardInput.WriteLine("stop"); device.StandardInput.Flush(); }
            catch { return new ClientExitResult(false, false, null, null); }
            // Wait without a deadline; this path never force-kills the device.
            try { device.WaitForExit(); LastDeviceExit = new ClientExitResult(true, false, device.ExitCode, null); Emit("device_stop_settled", pid, LastDeviceExit); return LastDeviceExit; }
            catch { return new ClientExitResult(false, false, null, null); }
        } finally { if (locked) Monitor.Exit(exitGate); }
    }
    public Boolean IsChatVisible() { Boolean locked = false;
        try { Monitor.Enter(exitGate, ref locked);
            if (!ShellRunning) return false;
            try { IntPtr chat = ChatWindow(shell);
                return chat != IntPtr.Zero && IsWindowVisible(chat);
            } catch { return false; }
        } finally { if (locked) Monitor.Exit(exitGate); } }
    public Boolean StopShell()
    {
        return StopShellDetailed().Terminated;
    }

    public ClientExitResult StopShellDetailed()
    {
        Boolean entered = false;
        try { Monitor.Enter(exitGate, ref entered);
        if (!ShellRunning) { ClientExitResult already = LastShellExit ?? new ClientExitResult(true, false, shell != null ? shell.ExitCode : (Int32?)null, null);
            LastShellExit = already;
            Emit("shell_stop_settled", shell != null ? shell.Id : 0, already);
            return already; }
        Process running = shell; Int32 pid = running.Id; Boolean forced = false;
        try {
            IntPtr chat = ChatWindow(running);
            // Prefer a window-owned graceful shutdown, else post WM_QUIT.
            Boolean posted = false;
            if (chat != IntPtr.Zero) {
                UInt32 gracefulQuit = RegisterWindowMessage("TallatixShellGracefulQuit");
                if (gracefulQuit != 0U) posted = PostMessage(chat, gracefulQuit, UIntPtr.Zero, IntPtr.Zero);
            }
            if (!posted) {
                UInt32 windowPid;
                UInt32 owner = chat != IntPtr.Zero ? GetWindowThreadProcessId(chat, out windowPid) : (UInt32)running.Threads[0].Id;
                PostThreadMessage(owner, 0x0012U, UIntPtr.Zero, IntPtr.Zero);
            }
            if (running.WaitForExit(5000)) { LastShellExit = new ClientExitResult(true, false, running.ExitCode, null);
                Emit("shell_stop_settled", pid, LastShellExit);
                return LastShellExit; }
            forced = true;
            Emit("shell_force_requested", pid);
            running.Kill();
            Boolean finished = running.WaitForExit(5000);
            LastShellExit = new ClientExitResult(finished, true, finished ? (Int32?)running.ExitCode : null, null);
        } catch { Boolean exited = false; Int32? code = null;
            try { exited = running.HasExited; if (exited) code = running.ExitCode; } catch { }
            LastShellExit = new ClientExitResult(exited, forced, code, null); }
        Emit("shell_stop_settled", pid, LastShellExit);
        return LastShellExit;
        } finally { if (entered) Monitor.Exit(exitGate); }
    }

    public ClientExitResult StopShellForUpdate()
    {
        Boolean locked = false;
        try {
            Monitor.Enter(exitGate, ref locked);
            if (!ShellRunning) {
                ClientExitResult already = LastShellExit != null && LastShellExit.Normal
                    ? LastShellExit : new ClientExitResult(true, false, 0, null);
                LastShellExit = already;
                Emit("shell_stop_settled", shell != null ? shell.Id : 0, already);
                return already;
            }
            Int32 pid = shell.Id;
            try {
                IntPtr chat = ChatWindow(shell);
                Boolean posted = false;
                if (chat != IntPtr.Zero) {
                    UInt32 gracefulQuit = RegisterWindowMessage("TallatixShellGracefulQuit");
                    if (gracefulQuit != 0U) posted = PostMessage(chat, gracefulQuit, UIntPtr.Zero, IntPtr.Zero);
                }
                if (!posted) {
                    UInt32 windowPid;
                    UInt32 owner = chat != IntPtr.Zero ? GetWindowThreadProcessId(chat, out windowPid) : (UInt32)shell.Threads[0].Id;
                    posted = PostThreadMessage(owner, 0x0012U, UIntPtr.Zero, IntPtr.Zero);
                }
                if (!posted) return new ClientExitResult(false, false, null, null);
                // Never force-kill this updater path.
                if (!shell.WaitForExit(15000))
                    return new ClientExitResult(false, false, null, "update_shell_shutdown_timeout");
                LastShellExit = new ClientExitResult(true, false, shell.ExitCode, null);
                Emit("shell_stop_settled", pid, LastShellExit);
                return LastShellExit;
            } catch { return new ClientExitResult(false, false, null, null); }
        } finally { if (locked) Monitor.Exit(exitGate); }
    }
    public void Dispose()
    {
        Boolean entered = false;
        try { Monitor.Enter(exitGate, ref entered);
        if (disposed) return;
        disposed = true; restart = null;
        if (shell != null) shell.Dispose();
        if (device != null) device.Dispose();
        if (deviceStatusSignal != null) { try { deviceStatusSignal.Dispose(); } catch { } }
        } finally { if (entered) Monitor.Exit(exitGate); }
    }
}
