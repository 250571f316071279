/*
 * Checks that a native program, a bundled Python interpreter and an app script exist beside the
 * launcher, and shows an error dialog and exits 1 if any is missing. Otherwise it starts the
 * program with root, per-user data and interpreter paths and exits 0 without waiting.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;

static class Launcher
{
    /// <summary>
    /// Wraps the value in double quotes and backslash-escapes embedded quotes so each path stays
    /// one argument.
    /// </summary>
    static string Quote(string s) { return "\"" + s.Replace("\"", "\\\"") + "\""; }

    [STAThread]
    static int Main(string[] args)
    {
        string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        string root = Path.Combine(baseDir, "app");
        string desktop = Path.Combine(root, "native", "Eltero.Desktop", "release", "Eltero.Desktop.exe");
        string python = Path.Combine(baseDir, "python", "pythonw.exe");
        string data = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RobuDesk", "data");

        if (!File.Exists(desktop) || !File.Exists(python) ||
            !File.Exists(Path.Combine(root, "rtdesk", "__main__.py")))
        {
            MessageBox.Show(
                "Das RobuDesk-Paket ist unvollständig. Bitte das ZIP vollständig "
                + "entpacken (nicht direkt aus dem ZIP starten).",
                "RobuDesk", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }

        // Only exact "--windowed" tokens are forwarded, so args "--windowed -x" yield
        // "--windowed".
        string extra = string.Join(" ", args.Where(a => a == "--windowed").ToArray());
        // Root is trimmed so that no trailing separator can escape its closing quote.
        var psi = new ProcessStartInfo(desktop,
            "--root " + Quote(root.TrimEnd(Path.DirectorySeparatorChar)) +
            " --data " + Quote(data) + " --python " + Quote(python) +
            (extra.Length > 0 ? " " + extra : ""));
        psi.UseShellExecute = false;
        psi.WorkingDirectory = root;
        try
        {
            // The process handle is released at once, so the launcher returns 0 as soon as the
            // start succeeds.
            using (Process.Start(psi)) { }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "RobuDesk", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
        return 0;
    }
}
