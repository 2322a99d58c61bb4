using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using Xunit;

/// <summary>
/// Starts stubs/services.py (identity provider and control plane stand-ins) at the addresses of
/// the shipped native-login.json, and stops it on Dispose. Its CA is trusted once through
/// cert-sync --user.
/// </summary>
internal sealed class StandIns : IDisposable
{
    static readonly string State = Path.Combine(Path.GetTempPath(), "tallatix-stand-ins");
    static bool trusted;
    readonly Process process;

    internal StandIns(params string[] flags)
    {
        string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stubs", "services.py");
        var info = new ProcessStartInfo("python3", "\"" + script + "\" --profile \"" + Native.ProfilePath + "\" --state \"" + State + "\" " + string.Join(" ", flags)) {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
        };
        process = Process.Start(info);
        Assert.Equal("ready", process.StandardOutput.ReadLine());
        if (!trusted) {
            using (var sync = Process.Start(new ProcessStartInfo("cert-sync", "--quiet --user \"" + Path.Combine(State, "ca.pem") + "\"") { UseShellExecute = false }))
                sync.WaitForExit();
            trusted = true;
        }
    }

    public void Dispose()
    {
        process.StandardInput.Close();
        if (!process.WaitForExit(10000)) process.Kill();
        process.Dispose();
    }
}

