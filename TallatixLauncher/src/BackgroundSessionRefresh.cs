using System;
using System.Net.NetworkInformation;
using System.Threading;
using Microsoft.Win32;
internal sealed class BackgroundSessionRefresh : IDisposable
{
    private readonly Timer timer;
    private readonly Action refresh;
    private readonly Action onInitialCheckCompleted;
    private readonly Func<long> renewalAt;
    private readonly Func<long> clock;
    private readonly object gate = new object();
    private int busy;
    private int initialContinuationDone;
    private bool disposed;
    private bool armed;
    private bool attempted;
    private long armedFor;
    private long lastAttempted;
    public BackgroundSessionRefresh(Action refresh, Func<long> renewalAt, Func<long> clock,
        Action onInitialCheckCompleted = null)
    {
        this.refresh = refresh;
        this.renewalAt = renewalAt;
        this.clock = clock;
        this.onInitialCheckCompleted = onInitialCheckCompleted;
        timer = new Timer(Fire, null, Timeout.Infinite, Timeout.Infinite);
        SystemEvents.PowerModeChanged += PowerModeChanged;
        NetworkChange.NetworkAddressChanged += NetworkChanged;
        NetworkChange.NetworkAvailabilityChanged += NetworkAvailabilityChanged;
        bool deadlineAhead = false;
        lock (gate)
        {
            long renewal = renewalAt();
            if (renewal <= 0) Interlocked.Exchange(ref initialContinuationDone, 1);
            else if (renewal > clock()) deadlineAhead = true;
            RearmLocked(false);
        }
        if (deadlineAhead) ThreadPool.QueueUserWorkItem(delegate { CompleteInitialCheck(); });
    }
    internal bool IsArmed
    {
        get { lock (gate) return armed; }
    }
    internal long ArmedFor
    {
        get { lock (gate) return armedFor; }
    }
    private void PowerModeChanged(object sender, PowerModeChangedEventArgs value)
    {
        if (value.Mode == PowerModes.Resume) Rearm(true);
    }
    private void NetworkChanged(object sender, EventArgs value)
    {
        Rearm(true);
    }
    private void NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs value)
    {
        if (value.IsAvailable) Rearm(true);
    }
    public void Rearm(bool resetAttempt = false)
    {
        bool completeInitialCheck = false;
        lock (gate)
        {
            RearmLocked(resetAttempt);
            if (!disposed
                && armed
                && armedFor > clock()
                && onInitialCheckCompleted != null
                && Interlocked.CompareExchange(ref initialContinuationDone, 0, 0) == 0)
            {
                completeInitialCheck = true;
            }
        }
        if (completeInitialCheck)
        {
            ThreadPool.QueueUserWorkItem(delegate { CompleteInitialCheck(); });
        }
    }
    private void RearmLocked(bool resetAttempt)
    {
        if (disposed) return;
        if (resetAttempt) attempted = false;
        // Never publish a new deadline while a refresh is still running.
        if (Interlocked.CompareExchange(ref busy, 0, 0) != 0)
        {
            armed = false;
            timer.Change(Timeout.Infinite, Timeout.Infinite);
            return;
        }
        long renewal = renewalAt();
        if (renewal <= 0 || (attempted && lastAttempted == renewal))
        {
            armed = false;
            armedFor = 0;
            timer.Change(Timeout.Infinite, Timeout.Infinite);
            return;
        }
        long seconds = renewal - clock();
        int due = seconds <= 0 ? 0 : seconds > int.MaxValue / 1000L
            ? int.MaxValue : (int)(seconds * 1000L);
        armed = true;
        armedFor = renewal;
        timer.Change(due, Timeout.Infinite);
    }
    private void CompleteInitialCheck()
    {
        if (onInitialCheckCompleted == null ||
            Interlocked.Exchange(ref initialContinuationDone, 1) != 0) return;
        lock (gate)
        {
            if (disposed) return;
        }
        try { onInitialCheckCompleted(); } catch { }
    }
    private void Fire(object state)
    {
        bool completeInitialCheck = false;
        lock (gate)
        {
            if (disposed) return;
            armed = false;
            long renewal = renewalAt();
            if (renewal <= 0)
            {
                armedFor = 0;
                Interlocked.Exchange(ref initialContinuationDone, 1);
                return;
            }
            long seconds = renewal - clock();
            if (seconds > 0)
            {
                long due = seconds > int.MaxValue / 1000L
                    ? int.MaxValue : seconds * 1000L;
                armed = true;
                armedFor = renewal;
                timer.Change((int)due, Timeout.Infinite);
                completeInitialCheck = true;
            }
            else
            {
                if (attempted && lastAttempted == renewal) { armedFor = 0; return; }
                attempted = true;
                lastAttempted = renewal;
                if (Interlocked.CompareExchange(ref busy, 1, 0) != 0) return;
            }
        }
        if (completeInitialCheck)
        {
            CompleteInitialCheck();
            return;
        }
        try { refresh(); }
        catch { }
        finally
        {
            Interlocked.Exchange(ref busy, 0);
            lock (gate) RearmLocked(false);
        }
        CompleteInitialCheck();
    }
    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            armed = false;
            timer.Dispose();
        }
        SystemEvents.PowerModeChanged -= PowerModeChanged;
        NetworkChange.NetworkAddressChanged -= NetworkChanged;
        NetworkChange.NetworkAvailabilityChanged -= NetworkAvailabilityChanged;
    }
}
