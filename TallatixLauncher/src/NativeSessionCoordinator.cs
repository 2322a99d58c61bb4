using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;

internal sealed class NativeSessionCoordinator {
    private readonly object gate = new object();
    private readonly object refreshGate = new object();
    private readonly Func<long> now;
    private readonly Action<Dictionary<string, object>> persist;
    private readonly Func<Dictionary<string, object>, Dictionary<string, object>> rotate;
    private readonly Func<Dictionary<string, object>, Dictionary<string, object>, Dictionary<string, object>> renew;
    private readonly Action<Dictionary<string, object>> revoke;
    private readonly Action preflight;
    private Dictionary<string, object> saved;
    private bool loginRequired;
    private long mutationEpoch;

    private static Dictionary<string, object> Copy(Dictionary<string, object> value) {
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        return serializer.Deserialize<Dictionary<string, object>>(serializer.Serialize(value));
    }

    private static string NewRotationNonce() {
        byte[] bytes = new byte[24];
        using (RandomNumberGenerator random = RandomNumberGenerator.Create()) {
            random.GetBytes(bytes);
        }
        return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
    }

    private static long Number(Dictionary<string, object> value, string key) {
        return value.ContainsKey(key) ? Convert.ToInt64(value[key]) : 0;
    }

    public NativeSessionCoordinator(Dictionary<string, object> state, Func<long> clock,
        Action<Dictionary<string, object>> save,
        Func<Dictionary<string, object>, Dictionary<string, object>> refresh,
        Func<Dictionary<string, object>, Dictionary<string, object>, Dictionary<string, object>> exchange,
        Action<Dictionary<string, object>> logout,
        Action discover = null) {
        saved = Copy(state);
        now = clock;
        persist = save;
        rotate = refresh;
        renew = exchange;
        revoke = logout;
        preflight = discover;
        loginRequired = saved.ContainsKey("idp_refresh_pending") ||
            (saved.ContainsKey("auth_state") && (string)saved["auth_state"] == "login_required");
    }

    public Dictionary<string, object> Snapshot() {
        lock (gate) return Copy(saved);
    }

    public long RenewalAt() {
        lock (gate) {
            if (loginRequired || !saved.ContainsKey("email_auth") ||
                saved.ContainsKey("auth_state") && (string)saved["auth_state"] == "logged_out") {
                return 0;
            }
            long expires = Number(saved, "user_expires_at");
            return expires > 0 ? Math.Max(1, expires - 60) : 0;
        }
    }

    private bool Pending() {
        return saved.ContainsKey("registration_pending") && Convert.ToBoolean(saved["registration_pending"]);
    }

    private bool AccountSaved() {
        object value;
        return saved.TryGetValue("user_id", out value) && value is string &&
            (string)value != "pending" && !string.IsNullOrWhiteSpace((string)value);
    }

    private Dictionary<string, object> Status(string status) {
        return new Dictionary<string, object>{
            { "status", status },
            { "generation", Number(saved, "generation") },
            { "expires_at", Number(saved, "user_expires_at") },
            { "account_saved", AccountSaved() }};
    }

    private Dictionary<string, object> Ready() {
        Dictionary<string, object> reply = Status("ready");
        reply["token"] = saved["user_token"];
        if (!Pending() && saved.ContainsKey("device_id")) reply["device_id"] = saved["device_id"];
        if (Pending()) reply["device_authorization_required"] = true;
        if (saved.ContainsKey("device_expires_at") &&
            (Number(saved, "device_expires_at") <= now() || saved.ContainsKey("device_rotation_pending"))) {
            reply["device_registration_required"] = true;
        }
        if (Launcher.DeviceUpdateRequired) reply["device_update_required"] = true;
        return reply;
    }

    private Dictionary<string, object> CurrentNonRefreshStatus() {
        if (saved.ContainsKey("auth_state") && (string)saved["auth_state"] == "logged_out") return Status("logged_out");
        if (loginRequired || !saved.ContainsKey("email_auth")) return Status("login_required");
        return Ready();
    }

    public Dictionary<string, object> Session(bool force, long knownGeneration) {
        bool discovered = false;
        if (preflight != null && NeedsDiscovery(force, knownGeneration)) {
            try { preflight(); discovered = true; } catch { lock (gate) return Status("temporarily_unavailable"); }
        }
        return SessionLocked(force, knownGeneration, discovered);
    }

