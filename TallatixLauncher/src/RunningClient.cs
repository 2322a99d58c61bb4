using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

internal static class RunningClient
{
    internal const long WsCaption = 0x00C00000L;
    internal const long WsExToolWindow = 0x00000080L;
    internal const long WsExAppWindow = 0x00040000L;
    internal const string ShellWindowClass = "TallatixCloudCompanionV2";

    [StructLayout(LayoutKind.Sequential)]
    internal struct Candidate
    {
        public IntPtr Handle;
        public uint ProcessId;
        public long Style;
        public long ExtendedStyle;
        public bool Owned;
        public string ClassName;
    }

    private delegate bool WindowVisitor(IntPtr window, IntPtr parameter);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(WindowVisitor visitor, IntPtr parameter);
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(
        IntPtr window, out uint processId);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern IntPtr GetWindowLongPtr(IntPtr window, int index);
    [DllImport("user32.dll")]
    private static extern IntPtr GetWindow(IntPtr window, uint command);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(
        IntPtr window, StringBuilder className, int maxCount);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessage(string name);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessageTimeout(
        IntPtr window, uint message, UIntPtr wParam, IntPtr lParam,
        uint flags, uint timeout, out UIntPtr result);
    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(uint processId);
    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr window, int command);
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr window);

    internal static bool IsChatWindow(long style, long extended)
    {
        return (extended & WsExToolWindow) == 0 &&
               ((style & WsCaption) == WsCaption ||
                (extended & WsExAppWindow) == WsExAppWindow);
    }

    internal static IntPtr PickChat(
        IEnumerable<Candidate> windows, ICollection<uint> shells)
    {
        IntPtr legacy = IntPtr.Zero;
        foreach (Candidate candidate in windows)
        {
            if (!shells.Contains(candidate.ProcessId) || candidate.Owned ||
                !IsChatWindow(candidate.Style, candidate.ExtendedStyle)) continue;
            // The V2 class wins; an unnamed unowned window is the legacy fallback.
            if (string.Equals(
                    candidate.ClassName, ShellWindowClass,
                    StringComparison.Ordinal))
            {
                return candidate.Handle;
            }
            if (legacy == IntPtr.Zero &&
                string.IsNullOrEmpty(candidate.ClassName))
            {
                legacy = candidate.Handle;
            }
        }
        return legacy;
    }

    internal static IntPtr FindChatForProcess(uint pid)
    {
        if (pid == 0) return IntPtr.Zero;
        uint owner;
        return FindChatForProcesses(new HashSet<uint> { pid }, out owner);
    }

    internal static IntPtr FindChatForProcesses(
        ICollection<uint> shells, out uint ownerPid)
    {
        ownerPid = 0;
        if (shells == null || shells.Count == 0) return IntPtr.Zero;
        List<Candidate> windows = new List<Candidate>();
        EnumWindows(delegate(IntPtr window, IntPtr ignored) {
            uint owner;
            GetWindowThreadProcessId(window, out owner);
            if (!shells.Contains(owner)) return true;
            StringBuilder className = new StringBuilder(128);
            int length = GetClassName(window, className, className.Capacity);
            windows.Add(new Candidate {
                Handle = window,
                ProcessId = owner,
                Style = GetWindowLongPtr(window, -16).ToInt64(),
                ExtendedStyle = GetWindowLongPtr(window, -20).ToInt64(),
                Owned = GetWindow(window, 4) != IntPtr.Zero,
                ClassName = length > 0 ? className.ToString() : ""
            });
            return true;
        }, IntPtr.Zero);
        IntPtr chat = PickChat(windows, shells);
        if (chat != IntPtr.Zero) GetWindowThreadProcessId(chat, out ownerPid);
        return chat;
    }

    internal static void WakeChatWindow(IntPtr chat, uint ownerPid)
    {
        if (chat == IntPtr.Zero) return;
        if (ownerPid != 0) AllowSetForegroundWindow(ownerPid);
        const uint SmtoAbortIfHung = 0x0002;
        uint message = RegisterWindowMessage("TallatixShellWakeChat");
        UIntPtr result;
        if (message != 0 &&
            SendMessageTimeout(
                chat, message, UIntPtr.Zero, IntPtr.Zero,
                SmtoAbortIfHung, 1000, out result) != IntPtr.Zero &&
            result != UIntPtr.Zero)
        {
            return;
        }
        // Legacy compatibility for a shell whose wake handler is absent.
        ShowWindow(chat, 9);
        SetForegroundWindow(chat);
    }

    public static bool ActivateChat()
    {
        try
        {
            HashSet<uint> shells = new HashSet<uint>();
            foreach (Process shell in Process.GetProcessesByName("aios-desktop-shell"))
            {
                try { shells.Add((uint)shell.Id); }
                finally { shell.Dispose(); }
            }
            uint owner;
            IntPtr chat = FindChatForProcesses(shells, out owner);
            if (chat == IntPtr.Zero) return false;
            WakeChatWindow(chat, owner);
            return true;
        }
        catch { return false; }
    }
}
