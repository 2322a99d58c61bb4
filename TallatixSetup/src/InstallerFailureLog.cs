/*
 * Appends one-line failure records to a shared log under LocalApplicationData and returns that
 * log's path for display.
 */
using System;
using System.IO;
using System.Text;

internal static class InstallerFailureLog {
    /// <summary>
    /// Each line holds a UTC round-trip timestamp, the stage and the code, plus the exception type
    /// and HRESULT as eight hex digits when an error is given. Text is UTF-8 without a BOM. On any
    /// error the expected path is still returned, so callers always have one to show.
    /// </summary>
    internal static string Write(string stage, int code, Exception error) {
        try {
            string directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TallatixUnifiedInstallerLogs");
            Directory.CreateDirectory(directory);
            string log = Path.Combine(directory, "install-failures.log");
            string detail = error == null ? "" :
                error.GetType().Name + " hresult=0x" + error.HResult.ToString("X8");
            File.AppendAllText(
                log,
                DateTime.UtcNow.ToString("o") + " stage=" + stage + " code=" + code +
                " " + detail + Environment.NewLine,
                new UTF8Encoding(false));
            return log;
        } catch {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TallatixUnifiedInstallerLogs",
                "install-failures.log");
        }
    }
}
