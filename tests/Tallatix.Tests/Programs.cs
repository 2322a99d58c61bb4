using System;
using System.Diagnostics;
using System.IO;

/// <summary>
/// Runs a built program of this repo as a process (under Mono where that is the runtime), with
/// its own local application data folder.
/// </summary>
internal static class Programs
{
    internal static bool OnMono { get { return Type.GetType("Mono.Runtime") != null; } }

    // A Linux exit status keeps only the low 8 bits of the Windows exit code.
    internal static int ExitCode(int windowsCode) { return OnMono ? windowsCode & 0xFF : windowsCode; }

    internal static string TemporaryFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "tallatix-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    internal static int Run(string exe, string arguments, string localData, out string output)
    {
        string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe);
        var info = OnMono ? new ProcessStartInfo("mono", "\"" + path + "\" " + arguments) : new ProcessStartInfo(path, arguments);
        info.UseShellExecute = false;
        info.RedirectStandardOutput = true;
        info.EnvironmentVariables["XDG_DATA_HOME"] = localData;
        info.EnvironmentVariables["LOCALAPPDATA"] = localData;
        using (var process = Process.Start(info)) {
            output = process.StandardOutput.ReadToEnd();
            if (!process.WaitForExit(60000)) { process.Kill(); throw new TimeoutException(exe + " " + arguments); }
            return process.ExitCode;
        }
    }
}
