using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

[Collection("services")]
public class SignInTests
{
    [Fact]
    public void Shipped_profile_loads_with_the_launcher_pin_and_a_changed_byte_is_refused()
    {
        var profile = Native.Profile;
        Assert.Equal("https://localhost:18443/oidc", profile.Issuer);
        Assert.Equal("logto", profile.Provider);
        byte[] bytes = File.ReadAllBytes(Native.ProfilePath);
        bytes[bytes.Length - 3] ^= 1;
        string changed = Path.Combine(Programs.TemporaryFolder(), "native-login.json");
        File.WriteAllBytes(changed, bytes);
        Assert.Throws<InvalidDataException>(() => EmailLogin.LoadPinnedProfile(changed, BuildInfo.NativeOidcProfileSha256));
    }

    [Fact]
    public void Login_through_the_pipe_stops_at_the_browser_after_discovery()
    {
        var profile = Native.Profile;
        string path = Path.Combine(Programs.TemporaryFolder(), "enrollment.dpapi");
        var pending = Launcher.CreatePendingEnrollment(profile);
        using (new StandIns())
        using (var pipe = Native.Pipe(profile, Native.Coordinator(profile, path, pending))) {
            var error = Assert.ThrowsAny<Exception>(() => pipe.Handle("login", -1, false));
            var reply = NativeFeedback.Reply(error, "login");
            Assert.Equal("temporarily_unavailable", reply["status"]);
            Assert.Equal("browser_open_failed", ((Dictionary<string, object>)reply["error"])["code"]);
        }
    }

    [Fact]
    public void Callback_refuses_a_wrong_state_then_signs_in_and_saves_the_account()
    {
        var profile = Native.Profile;
        string path = Path.Combine(Programs.TemporaryFolder(), "enrollment.dpapi");
        var pending = Launcher.CreatePendingEnrollment(profile);
        using (new StandIns()) {
            var statuses = new List<int>();
            var login = Native.LoginAfterBrowser(profile, location => location.Replace("state=", "state=x"), statuses);
            System.Threading.SpinWait.SpinUntil(() => { lock (statuses) return statuses.Count == 2; }, 5000);
            Assert.Equal(new[] { 400, 200 }, statuses);
            Assert.Equal("app", login["context"]);
            Assert.Equal(1, Convert.ToInt32(login["generation"]));
            var reply = Native.SignIn(profile, Native.Coordinator(profile, path, pending));
            Assert.Equal("ready", reply["status"]);
            Assert.Equal(true, reply["device_authorization_required"]);
            var saved = Native.Load(path);
            Assert.Equal("active", saved["auth_state"]);
            Assert.StartsWith("user-", (string)saved["user_id"]);
            Assert.Equal(profile.Issuer, ((Dictionary<string, object>)saved["email_auth"])["issuer"]);
        }
    }

    [Fact]
    public void Denied_sign_in_is_cancelled()
    {
        using (new StandIns("--refuse-login")) {
            var error = Assert.Throws<OperationCanceledException>(() => Native.LoginAfterBrowser(Native.Profile));
            Assert.Equal("login_cancelled", NativeFeedback.Error(NativeFeedback.At("callback", error), "login")["code"]);
        }
    }
}
