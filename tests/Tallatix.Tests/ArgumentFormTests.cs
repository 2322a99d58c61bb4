using System.IO;
using Xunit;

public class ArgumentFormTests
{
    [Fact]
    public void Launcher_refuses_an_unknown_form_with_87()
    {
        string output;
        Assert.Equal(87, Programs.Run("TallatixLauncher.exe", "--startup --register", Programs.TemporaryFolder(), out output));
        Assert.Equal(87, Programs.Run("TallatixLauncher.exe", "--automatic", Programs.TemporaryFolder(), out output));
    }

    [Fact]
    public void Launcher_update_diagnostic_check_answers_disabled_before_the_session_check()
    {
        string output;
        int code = Programs.Run("TallatixLauncher.exe", "--update-diagnostic-check", Programs.TemporaryFolder(), out output);
        Assert.Equal(0, code);
        Assert.Equal("{\"schema\":\"tallatix.client-update-result.v1\",\"status\":\"disabled\",\"reason\":\"update_channel_disabled\"}", output.Trim());
    }

    // Mono reports session 0 and a non-interactive process, which both programs refuse.
    [Fact]
    public void Accepted_forms_stop_at_the_interactive_session_check()
    {
        string output;
        Assert.Equal(Programs.ExitCode(1633), Programs.Run("TallatixLauncher.exe", "--startup --automatic", Programs.TemporaryFolder(), out output));
        Assert.Equal(Programs.ExitCode(1633), Programs.Run("TallatixSetup.exe", "/quiet /check", Programs.TemporaryFolder(), out output));
    }

    [Fact]
    public void Setup_refuses_an_unknown_argument_with_87_and_logs_it()
    {
        string localData = Programs.TemporaryFolder(), output;
        Assert.Equal(87, Programs.Run("TallatixSetup.exe", "/quiet /bogus", localData, out output));
        string log = File.ReadAllText(Path.Combine(localData, "TallatixUnifiedInstallerLogs", "install-failures.log"));
        Assert.Contains(" stage=setup code=87 ", log);
    }

    [Fact]
    public void Setup_refuses_production_with_1625()
    {
        string output;
        Assert.Equal(Programs.ExitCode(1625), Programs.Run("TallatixSetup.exe", "/quiet /production", Programs.TemporaryFolder(), out output));
    }
}
