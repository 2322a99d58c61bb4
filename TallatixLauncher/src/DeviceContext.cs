using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Drawing;
using System.Windows.Forms;

internal sealed class DeviceContext : ApplicationContext
{
    private readonly DeviceLifetime lifetime;
    private readonly Func<Process> open;
    private readonly Control dispatcher = new Control();
    private readonly NotifyIcon tray;
    private readonly ToolStripMenuItem stop, exit, cancelUpdate;
    private readonly Func<bool> updateRequired;
    private readonly Action onTaskBecameIdle;
    private readonly EventWaitHandle updateRequest,
                                     updateInteractiveRequest,
                                     updateClosed,
                                     updateRefused,
                                     updateTaskBusy,
                                     updateNoticeChanged,
                                     shellNoticeChanged,
                                     deviceStatusChanged;
    private readonly Thread updateListener;
    private readonly ManualResetEvent updateListenerStop = new ManualResetEvent(false);
    private Func<string, Process> pendingSignIn;
    private bool taskRunning;
    private bool stopping;
    private bool disposed;

    public DeviceContext(DeviceLifetime lifetime, Func<Process> open,
                         Func<string> checkUpdates = null, Action repairUpdate = null,
                         Func<bool> updateRequired = null,
                         Action onTaskBecameIdle = null,
                         bool deferInitialTray = false)
    {
        this.lifetime = lifetime;
        this.open = open;
        this.updateRequired = updateRequired;
        this.onTaskBecameIdle = onTaskBecameIdle;
        updateRequest = new EventWaitHandle(false, EventResetMode.AutoReset,
                                            RemoteUpdate.InstallRequestEventName);
        updateInteractiveRequest = new EventWaitHandle(false, EventResetMode.AutoReset,
                                                       RemoteUpdate.InstallInteractiveRequestEventName);
        updateClosed = new EventWaitHandle(false, EventResetMode.AutoReset,
                                           RemoteUpdate.InstallClosedEventName);
        updateRefused = new EventWaitHandle(false, EventResetMode.AutoReset,
                                            RemoteUpdate.InstallRefusedEventName);
        updateTaskBusy = new EventWaitHandle(false, EventResetMode.AutoReset,
                                             RemoteUpdate.InstallTaskBusyEventName);
        updateNoticeChanged = new EventWaitHandle(false, EventResetMode.AutoReset,
                                                  RemoteUpdate.TrayNoticeChangedEventName);
        shellNoticeChanged = new EventWaitHandle(false, EventResetMode.AutoReset,
                                                 RemoteUpdate.NoticeChangedEventName);
        deviceStatusChanged = new EventWaitHandle(false, EventResetMode.AutoReset,
                                                  RemoteUpdate.DeviceStatusEventName);
        // A WinForms control gives later non-UI threads an affinity-safe
        // message pump; ApplicationContext itself is not a control.
        _ = dispatcher.Handle;
        updateListener = new Thread(() => {
            var signals = new WaitHandle[] { updateRequest, updateInteractiveRequest,
                                             updateNoticeChanged, updateListenerStop };
            int signal;
            while ((signal = WaitHandle.WaitAny(signals)) != 3) {
                if (signal == 0) {
                    try {
                        dispatcher.BeginInvoke((Action)(() => StopForUpdate(false)));
                    } catch { try { updateRefused.Set(); } catch { } }
                } else if (signal == 1) {
                    try {
                        dispatcher.BeginInvoke((Action)(() => StopForUpdate(true)));
                    } catch { try { updateRefused.Set(); } catch { } }
                } else {
                    try { dispatcher.BeginInvoke((Action)RefreshTray); } catch { }
                }
            }
        });
        updateListener.IsBackground = true;
        updateListener.Start();
        var menu = new ContextMenuStrip();
        if (checkUpdates != null) {
            var check = new ToolStripMenuItem("检查更新");
            check.Click += delegate {
                string status = checkUpdates();
                RefreshTray();
                if (status == "disabled" || status == "blocked" ||
                    (status != null && status.StartsWith("failed", StringComparison.Ordinal)))
                    ShowUpdateNotice(status);
                else
                    ShowTrayBalloon(status);
            };
            menu.Items.Add(check);
        }
        cancelUpdate = new ToolStripMenuItem("取消更新");
        cancelUpdate.Enabled = false;
        cancelUpdate.Click += delegate {
            string status = RemoteUpdate.Cancel();
            RefreshTray();
            ShowTrayBalloon(status);
        };
        menu.Items.Add(cancelUpdate);
        if (repairUpdate != null) {
            var repair = new ToolStripMenuItem("修复上次更新");
            repair.Click += delegate { repairUpdate(); };
            menu.Items.Add(repair);
        }
        menu.Items.Add("打开或重新打开聊天", null,
                       delegate { OpenShell(); });
        stop = new ToolStripMenuItem("停止设备连接（保留聊天窗口）");
        exit = new ToolStripMenuItem("退出启程（停止设备和聊天窗口）");
        stop.Click += async delegate { await Stop(false); };
        exit.Click += async delegate { await Stop(true); };
        menu.Items.Add(stop);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(exit);
        tray = new NotifyIcon {
            Icon = LauncherIcon.Load(),
            Text = "启程设备连接",
            ContextMenuStrip = menu,
            Visible = false
        };
        tray.DoubleClick += delegate { OpenShell(); };
        lifetime.Changed += LifetimeChanged;
        if (!deferInitialTray) RefreshTray();
    }

