using System;
using System.Net;
using System.Net.Sockets;

// Requests go through the system proxy when it is reachable. The first request
// uses the resolved proxy; only a request that was never sent is replayed once
// over the other route.
internal static class ResilientHttp
{
    internal static bool ProxyReachable(Uri proxyUri)
    {
        if (proxyUri == null || String.IsNullOrEmpty(proxyUri.Host) || proxyUri.Port <= 0) return false;
        IPAddress literal;
        // Loopback proxies get a tighter connect budget than remote ones.
        Boolean localProxy = String.Equals(proxyUri.Host, "localhost", StringComparison.OrdinalIgnoreCase) ||
            (IPAddress.TryParse(proxyUri.Host, out literal) && IPAddress.IsLoopback(literal));
        Int32 connectBudgetMs = localProxy ? 300 : 1200;
        try
        {
            using (TcpClient probe = new TcpClient())
            {
                IAsyncResult connecting = probe.BeginConnect(proxyUri.Host, proxyUri.Port, null, null);
                try
                {
                    // Do not call EndConnect after a timeout: the unavoidable
                    // thread-pool callback may then touch a disposed socket.
                    if (!connecting.AsyncWaitHandle.WaitOne(connectBudgetMs) || !probe.Connected) return false;
                    probe.EndConnect(connecting);
                    return true;
                }
                finally
                {
                    try { connecting.AsyncWaitHandle.Close(); } catch { }
                }
            }
        }
        catch
        {
            return false; // Immediate refusal or DNS/network failure.
        }
    }

    internal static IWebProxy ResolveProxy(Uri target)
    {
        try
        {
            IWebProxy p = WebRequest.GetSystemWebProxy();
            if (p == null || p.IsBypassed(target)) return null;
            Uri endpoint = p.GetProxy(target);
            if (endpoint == null || endpoint == target) return null;
            if (!String.Equals(endpoint.Scheme, "http", StringComparison.OrdinalIgnoreCase) &&
                !String.Equals(endpoint.Scheme, "https", StringComparison.OrdinalIgnoreCase)) return null;
            if (!ProxyReachable(endpoint)) return null;
            return new WebProxy(endpoint) { UseDefaultCredentials = true };
        }
        catch { return null; }
    }

    private static void FlushServicePoints(Uri target, IWebProxy proxy)
    {
        try { ServicePointManager.FindServicePoint(target).CloseConnectionGroup(null); } catch { }
        if (proxy != null)
            try { ServicePointManager.FindServicePoint(target, proxy).CloseConnectionGroup(null); } catch { }
    }

    // A replay happens only when the request was never sent.
    internal static HttpWebResponse SendWithFallback(Uri target,
        Func<IWebProxy, Boolean, HttpWebResponse> sendOnce)
    {
        IWebProxy proxy = ResolveProxy(target);
        try { return sendOnce(proxy, false); }
        catch (WebException ex)
        {
            if (!NativeSessionCoordinator.NotSent(ex)) throw;
            FlushServicePoints(target, proxy);
            if (proxy != null) return sendOnce(null, true); // proxy -> direct
            IWebProxy fallbackProxy = ResolveProxy(target); // direct -> proxy
            if (fallbackProxy == null) throw;
            return sendOnce(fallbackProxy, true);
        }
    }
}