/// <summary>
/// The launcher's own pieces joined as Launcher.Main joins them, for tests that cannot run Main
/// past its session check under Mono.
/// </summary>
internal static class Native
{
    const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static;
    internal static string ProfilePath { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "native-login.json"); } }
    internal static NativeLoginProfile Profile { get { return EmailLogin.LoadPinnedProfile(ProfilePath, BuildInfo.NativeOidcProfileSha256); } }

    internal static object Call(Type type, string name, params object[] arguments)
    {
        try { return type.GetMethod(name, Private).Invoke(null, arguments); }
        catch (TargetInvocationException error) { throw error.InnerException; }
    }

    internal static void Save(string path, Dictionary<string, object> state) { Call(typeof(Launcher), "SaveEnrollment", path, state); }
    internal static Dictionary<string, object> Load(string path) { return (Dictionary<string, object>)Call(typeof(Launcher), "LoadEnrollment", path); }

    // The coordinator with the delegates Main gives it, persisting through SaveEnrollment;
    // duringRenewal stands for what the user does while the grant renewal is on its way.
    internal static NativeSessionCoordinator Coordinator(NativeLoginProfile profile, string path, Dictionary<string, object> data, Action duringRenewal = null)
    {
        return new NativeSessionCoordinator(data, EmailLogin.UnixNow, s => Save(path, s), s => EmailLogin.Refresh(profile, s),
            (s, a) => {
                if (duringRenewal != null) duringRenewal();
                var r = Launcher.Api(profile.Endpoint, "/v1/control/auth/renew", (string)s["user_token"],
                    Launcher.IdentityRenewBody(profile, a, Convert.ToInt64(s["generation"]), s.ContainsKey("renew_rotation_nonce") ? s["renew_rotation_nonce"] as string : null));
                Launcher.ValidateAppGrant(profile, r); return r;
            },
            s => EmailLogin.Revoke(profile, s), () => EmailLogin.Preflight(profile));
    }

    // The session pipe with the operations Main hands it; its listener cannot bind under Mono.
    internal static NativeSessionPipe Pipe(NativeLoginProfile profile, NativeSessionCoordinator coordinator)
    {
        string shell = Path.Combine(Programs.TemporaryFolder(), "aios-desktop-shell.exe");
        File.WriteAllText(shell, "shell");
        return new NativeSessionPipe(coordinator, shell,
            (s, m) => (Dictionary<string, object>)Call(typeof(Launcher), "LoginFromUi", profile, s, m),
            s => Launcher.RegisterDevice(profile, s), s => Launcher.UnregisterDevice(profile, s),
            () => Launcher.CreatePendingEnrollment(profile), Launcher.TriggerRemoteUpdate, Launcher.CancelRemoteUpdate);
    }

    // What the system browser does: follow the authorization redirect to the loopback callback.
    // Returns the callback's HTTP status.
    internal static int Browse(string authorization, Func<string, string> tamper = null)
    {
        var request = (HttpWebRequest)WebRequest.Create(authorization);
        request.AllowAutoRedirect = false;
        string location;
        using (var response = (HttpWebResponse)request.GetResponse()) location = response.Headers["Location"];
        try { using (var response = (HttpWebResponse)WebRequest.Create(tamper == null ? location : tamper(location)).GetResponse()) return (int)response.StatusCode; }
        catch (WebException error) { return error.Response == null ? 0 : (int)((HttpWebResponse)error.Response).StatusCode; }
    }

    // EmailLogin.Login after its browser step, through the same calls: the loopback callback, the
    // token request, the token checks and the exchange for an app grant.
    internal static Dictionary<string, object> LoginAfterBrowser(NativeLoginProfile profile, Func<string, string> tamperFirst = null, List<int> callbackStatuses = null)
    {
        var endpoints = (NativeOidcEndpoints)Call(typeof(EmailLogin), "Discover", profile, false);
        string state = Guid.NewGuid().ToString("N"), nonce = Guid.NewGuid().ToString("N"), verifier = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
        string uri = EmailLogin.AuthorizationUri(profile, endpoints, state, nonce, verifier);
        string code;
        using (var cancellation = new ManualResetEvent(false)) {
            var listener = EmailLogin.BindCallbackListener(profile.Redirect.Port, cancellation);
            int visits = 0;
            try {
                code = EmailLogin.WaitForCallback(listener, profile, state, cancellation,
                    () => {
                        var tamper = visits++ == 0 ? tamperFirst : null;
                        ThreadPool.QueueUserWorkItem(delegate { int status = Browse(uri, tamper); if (callbackStatuses != null) lock (callbackStatuses) callbackStatuses.Add(status); });
                    },
                    TimeSpan.FromSeconds(30));
            } finally { listener.Stop(); }
        }
        string form = "grant_type=authorization_code&client_id=" + Uri.EscapeDataString(profile.ClientId) +
            "&redirect_uri=" + Uri.EscapeDataString(profile.Redirect.AbsoluteUri) + "&code=" + Uri.EscapeDataString(code) +
            "&code_verifier=" + Uri.EscapeDataString(verifier) + "&resource=" + Uri.EscapeDataString(profile.Resource);
        var tokens = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
            (string)Call(typeof(EmailLogin), "Request", endpoints.Token, form));
        var local = (Dictionary<string, object>)Call(typeof(EmailLogin), "VerifiedTokens", tokens, profile, endpoints, nonce, null, null);
        var grant = Launcher.ExchangeEmailIdentity(profile, local);
        grant["email_auth"] = local;
        return grant;
    }

    // The signed-in state LoginFromUi builds for a pending enrollment, saved by coordinator.SignIn.
    internal static Dictionary<string, object> SignIn(NativeLoginProfile profile, NativeSessionCoordinator coordinator)
    {
        var login = LoginAfterBrowser(profile);
        var auth = (Dictionary<string, object>)login["email_auth"];
        var me = Launcher.Api(profile.Endpoint, "/v1/control/me", (string)login["token"], null);
        return coordinator.SignIn(saved => {
            var next = new Dictionary<string, object>(saved);
            next["tenant_id"] = (string)me["tenant_id"]; next["user_id"] = (string)me["id"]; next["identity_subject"] = auth["subject"];
            next["email_auth"] = auth; next["email_login"] = true; next["development"] = false;
            NativeSessionCoordinator.ApplyGrant(next, login); next["registration_pending"] = true;
            return next;
        });
    }

    // A fresh enrollment file, signed in; its device is still pending.
    internal static NativeSessionCoordinator SignedIn(NativeLoginProfile profile, out string path)
    {
        path = Path.Combine(Programs.TemporaryFolder(), "enrollment.dpapi");
        var pending = Launcher.CreatePendingEnrollment(profile);
        Save(path, pending);
        var coordinator = Coordinator(profile, path, pending);
        SignIn(profile, coordinator);
        return coordinator;
    }

    // A fresh enrollment file, signed in and with this device authorized through the pipe.
    internal static NativeSessionCoordinator Enrolled(NativeLoginProfile profile, out string path)
    {
        var coordinator = SignedIn(profile, out path);
        using (var pipe = Pipe(profile, coordinator))
            Assert.Equal("ready", pipe.Handle("authorize_device", -1, true)["status"]);
        return coordinator;
    }
}