    private bool NeedsDiscovery(bool force, long knownGeneration) {
        lock (gate) {
            try {
                if (saved.ContainsKey("auth_state") && (string)saved["auth_state"] == "logged_out") return false;
                if (loginRequired || !saved.ContainsKey("email_auth")) return false;
                if (Number(saved, "user_expires_at") > now() + 60 &&
                    (!force || knownGeneration != Number(saved, "generation"))) return false;
                return !saved.ContainsKey("renew_pending") || !Convert.ToBoolean(saved["renew_pending"]) ||
                    Number((Dictionary<string, object>)saved["email_auth"], "access_expires_at") <= now() + 30;
            } catch { return false; }
        }
    }

    private bool GrantFresh() {
        return !loginRequired && saved.ContainsKey("email_auth") &&
            (!saved.ContainsKey("auth_state") || (string)saved["auth_state"] != "logged_out") &&
            Number(saved, "user_expires_at") > now() + 60;
    }

    private Dictionary<string, object> SessionLocked(bool force, long knownGeneration, bool discovered) {
        lock (gate) {
            if (saved.ContainsKey("auth_state") && (string)saved["auth_state"] == "logged_out") return Status("logged_out");
            if (loginRequired || !saved.ContainsKey("email_auth")) return Status("login_required");
            if (Number(saved, "user_expires_at") > now() + 60 &&
                (!force || knownGeneration != Number(saved, "generation"))) return Ready();
        }
        bool ownsRefresh = false;
        try {
            Monitor.Enter(refreshGate, ref ownsRefresh);
            Dictionary<string, object> renewEmail = null;
            long epoch;
            Dictionary<string, object> current;
            lock (gate) {
                if (saved.ContainsKey("auth_state") && (string)saved["auth_state"] == "logged_out")
                    return Status("logged_out");
                if (loginRequired || !saved.ContainsKey("email_auth")) return Status("login_required");
                if (Number(saved, "user_expires_at") > now() + 60 &&
                    (!force || knownGeneration != Number(saved, "generation"))) return Ready();
                epoch = mutationEpoch;
                current = Copy(saved);
                if (current.ContainsKey("renew_pending") && Convert.ToBoolean(current["renew_pending"]) &&
                    Number((Dictionary<string, object>)current["email_auth"], "access_expires_at") > now() + 30) {
                    renewEmail = (Dictionary<string, object>)current["email_auth"];
                }
            }
            try {
                Dictionary<string, object> snapshot = current;
                Dictionary<string, object> emailAuth = renewEmail;
                if (emailAuth == null) {
                    if (preflight != null && !discovered) {
                        try { preflight(); } catch { lock (gate) return Status("temporarily_unavailable"); }
                    }
                    lock (gate) {
                        if (mutationEpoch != epoch) return CurrentNonRefreshStatus();
                        Dictionary<string, object> pending = Copy(saved);
                        pending["idp_refresh_pending"] = true;
                        try { persist(pending); } catch { loginRequired = true; return Status("login_required"); }
                        saved = Copy(pending);
                        snapshot = Copy(pending);
                    }
                    Dictionary<string, object> refreshed = null;
                    Exception failure = null;
                    try { refreshed = rotate(snapshot); } catch (Exception error) { failure = error; }
                    lock (gate) {
                        if (mutationEpoch != epoch) return CurrentNonRefreshStatus();
                        if (failure != null) {
                            if (!NotSent(failure)) return RequireLogin();
                            Dictionary<string, object> recovered = Copy(saved);
                            recovered.Remove("idp_refresh_pending");
                            try {
                                persist(recovered);
                                saved = recovered;
                            } catch { return RequireLogin(); }
                            return Status("temporarily_unavailable");
                        }
                        Dictionary<string, object> work = Copy(saved);
                        work["email_auth"] = refreshed; work["renew_pending"] = true;
                        work["renew_rotation_nonce"] = NewRotationNonce();
                        work.Remove("idp_refresh_pending");
                        try { persist(work); } catch { return RequireLogin(); }
                        saved = Copy(work);
                        snapshot = Copy(work); emailAuth = refreshed;
                    }
                }
                Dictionary<string, object> grant = renew(Copy(snapshot), emailAuth);
                lock (gate) {
                    if (mutationEpoch != epoch) return CurrentNonRefreshStatus();
                    if ((string)grant["context"] != "app" || (string)grant["role"] != "user" ||
                        (string)grant["family_id"] != (string)saved["family_id"] ||
                        Number(grant, "generation") != Number(saved, "generation") + 1 ||
                        Number(grant, "expires_at") <= now()) {
                        throw new SessionLoginRequiredException();
                    }
                    Dictionary<string, object> next = Copy(saved);
                    ApplyGrant(next, grant);
                    next.Remove("renew_pending");
                    next.Remove("renew_rotation_nonce");
                    persist(next); saved = next; return Ready();
                }
            } catch (ReleaseNotAvailableException releaseError) {
                return NativeFeedback.Reply(releaseError, "regional");
            } catch (SessionLoginRequiredException) {
                lock (gate) return mutationEpoch != epoch ? CurrentNonRefreshStatus() : RequireLogin();
            } catch (System.Security.Cryptography.CryptographicException) {
                lock (gate) return mutationEpoch != epoch ? CurrentNonRefreshStatus() : RequireLogin();
            } catch (InvalidDataException) {
                lock (gate) return mutationEpoch != epoch ? CurrentNonRefreshStatus() : RequireLogin();
            } catch { lock (gate) { return Status("temporarily_unavailable"); } }
        }
        finally {
            if (ownsRefresh) Monitor.Exit(refreshGate);
        }
    }

