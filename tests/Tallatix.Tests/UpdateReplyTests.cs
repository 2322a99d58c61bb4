using System.IO;
using Xunit;

public class UpdateReplyTests
{
    [Fact]
    public void Check_and_cancel_update_answer_disabled_for_this_version()
    {
        var profile = Native.Profile;
        string path = Path.Combine(Programs.TemporaryFolder(), "enrollment.dpapi");
        using (var pipe = Native.Pipe(profile, Native.Coordinator(profile, path, Launcher.CreatePendingEnrollment(profile)))) {
            foreach (string operation in new[] { "check_update", "cancel_update" }) {
                var reply = pipe.Handle(operation, -1, false);
                Assert.Equal("disabled", reply["update"]);
                Assert.Null(reply["update_reason"]);
                Assert.Equal(UpdateNotice.Text("disabled", RemoteUpdate.InstalledVersion), reply["update_text"]);
                Assert.Contains("1.0.0", (string)reply["update_text"]);
            }
        }
    }
}
