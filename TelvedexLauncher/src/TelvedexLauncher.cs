/*
 * Starts bin/client.exe beside the launcher or, given the lone argument --check, only reports
 * through the exit code whether that file exists.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

internal class TelvedexLauncher
{
    [STAThread]
    static int Main(string[] args)
    {
        string root = AppDomain.CurrentDomain.BaseDirectory;
        string client = Path.Combine(root, "bin", "client.exe");

        // Exit code 0 if the client is present and 2 if absent; this mode shows no dialog.
        if (args.Length == 1 && args[0] == "--check")
            return File.Exists(client) ? 0 : 2;

        try
        {
            if (!File.Exists(client))
                throw new FileNotFoundException("Please reinstall the Telvedex client; bin/client.exe is missing.");

            var startInfo = new ProcessStartInfo(client);
            // The client starts in the launcher folder, not in bin.
            startInfo.WorkingDirectory = root;
            startInfo.UseShellExecute = false;
            Process.Start(startInfo);
            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Telvedex Global OT", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // A failed launch returns 1, distinct from check mode's 2.
            return 1;
        }
    }
}
