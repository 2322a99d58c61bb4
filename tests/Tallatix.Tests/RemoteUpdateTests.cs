using System.IO;
using Xunit;

public class RemoteUpdateTests
{
    [Fact]
    public void Relaunch_state_is_consumed_once_and_cleared()
    {
        Directory.CreateDirectory(Launcher.ResolveEnrollmentRoot(BuildInfo.UnifiedCandidate, BuildInfo.EnrollmentStateName));
        RemoteUpdate.SaveRelaunchUi(true, null);
        Assert.True(RemoteUpdate.ConsumeRelaunchShowChat());
        Assert.False(RemoteUpdate.ConsumeRelaunchShowChat());
        RemoteUpdate.SaveRelaunchUi(true, null);
        RemoteUpdate.ClearRelaunchUi();
        Assert.False(RemoteUpdate.ConsumeRelaunchShowChat());
        RemoteUpdate.SaveRelaunchUi(false, null);
        Assert.False(RemoteUpdate.ConsumeRelaunchShowChat());
    }
}