    internal bool TrayVisible { get { return tray.Visible; } }

    internal void Post(Action action)
    {
        if (disposed) return;
        try { dispatcher.BeginInvoke(action); } catch { }
    }

    public void SetTaskRunning(bool running)
    {
        Post(delegate {
            bool wasRunning = taskRunning;
            taskRunning = running;
            if (wasRunning && !running && !stopping && !disposed &&
                onTaskBecameIdle != null) {
                try { onTaskBecameIdle(); } catch { }
            }
        });
    }

    private void LifetimeChanged()
    { Post(RefreshTray); }

    private void RefreshTray()
    {
        if (disposed || stopping) return;
        bool visible = !lifetime.ShellRunning;
        if (tray.Visible != visible) tray.Visible = visible;
        bool missing = updateRequired != null && updateRequired();
        if (missing) lifetime.PreventRestartForUpdate();
        stop.Enabled = lifetime.DeviceRunning;
        cancelUpdate.Enabled = RemoteUpdate.IsCancellable;
        string notice = RemoteUpdate.NoticeTooltip;
        tray.Text = !string.IsNullOrEmpty(notice) ? notice :
                    missing ? "启程：需要更新" :
                    lifetime.DeviceRunning ? "启程设备已连接" : "启程设备已停止";
    }

    private string ResolveUpdateCopy(string status)
    {
        string reason = Launcher.RemoteUpdateReason(status);
        string copy = RemoteUpdate.NoticeStatus == status ? RemoteUpdate.NoticeText : null;
        if (string.IsNullOrEmpty(copy))
            copy = UpdateNotice.Text(status, RemoteUpdate.InstalledVersion,
                RemoteUpdate.NoticeStatus == status ? RemoteUpdate.NoticeVersion : null,
                reason);
        return copy;
    }

    private void ShowTrayBalloon(string status)
    {
        if (disposed || !tray.Visible) return;
        string copy = ResolveUpdateCopy(status);
        if (!string.IsNullOrEmpty(copy)) {
            try { tray.ShowBalloonTip(3000, "启程更新", copy, ToolTipIcon.Info); }
            catch { }
        }
    }