    internal static bool NotSent(Exception error) {
        for (Exception current = error; current != null; current = current.InnerException) {
            if (current is CaptivePortalException) return true;
            WebException web = current as WebException;
            if (web != null) {
                switch (web.Status) {
                    case WebExceptionStatus.NameResolutionFailure:
                    case WebExceptionStatus.ConnectFailure:
                    case WebExceptionStatus.ProxyNameResolutionFailure:
                    case WebExceptionStatus.TrustFailure:
                    case WebExceptionStatus.SecureChannelFailure:
                        return true;
                    case WebExceptionStatus.ProtocolError:
                        HttpWebResponse response = web.Response as HttpWebResponse;
                        if (response != null) {
                            int code = (int)response.StatusCode;
                            string contentType = (response.ContentType ?? "").ToLowerInvariant();
                            bool html = contentType.Contains("text/html") || contentType.Contains("application/xhtml");
                            if (code == 407 || code == 511 || (code >= 300 && code < 400) ||
                                (html && (code == 400 || code == 401 || code == 403 || code == 409))) {
                                return true;
                            }
                        }
                        return false;
                    case WebExceptionStatus.ConnectionClosed:
                    default:
                        return false;
                }
            }
        }
        return false;
    }

    private Dictionary<string, object> RequireLogin() {
        loginRequired = true;
        Dictionary<string, object> work = Copy(saved);
        work.Remove("user_token"); work["user_expires_at"] = 0L;
        work["auth_state"] = "login_required";
        try { persist(work); saved = work; } catch { }
        return Status("login_required");
    }

    internal static void ApplyGrant(Dictionary<string, object> state, Dictionary<string, object> grant) {
        state["user_token"] = grant["token"]; state["user_expires_at"] = grant["expires_at"];
        foreach (string key in new[] { "family_id", "generation", "family_expires_at" }) state[key] = grant[key];
    }

    public bool BeforeDeviceStart(Func<Dictionary<string, object>, Dictionary<string, object>> rotateDevice) {
        bool due;
        lock (gate) {
            due = saved.ContainsKey("device_expires_at") && Number(saved, "device_expires_at") > now() &&
                !saved.ContainsKey("device_rotation_pending") &&
                Number(saved, "device_expires_at") <= now() + 259200;
        }
        if (due) Session(false, -1);
        long epoch;
        Dictionary<string, object> snapshot;
        lock (gate) {
            if (!saved.ContainsKey("device_expires_at")) return true;
            if (Number(saved, "device_expires_at") <= now() || saved.ContainsKey("device_rotation_pending")) return false;
            if (Number(saved, "device_expires_at") > now() + 259200) return true;
            if (!GrantFresh()) return true;
            epoch = mutationEpoch;
            Dictionary<string, object> ready = Copy(saved);
            ready["device_rotation_pending"] = true;
            ready["device_rotation_nonce"] = NewRotationNonce();
            persist(ready); saved = Copy(ready);
            snapshot = Copy(ready);
        }
        try {
            Dictionary<string, object> reply = rotateDevice(snapshot);
            Dictionary<string, object> token = (Dictionary<string, object>)reply["token"];
            lock (gate) {
                if (mutationEpoch != epoch) return false;
                if ((string)reply["device_id"] != (string)saved["device_id"] ||
                    (string)token["role"] != "device" || Number(token, "expires_at") <= now()) {
                    throw new InvalidDataException();
                }
                Dictionary<string, object> next = Copy(saved);
                next["device_token"] = token["token"];
                next["device_expires_at"] = token["expires_at"];
                next.Remove("device_rotation_pending"); next.Remove("device_rotation_nonce"); persist(next); saved = next;
                return true;
            }
        } catch (Exception error) {
            lock (gate) {
                if (mutationEpoch == epoch && NotSent(error)) {
                    Dictionary<string, object> recovered = Copy(saved);
                    recovered.Remove("device_rotation_pending"); recovered.Remove("device_rotation_nonce");
                    try { persist(recovered); saved = Copy(recovered); } catch { }
                    return Number(saved, "device_expires_at") > now();
                }
            }
            return false;
        }
    }

