using System;
using System.Threading;
internal sealed class BackgroundUpdateTrigger : IDisposable
{
    private readonly Action trigger;
    private readonly object gate = new object();
    private int busy;
    private bool disposed;
    public BackgroundUpdateTrigger(Action trigger)
    {
        this.trigger = trigger;
    }
    public void Trigger()
    {
        lock (gate) if (disposed) return;
        ThreadPool.QueueUserWorkItem(delegate { RunCore(); });
    }
    private void RunCore()
    {
        if (Interlocked.CompareExchange(ref busy, 1, 0) != 0) return;
        try
        {
            lock (gate) if (disposed) return;
            trigger();
        }
        catch { }
        finally { Interlocked.Exchange(ref busy, 0); }
    }
    public void Dispose()
    {
        lock (gate) disposed = true;
    }
}