    private void ShowUpdateNotice(string status)
    {
        string copy = ResolveUpdateCopy(status);
        if (copy != null && !disposed) ClientDialog.Show(copy, "启程更新",
            MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private async void StopForUpdate(bool allowInterruptTask)
    {
        if (stopping || disposed) {
            try { updateRefused.Set(); } catch { }
            return;
        }
        if (!allowInterruptTask && taskRunning) {
            try { updateTaskBusy.Set(); } catch { }
            return;
        }
        stopping = true;
        stop.Enabled = false;
        exit.Enabled = false;
        bool forcedUpdate = updateRequired != null && updateRequired();
        bool chatWasOpen = lifetime.IsChatVisible();
        try { RemoteUpdate.SaveRelaunchUi(chatWasOpen, RemoteUpdate.NoticeVersion); }
        catch { }

        bool ready = await Task.Run(delegate {
            ClientExitResult deviceResult = lifetime.StopDeviceForUpdate();
            bool deviceReady = deviceResult.Terminated && !deviceResult.Forced &&
                               (deviceResult.Normal || forcedUpdate);
            if (!deviceReady) return false;
            ClientExitResult shellResult = lifetime.StopShellForUpdate();
            return shellResult.Normal;
        });
        if (!ready) {
            try { RemoteUpdate.ClearRelaunchUi(); } catch { }
            stopping = false;
            stop.Enabled = lifetime.DeviceRunning;
            exit.Enabled = true;
            RefreshTray();
            if (allowInterruptTask) {
                string oldVersion = UpdateNotice.VersionText(
                    RemoteUpdate.InstalledVersion, RemoteUpdate.NoticeVersion);
                ClientDialog.Show(oldVersion +
                    "；启程未能按正常流程完全关闭，本次没有安装更新。请检查设备和聊天窗口后再次检查更新。",
                    "启程更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            try { updateRefused.Set(); } catch { }
            return;
        }

        pendingSignIn = null;
        try { updateClosed.Set(); } catch { }
        ExitThread();
    }

    public void OpenShell()
    {
        if (stopping) return;
        try {
            lifetime.OpenShell(open);
        } catch (Exception ex) {
            var diagnostic = InstallerFailureLog.Write("chat-first-start", 1, ex);
            ClientDialog.Show("聊天窗口未能打开。请重新打开启程，并把诊断日志发给启程支持：" + diagnostic,
                "启程", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        } finally {
            RefreshTray();
        }
    }

    public void SignOut()
    {
        if (disposed) return;
        dispatcher.BeginInvoke((Action)async delegate {
            pendingSignIn = null;
            if (RemoteUpdate.IsCancellable) RemoteUpdate.Cancel();
            await Stop(false, false);
        });
    }

    public void SignIn(Func<string, Process> start)
    {
        if (disposed) return;
        dispatcher.BeginInvoke((Action)delegate {
            if (stopping) {
                pendingSignIn = start;
                return;
            }
            if (!lifetime.DeviceRunning) StartAfterSignIn(start);
        });
    }

    private void StartAfterSignIn(Func<string, Process> start)
    {
        try {
            lifetime.StartDevice(start, "user");
        } catch (DeviceAuthorizationRequiredException) {
        } catch {
            ClientDialog.Show("设备未能连接。若登记已到期或轮换结果未知，请正常退出客户端后从启动器重新登记；当前草稿保留。",
                "启程",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }

    private async Task Stop(bool entireClient, bool askBeforeInterrupt = true)
    {
        if (stopping) return;
        if (askBeforeInterrupt && taskRunning) {
            string action = entireClient ? "退出启程" : "停止设备连接";
            if (ClientDialog.Show("AI 正在执行任务，" + action +
                    "会中断它。要继续吗？", "启程",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning) != DialogResult.Yes) return;
        }
        if (entireClient && RemoteUpdate.IsCancellable) RemoteUpdate.Cancel();
        stopping = true;
        stop.Enabled = false;
        exit.Enabled = false;
        ClientExitResult deviceResult = await Task.Run(
            (Func<ClientExitResult>)lifetime.StopDeviceDetailed);
        ClientExitResult shellResult = null;
        bool stopped = deviceResult.Terminated;
        if (entireClient && stopped) {
            shellResult = await Task.Run(
                (Func<ClientExitResult>)lifetime.StopShellDetailed);
            stopped = shellResult.Terminated;
        }
        stopping = false;
        exit.Enabled = true;
        RefreshTray();
        if (!stopped) {
            ClientDialog.Show("无法确认客户端进程已退出。请保持此窗口打开，并检查设备连接状态。",
                "启程", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (deviceResult.Terminated) taskRunning = false;
        if (deviceResult.Forced || (shellResult != null && shellResult.Forced)) {
            ClientDialog.Show("客户端被强制结束。", "启程",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        if (entireClient) { pendingSignIn = null; ExitThread(); return; }
        if (pendingSignIn != null) {
            var start = pendingSignIn;
            pendingSignIn = null;
            if (!lifetime.DeviceRunning) StartAfterSignIn(start);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && !disposed) {
            if (RemoteUpdate.IsCancellable) RemoteUpdate.Cancel();
            disposed = true;
            updateListenerStop.Set();
            updateNoticeChanged.Dispose();
            shellNoticeChanged.Dispose();
            deviceStatusChanged.Dispose();
            dispatcher.Dispose();
            lifetime.Changed -= LifetimeChanged;
            tray.Visible = false;
            if (tray.ContextMenuStrip != null) tray.ContextMenuStrip.Dispose();
            tray.Dispose();
            updateRequest.Dispose();
            updateInteractiveRequest.Dispose();
            updateClosed.Dispose();
            updateRefused.Dispose();
            updateTaskBusy.Dispose();
            updateListenerStop.Dispose();
        }
        base.Dispose(disposing);
    }
}
