extern alias setup;
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using Xunit;

public class ClientPackageTests
{
    static string Tool(string file, string arguments)
    {
        var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
        using (var process = Process.Start(info)) {
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            return output;
        }
    }

    [Fact]
    public void Embedded_package_matches_its_pin_and_holds_the_launcher()
    {
        string folder = Programs.TemporaryFolder(), msi = Path.Combine(folder, "client.msi");
        using (Stream input = typeof(setup::Bootstrap).Assembly.GetManifestResourceStream("client.msi"))
        using (FileStream output = File.Create(msi))
            input.CopyTo(output);
        using (SHA256 hasher = SHA256.Create())
        using (FileStream stored = File.OpenRead(msi))
            Assert.Equal(setup::BuildInfo.MsiSha256, BitConverter.ToString(hasher.ComputeHash(stored)).Replace("-", ""));
        Assert.Contains("ProductCode\t" + setup::BuildInfo.ProductCode, Tool("msiinfo", "export \"" + msi + "\" Property"));
        Assert.Contains("--startup", Tool("msiinfo", "export \"" + msi + "\" Registry"));
        Assert.Contains("Programs/TallatixUnifiedCandidate/TallatixLauncher.exe", Tool("msiextract", "-l \"" + msi + "\""));
    }
}
