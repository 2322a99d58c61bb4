using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Exit status of a client process.
/// </summary>
internal sealed class ClientExitResult {
    public readonly bool Terminated;
    public readonly bool Forced;
    public readonly int? ExitCode;
    public readonly string Reason;

    public bool Normal {
        get {
            return Terminated && Forced == false &&
                ExitCode.HasValue && ExitCode.Value == 0;
        }
    }

    public ClientExitResult(
        bool terminated, bool forced, int? code, string reason = null) {
        Terminated = terminated; Forced = forced; ExitCode = code;
        Reason = reason;
    }
}

internal static class ClientDialog
{
    internal static DialogResult Show(
        string text, string title, MessageBoxButtons buttons,
        MessageBoxIcon icon)
    {
        using (var parent = new Form {
            TopMost = true, ShowInTaskbar = false,
            FormBorderStyle = FormBorderStyle.None,
            StartPosition = FormStartPosition.Manual,
            Size = new System.Drawing.Size(1, 1),
            Location = new System.Drawing.Point(0, 0), Opacity = 0
        }) {
            parent.Show(); parent.Activate();
            var result = MessageBox.Show(
                parent, text, title, buttons, icon);
            parent.Hide();
            return result;
        }
    }
}
