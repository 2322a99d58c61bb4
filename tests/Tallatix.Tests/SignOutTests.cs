using System.IO;
using Xunit;

[Collection("services")]
public class SignOutTests
{
    [Fact]
    public void Logout_saves_logged_out_and_revokes_at_both_services()
    {
        var profile = Native.Profile;
        using (new StandIns()) {
            string path;
            var coordinator = Native.Enrolled(profile, out path);
            var before = Native.Load(path);
            using (var pipe = Native.Pipe(profile, coordinator)) {
                var reply = pipe.Handle("logout", -1, false);
                Assert.Equal("logged_out", reply["status"]);
                Assert.Equal(false, reply["remote_revocation_pending"]);
            }
            var after = Native.Load(path);
            Assert.Equal("logged_out", after["auth_state"]);
            Assert.False(after.ContainsKey("email_auth"));
            Assert.Throws<SessionLoginRequiredException>(() => Launcher.Api(profile.Endpoint, "/v1/control/me", (string)before["user_token"], null));
            Assert.Throws<SessionLoginRequiredException>(() => EmailLogin.Refresh(profile, before));
        }
    }

    [Fact]
    public void Logout_with_the_services_down_reports_pending_revocation()
    {
        var profile = Native.Profile;
        string path;
        NativeSessionCoordinator coordinator;
        using (new StandIns()) coordinator = Native.Enrolled(profile, out path);
        using (var pipe = Native.Pipe(profile, coordinator)) {
            var reply = pipe.Handle("logout", -1, false);
            Assert.Equal("logged_out", reply["status"]);
            Assert.Equal(true, reply["remote_revocation_pending"]);
        }
        Assert.Equal("logged_out", Native.Load(path)["auth_state"]);
    }
}
