using System;
using System.Collections.Generic;
using System.Net;
using Xunit;

[Collection("services")]
public class DeviceRegistrationTests
{
    static Dictionary<string, object> Rotate(NativeLoginProfile profile, Dictionary<string, object> s)
    {
        return Launcher.Api(profile.Endpoint, "/v1/control/devices/" + Uri.EscapeDataString((string)s["device_id"]) + "/rotate", (string)s["user_token"], Launcher.DeviceRotateBody(s));
    }

    [Fact]
    public void Authorize_rotate_and_revoke_the_device()
    {
        var profile = Native.Profile;
        using (new StandIns()) {
            string path;
            Native.Enrolled(profile, out path);
            var registered = Native.Load(path);
            Assert.False(registered.ContainsKey("registration_pending"));
            Assert.StartsWith("device-", (string)registered["device_id"]);
            Assert.False(string.IsNullOrEmpty((string)registered["device_token"]));

            // A token within three days of its end is rotated before the agent starts.
            registered["device_expires_at"] = EmailLogin.UnixNow() + 3600;
            Native.Save(path, registered);
            var coordinator = Native.Coordinator(profile, path, Native.Load(path));
            Assert.True(coordinator.BeforeDeviceStart(s => Rotate(profile, s)));
            var rotated = Native.Load(path);
            Assert.NotEqual(registered["device_token"], rotated["device_token"]);
            Assert.True(Convert.ToInt64(rotated["device_expires_at"]) > EmailLogin.UnixNow() + 259200);
            Assert.False(rotated.ContainsKey("device_rotation_pending"));

            using (var pipe = Native.Pipe(profile, coordinator)) {
                var reply = pipe.Handle("revoke_device", -1, false);
                Assert.Equal(true, reply["device_authorization_required"]);
            }
            var revoked = Native.Load(path);
            Assert.Equal(registered["device_id"], revoked["replaced_device_id"]);
            Assert.StartsWith("pending-", (string)revoked["device_id"]);
            Assert.False(revoked.ContainsKey("device_token"));
            var gone = Assert.Throws<WebException>(() => Rotate(profile, rotated));
            Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)gone.Response).StatusCode);
        }
    }
}