    public Dictionary<string, object> SignIn(Func<Dictionary<string, object>, Dictionary<string, object>> login) {
        Dictionary<string, object> copy; long epoch;
        lock (gate) { copy = Copy(saved); epoch = mutationEpoch; }
        Dictionary<string, object> next = login(copy);
        next["auth_state"] = "active"; next.Remove("renew_pending"); next.Remove("renew_rotation_nonce");
        next.Remove("idp_refresh_pending");
        lock (gate) {
            if (mutationEpoch != epoch) throw new OperationCanceledException();
            NativeFeedback.Save(() => { persist(next); });
            saved = next; loginRequired = false; mutationEpoch++;
            return Ready();
        }
    }

    public Dictionary<string, object> AuthorizeDevice(
        Func<Dictionary<string, object>, Dictionary<string, object>> register) {
        Dictionary<string, object> status = Session(false, -1);
        Dictionary<string, object> copy; long epoch;
        lock (gate) {
            if ((string)status["status"] != "ready" || !Pending()) return status;
            copy = Copy(saved); epoch = mutationEpoch;
        }
        Dictionary<string, object> next = register(copy);
        lock (gate) {
            if (mutationEpoch != epoch) return CurrentNonRefreshStatus();
            NativeFeedback.Save(() => { persist(next); });
            saved = next; mutationEpoch++; return Ready();
        }
    }

    public Dictionary<string, object> RevokeDevice(
        Func<Dictionary<string, object>, Dictionary<string, object>> unregister) {
        bool pending;
        lock (gate) pending = Pending();
        if (pending) return Session(false, -1);
        if ((string)Session(false, -1)["status"] != "ready") throw new SessionLoginRequiredException();
        Dictionary<string, object> copy; long epoch; lock (gate) { copy = Copy(saved); epoch = mutationEpoch; }
        Dictionary<string, object> next = unregister(copy);
        lock (gate) {
            if (mutationEpoch != epoch) return CurrentNonRefreshStatus();
            NativeFeedback.Save(() => { persist(next); });
            saved = next; mutationEpoch++; return Ready();
        }
    }

    public void Reset(Dictionary<string, object> fresh) {
        Dictionary<string, object> old;
        lock (gate) {
            old = Copy(saved);
            NativeFeedback.Save(() => { persist(fresh); });
            saved = Copy(fresh);
            loginRequired = true;
            mutationEpoch++;
        }
        if (old.ContainsKey("email_auth")) { try { revoke(old); } catch { } }
        old.Clear();
    }

    public Dictionary<string, object> Logout() {
        Dictionary<string, object> old; Dictionary<string, object> status;
        lock (gate) {
            old = Copy(saved);
            Dictionary<string, object> next = Copy(saved);
            next.Remove("user_token"); next.Remove("email_auth"); next.Remove("renew_pending");
            next.Remove("renew_rotation_nonce"); next.Remove("idp_refresh_pending");
            next["auth_state"] = "logged_out"; next["user_expires_at"] = 0L;
            NativeFeedback.Save(() => { persist(next); });
            saved = next; loginRequired = true; mutationEpoch++; status = Status("logged_out");
        }
        bool remoteFailed = false;
        try { revoke(old); } catch { remoteFailed = true; }
        finally { old.Clear(); }
        status["remote_revocation_pending"] = remoteFailed;
        return status;
    }
}
