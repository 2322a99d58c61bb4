using System;
using System.Collections.Generic;
using Xunit;

[Collection("services")]
public class SessionTests
{
    // A signed-in enrollment whose app grant ends within the renewal window, reopened as on start.
    static NativeSessionCoordinator Expiring(NativeLoginProfile profile, string path, Action duringRenewal = null)
    {
        var saved = Native.Load(path);
        saved["user_expires_at"] = EmailLogin.UnixNow() + 30;
        Native.Save(path, saved);
        return Native.Coordinator(profile, path, Native.Load(path), duringRenewal);
    }

    [Fact]
    public void Expiring_session_refreshes_at_the_identity_provider_and_renews_the_grant()
    {
        var profile = Native.Profile;
        using (new StandIns()) {
            string path;
            Native.SignedIn(profile, out path);
            var before = Native.Load(path);
            using (var pipe = Native.Pipe(profile, Expiring(profile, path))) {
                var reply = pipe.Handle("session", -1, false);
                Assert.Equal("ready", reply["status"]);
                Assert.Equal(2L, reply["generation"]);
            }
            var after = Native.Load(path);
            Assert.Equal(before["family_id"], after["family_id"]);
            Assert.NotEqual(before["user_token"], after["user_token"]);
            Assert.NotEqual(((Dictionary<string, object>)before["email_auth"])["refresh_token"], ((Dictionary<string, object>)after["email_auth"])["refresh_token"]);
            Assert.False(after.ContainsKey("renew_pending"));
        }
    }

    [Fact]
    public void Sign_out_while_the_grant_is_renewed_stays_signed_out()
    {
        var profile = Native.Profile;
        using (new StandIns()) {
            string path;
            Native.SignedIn(profile, out path);
            NativeSessionCoordinator coordinator = null;
            coordinator = Expiring(profile, path, () => coordinator.Logout());
            Assert.Equal("logged_out", coordinator.Session(false, -1)["status"]);
            Assert.Equal("logged_out", Native.Load(path)["auth_state"]);
        }
    }

    [Fact]
    public void Revoked_refresh_token_asks_for_sign_in()
    {
        var profile = Native.Profile;
        using (new StandIns()) {
            string path;
            Native.SignedIn(profile, out path);
            var auth = (Dictionary<string, object>)Native.Load(path)["email_auth"];
            var endpoints = (NativeOidcEndpoints)Native.Call(typeof(EmailLogin), "Discover", profile, false);
            Native.Call(typeof(EmailLogin), "Request", endpoints.Revocation, "client_id=" + profile.ClientId + "&token=" + Uri.EscapeDataString((string)auth["refresh_token"]));
            Assert.Equal("login_required", Expiring(profile, path).Session(false, -1)["status"]);
            Assert.Equal("login_required", Native.Load(path)["auth_state"]);
        }
    }

    [Fact]
    public void Unreachable_services_leave_the_session_temporarily_unavailable()
    {
        var profile = Native.Profile;
        string path;
        using (new StandIns()) Native.SignedIn(profile, out path);
        Assert.Equal("temporarily_unavailable", Expiring(profile, path).Session(false, -1)["status"]);
        Assert.Equal("active", Native.Load(path)["auth_state"]);
    }
}
