/*
 * Installs a game client shipped as an embedded zip resource into the user's local application
 * data, checks its files against a SHA-256 manifest, adds Start menu and optional desktop
 * shortcuts, and can copy settings, hotkeys and minimap data from an earlier client folder. Main
 * either runs a headless test mode or shows a small dialog whose Install button runs Install and
 * then Migrate on a worker thread, followed by Shortcut back on the UI thread. Install and Migrate
 * both build their output in a uniquely named sibling folder and move it into place only after
 * checks pass. Safe confines every manifest and archive path to its root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.ComponentModel;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;

class TelvedexSetup
{
    /// <summary>
    /// Hashes the stream from its current position to the end and returns lowercase hex without
    /// dashes, 64 characters for SHA-256.
    /// </summary>
    static string Hash(Stream s)
    {
        using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
    }
    /// <summary>
    /// Only files named in the manifest are checked, so extra files in the folder pass; a missing
    /// manifest throws from ReadAllLines.
    /// </summary>
    static void Verify(string root)
    {
        foreach (var line in File.ReadAllLines(Path.Combine(root, "TELVEDEX-SHA256SUMS.txt")))
        {
            // Each line is read as 64 hex digits, two separator characters, then a relative path
            // starting at index 66, so anything shorter than 67 characters, including a blank
            // line, is rejected.
            if (line.Length < 67) throw new Exception("Invalid client manifest.");
            // For example, 64 hex digits, two spaces and "bin/client.exe" give rel
            // "bin/client.exe", resolved under root by Safe.
            string rel = line.Substring(66), path = Safe(root, rel);
            using (var f = File.OpenRead(path)) if (Hash(f) != line.Substring(0, 64)) throw new Exception("Client checksum failed: " + rel);
        }
    }
    /// <summary>
    /// Converts forward slashes, resolves the name against root and returns the full path. A name
    /// resolving to root itself lacks the trailing separator and is rejected, as is "../x".
    /// </summary>
    static string Safe(string root, string name)
    {
        // The trailing separator on the root keeps a sibling such as "DordeRel2" from passing the
        // prefix test for "DordeRel".
        string full = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, path = Path.GetFullPath(Path.Combine(root, name.Replace('/', Path.DirectorySeparatorChar)));
        // A colon is refused outright, which excludes drive-qualified names.
        if (!path.StartsWith(full, StringComparison.OrdinalIgnoreCase) || name.Contains(":")) throw new Exception("Invalid archive path.");
        return path;
    }
    /// <summary>
    /// Returns the full target path, both when it installs a fresh copy and when it only
    /// re-verifies an existing folder.
    /// </summary>
    static string Install(string target)
    {
        target = Path.GetFullPath(target);
        // An existing folder is re-verified, not re-extracted, so a damaged install throws here
        // rather than being replaced.
        if (Directory.Exists(target)) { Verify(target); return target; }
        // Extracting into a sibling keeps the target absent until everything checks out and keeps
        // the later Directory.Move on the same volume.
        string temp = target + ".partial-" + Guid.NewGuid().ToString("N"); Directory.CreateDirectory(temp);
        // The zip is read straight from the resource named "client.zip" inside the running
        // executable.
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("client.zip"))
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Read))
            foreach (var e in zip.Entries)
            {
                string path = Safe(temp, e.FullName);
                // Entries ending in "/" are directories; for files the parent folder is created
                // too, since a zip need not list it. CreateNew makes a duplicate entry name throw.
                if (e.FullName.EndsWith("/")) Directory.CreateDirectory(path);
                else { Directory.CreateDirectory(Path.GetDirectoryName(path)); using (var i = e.Open()) using (var o = new FileStream(path, FileMode.CreateNew)) i.CopyTo(o); }
            }
        // Verify runs before the move, so the target only appears once every listed hash matches.
        Verify(temp); Directory.Move(temp, target); return target;
    }
    /// <summary>
    /// Drives the WScript.Shell COM object through late binding to write DordeRel.lnk in directory,
    /// pointing at DordeRel.exe in root with root as working folder and Telvedex.ico as icon, then
    /// releases both COM objects.
    /// </summary>
    static void Shortcut(string directory, string root)
    {
        Directory.CreateDirectory(directory); Type t = Type.GetTypeFromProgID("WScript.Shell"); object shell = Activator.CreateInstance(t);
        object shortcut = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { Path.Combine(directory, "DordeRel.lnk") }); Type st = shortcut.GetType();
        string[][] p = { new [] { "TargetPath", Path.Combine(root, "DordeRel.exe") }, new [] { "WorkingDirectory", root }, new [] { "IconLocation", Path.Combine(root, "Telvedex.ico") } };
        // Each pair is a property name and its value, set one by one through reflection on the COM
        // object.
        foreach (string[] pair in p) st.InvokeMember(pair[0], BindingFlags.SetProperty, null, shortcut, new object[] { pair[1] });
        st.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
        System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shortcut); System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
    }

    /// <summary>
    /// Picks the subfolder of LocalAppData\DordeRel that has bin\client.exe, is not a link, and
    /// whose conf\clientoptions.json has the newest UTC write time; returns "" if none qualifies.
    /// The freshly installed folder can itself be chosen, which Migrate answers with its
    /// same-folder message.
    /// </summary>
    static string LatestSettings()
    {
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DordeRel"), best = "";
        DateTime bestTime = DateTime.MinValue;
        if (!Directory.Exists(root)) return best;
        foreach (string candidate in Directory.GetDirectories(root))
        {
            if (!File.Exists(Path.Combine(candidate, "bin", "client.exe"))) continue;
            // Linked folders are skipped so the suggestion never points through a junction.
            if ((File.GetAttributes(candidate) & FileAttributes.ReparsePoint) != 0) continue;
            string file = Path.Combine(candidate, "conf", "clientoptions.json");
            if (File.Exists(file) && File.GetLastWriteTimeUtc(file) > bestTime) { bestTime = File.GetLastWriteTimeUtc(file); best = candidate; }
        }
        return best;
    }
    /// <summary>
    /// Copies a tree recursively without overwriting, throwing on any link at any depth. A missing
    /// source returns quietly, so an absent characterdata or minimap folder is not an error.
    /// </summary>
    static void CopyTree(string source, string target)
    {
        if (!Directory.Exists(source)) return;
        if ((File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0) throw new IOException("Settings folders cannot be links.");
        Directory.CreateDirectory(target);
        foreach (string file in Directory.GetFiles(source))
        {
            if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) throw new IOException("Settings files cannot be links.");
            string destination = Path.Combine(target, Path.GetFileName(file)); File.Copy(file, destination, false);
            // Rereads both files, so a source changed during the copy shows up as a mismatch.
            using (var a = File.OpenRead(file)) using (var b = File.OpenRead(destination)) if (Hash(a) != Hash(b)) throw new IOException("Settings copy verification failed.");
        }
        foreach (string child in Directory.GetDirectories(source)) CopyTree(child, Path.Combine(target, Path.GetFileName(child)));
    }

    /// <summary>
    /// Returns a message for the user or throws IOException. Copies go to a staging folder first,
    /// and the target is touched only after every check passes.
    /// </summary>
    static string Migrate(string source, string target)
    {
        if (string.IsNullOrWhiteSpace(source)) return "No previous settings selected.";
        source = Path.GetFullPath(source); target = Path.GetFullPath(target);
        // Trimming backslashes makes "C:\a\" and "C:\a" count as the same folder.
        if (source.TrimEnd('\\').Equals(target.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return "Your settings are already in this client.";
        string config = Path.Combine(source, "conf", "clientoptions.json"), targetConfig = Path.Combine(target, "conf", "clientoptions.json");
        if (!File.Exists(config)) throw new IOException("Select your previous client folder containing conf/clientoptions.json.");
        // A target that already has clientoptions.json is left alone, so running the import twice
        // changes nothing.
        if (File.Exists(targetConfig)) return "Existing settings preserved; nothing overwritten.";
        // Checks every process named client; if one's path cannot be read, the Win32Exception is
        // turned into a general request to close all clients.
        foreach (Process process in Process.GetProcessesByName("client"))
        {
            // The IOException raised inside the try is not a Win32Exception, so it passes the
            // catch and stops the import.
            try { if (process.MainModule.FileName.StartsWith(source.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) throw new IOException("Close your previous game client before copying its settings."); }
            catch (Win32Exception) { throw new IOException("Close running game clients before copying settings."); }
        }
        string staging = target + ".settings-" + Guid.NewGuid().ToString("N"); Directory.CreateDirectory(staging);
        try
        {
            File.Copy(config, Path.Combine(staging, "clientoptions.json"), false);
            CopyTree(Path.Combine(source, "characterdata"), Path.Combine(staging, "characterdata"));
            CopyTree(Path.Combine(source, "minimap"), Path.Combine(staging, "minimap"));
            // Checked after copying but before any move, so an abort here leaves the target
            // unchanged.
            foreach (string dir in new [] { "characterdata", "minimap" }) if (Directory.Exists(Path.Combine(target, dir))) throw new IOException("This client already has player data. It was left unchanged.");
            // Only the config is rechecked here; files in the trees were compared one by one in
            // CopyTree.
            using (var before = File.OpenRead(config)) using (var after = File.OpenRead(Path.Combine(staging, "clientoptions.json"))) if (Hash(before) != Hash(after)) throw new IOException("Settings changed while copying; close the previous client and retry.");
            var moved = new System.Collections.Generic.List<string>();
            try
            {
                // Folders move first and the config last, so a failure puts the moved folders back
                // in staging and the target gains no clientoptions.json.
                foreach (string dir in new [] { "characterdata", "minimap" }) if (Directory.Exists(Path.Combine(staging, dir))) { Directory.Move(Path.Combine(staging, dir), Path.Combine(target, dir)); moved.Add(dir); }
                Directory.CreateDirectory(Path.GetDirectoryName(targetConfig)); File.Move(Path.Combine(staging, "clientoptions.json"), targetConfig);
            }
            catch { foreach (string dir in moved) Directory.Move(Path.Combine(target, dir), Path.Combine(staging, dir)); throw; }
            // Written after the moves, as a record in the new client of where the settings came
            // from.
            File.WriteAllText(Path.Combine(target, "SETTINGS-IMPORT.txt"), "Copied settings from: " + source + "\r\nPrevious client unchanged. Server connection configuration was not copied.");
            return "Hotkeys, settings and minimap copied. Previous client preserved.";
        }
        // The staging folder holds only copies, so it is removed whether the migration succeeds or
        // fails.
        finally { Directory.Delete(staging, true); }
    }

    /// <summary>
    /// STAThread is needed because Shortcut uses a COM shell object and the dialog uses WinForms.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        // Test mode: "--test-install DIR" installs and verifies without shortcuts, writing
        // DIR.verified.txt and exiting 0, or DIR.error.txt and exiting 1.
        if (args.Length == 2 && args[0] == "--test-install") try { Install(args[1]); File.WriteAllText(args[1] + ".verified.txt", "PASS extraction and all client file hashes; no shortcuts or launch."); return 0; } catch (Exception e) { File.WriteAllText(args[1] + ".error.txt", e.ToString()); return 1; }
        // Test mode: "--test-migrate SOURCE TARGET" writes Migrate's message to
        // TARGET.migration.txt, or the exception to TARGET.error.txt.
        if (args.Length == 3 && args[0] == "--test-migrate") try { File.WriteAllText(args[2] + ".migration.txt", Migrate(args[1], args[2])); return 0; } catch (Exception e) { File.WriteAllText(args[2] + ".error.txt", e.ToString()); return 1; }
        Application.EnableVisualStyles();
        var f = new Form { Text = "Install DordeRel", ClientSize = new Size(520, 355), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, StartPosition = FormStartPosition.CenterScreen };
        f.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        var title = new Label { Text = "DordeRel", Font = new Font("Segoe UI", 20, FontStyle.Bold), Left = 24, Top = 22, Width = 420, Height = 40 };
        var status = new Label { Text = "Install the client and create a game shortcut.\nYour existing clients and settings will be preserved.", Left = 26, Top = 75, Width = 425, Height = 65 };
        var desktop = new CheckBox { Text = "Create desktop shortcut", Checked = true, Left = 26, Top = 143, Width = 250 };
        var button = new Button { Text = "Install", Left = 370, Top = 305, Width = 120, Height = 32 };
        var preserve = new CheckBox { Text = "Keep my hotkeys, settings and minimap", Checked = true, Left = 26, Top = 179, Width = 460 };
        // Prefilled with the newest detected client; the user can edit it or use Browse.
        var source = new TextBox { Text = LatestSettings(), Left = 26, Top = 211, Width = 365 };
        var browse = new Button { Text = "Browse", Left = 401, Top = 208, Width = 90 };
        var help = new Label { Text = "Choose your previous client folder. It will not be deleted or changed.", Left = 26, Top = 243, Width = 465, Height = 38 };
        browse.Click += delegate { using (var dialog = new FolderBrowserDialog { Description = "Select your previous Telvedex client folder" }) if (dialog.ShowDialog() == DialogResult.OK) source.Text = dialog.SelectedPath; };
        f.Controls.AddRange(new Control[] { title, status, desktop, button, preserve, source, browse, help });
        // Shared by the handlers: busy blocks closing and repeated clicks during work, installed
        // turns the button into a close action.
        bool busy = false, installed = false;
        f.FormClosing += delegate(object s, FormClosingEventArgs e) { if (busy) e.Cancel = true; };
        button.Click += async delegate
        {
            if (installed) { f.Close(); return; }
            if (busy) return;
            busy = true; button.Enabled = desktop.Enabled = preserve.Enabled = source.Enabled = browse.Enabled = false; status.Text = "Installing and verifying the client. Please wait...";
            try
            {
                // Control values are read here on the UI thread, because the worker delegate must
                // not touch controls.
                string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DordeRel", "proficiency-r1"), previous = source.Text, result = "";
                bool keep = preserve.Checked;
                // Only file work runs off the UI thread; result is set there and read after the
                // await.
                await Task.Run(delegate { Install(root); if (keep) result = Migrate(previous, root); });
                // Runs after the await has resumed on the UI thread, which is the STA thread the
                // COM shell object needs.
                Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "DordeRel"), root);
                if (desktop.Checked) Shortcut(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), root);
                status.Text = "Installed. Open DordeRel from your desktop or Start menu.\n" + result;
                button.Text = "Done"; button.Enabled = true; busy = false; installed = true;
            }
            catch (Exception e)
            {
                // Controls are re-enabled for a retry; Install will then re-verify any folder the
                // first attempt completed.
                busy = false; status.Text = "Installation did not complete. Your existing clients are unchanged.";
                MessageBox.Show(e.Message, "DordeRel setup");
                button.Enabled = desktop.Enabled = preserve.Enabled = source.Enabled = browse.Enabled = true;
            }
        };
        // The process exits with 0 once the dialog closes, whatever happened inside it.
        Application.Run(f); return 0;
    }
}
