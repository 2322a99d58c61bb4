using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[Collection("services")]
public class ApiErrorTests
{
    [Fact]
    public void Json_401_asks_for_sign_in()
    {
        using (new StandIns())
            Assert.Throws<SessionLoginRequiredException>(() => Launcher.Api(Native.Profile.Endpoint, "/v1/control/me", "not-a-grant", null));
    }

    [Fact]
    public void Account_not_enabled_is_its_own_failure()
    {
        var profile = Native.Profile;
        using (new StandIns("--not-enabled")) {
            var error = Assert.ThrowsAny<Exception>(() => Native.LoginAfterBrowser(profile));
            Assert.IsType<ReleaseNotAvailableException>(error);
            Assert.Equal("account_not_enabled", NativeFeedback.Error(NativeFeedback.At("regional", error), "login")["code"]);
        }
    }

    [Fact]
    public void Html_403_is_a_captive_portal()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var portal = new Thread(() => {
            using (var client = listener.AcceptTcpClient())
            using (var stream = client.GetStream()) {
                var buffer = new byte[4096];
                stream.Read(buffer, 0, buffer.Length);
                byte[] page = Encoding.ASCII.GetBytes("HTTP/1.1 403 Forbidden\r\nContent-Type: text/html\r\nContent-Length: 13\r\nConnection: close\r\n\r\n<html></html>");
                stream.Write(page, 0, page.Length);
            }
        });
        portal.Start();
        try {
            Assert.Throws<CaptivePortalException>(() => Launcher.Api(new Uri("http://127.0.0.1:" + port + "/"), "/v1/control/me", "grant", null));
        } finally { portal.Join(5000); listener.Stop(); }
    }
}
