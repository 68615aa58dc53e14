/*
 * Shows a small Windows Forms dialog that installs or removes a per-user tracker program without
 * administrator rights. Install copies the tracker executable and its WebView2 files out of this
 * assembly's embedded resources into a folder under local application data. It then makes
 * shortcuts through the Windows Script Host COM object and launches the program. Uninstall deletes
 * those files and shortcuts, plus two data files in a sibling folder. Neither action runs while a
 * process with the tracker's name is open, and both show exceptions in a message box rather than
 * letting them escape.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

public class Setup : Form
{
    readonly CheckBox accept = new CheckBox();
    readonly CheckBox startup = new CheckBox();
    /// <summary>
    /// Per-user install location, so no administrator rights are needed; Install and Uninstall both
    /// build their file paths from it.
    /// </summary>
    readonly string folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs", "TeldeRelWorkTracker");

    /// <summary>
    /// Windows Forms and the late-bound shell COM object both need a single-threaded apartment on
    /// the UI thread.
    /// </summary>
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.Run(new Setup());
    }

    Setup()
    {
        // Reuses the icon embedded in this setup executable, falling back to the stock application
        // icon.
        Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath)
            ?? SystemIcons.Application;
        Text = "Install AP Tech Work Station 0.5.6 (Windows x64)";
        ClientSize = new Size(560, 350);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        Font = new Font("Segoe UI", 10);
        var title = new Label { Text = "AP Tech Work Tracker", Left = 24, Top = 24, Width = 510, Height = 35, Font = new Font("Segoe UI", 18, FontStyle.Bold) };
        Controls.Add(title);
        var notice = new Label { Text = "Installs for this Windows user, without administrator rights.\nSends PC name and active/idle status to AP Tech Hub. Browser\nrefresh counts require the separate visible extension.\nNo background typed text, passwords, screenshots or clipboard is read.\nThe app and its tray icon remain visible. Pause or exit anytime.", Left = 24, Top = 75, Width = 510, Height = 115 };
        Controls.Add(notice);
        startup.Text = "Open the tracker automatically when I sign in to Windows";
        // Auto-start is on by default; Install reads this box to add or remove the sign-in
        // shortcut.
        startup.SetBounds(24, 203, 510, 32); startup.Checked = true;
        Controls.Add(startup);
        accept.Text = "I understand the monitoring notice and agree to install.";
        accept.SetBounds(24, 239, 510, 32);
        Controls.Add(accept);
        var install = new Button { Text = "Install and open", Left = 24, Top = 290, Width = 250, Height = 36 };
        install.Click += (s, e) => Install();
        Controls.Add(install);
        var uninstall = new Button { Text = "Uninstall", Left = 290, Top = 290, Width = 244, Height = 36 };
        uninstall.Click += (s, e) => Uninstall();
        Controls.Add(uninstall);
    }

    /// <summary>
    /// Every shortcut has the same file name, so Install and Uninstall find the same .lnk in any of
    /// the three special folders.
    /// </summary>
    string LinkPath(string special)
    {
        return Path.Combine(special, "AP Tech Work Tracker.lnk");
    }

    /// <summary>
    /// Creates or overwrites a .lnk by late binding to WScript.Shell: CreateShortcut returns a link
    /// object, its target and working directory are set, and nothing reaches disk until Save.
    /// </summary>
    void Shortcut(string location, string target)
    {
        var type = Type.GetTypeFromProgID("WScript.Shell");
        var shell = Activator.CreateInstance(type);
        var link = type.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { LinkPath(location) });
        link.GetType().InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { target });
        link.GetType().InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { folder });
        link.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
    }

    /// <summary>
    /// Reports whether any process carries the tracker's executable name, stopping at the first
    /// match.
    /// </summary>
    bool Running()
    {
        foreach (var process in Process.GetProcessesByName("TeldeRelWorkTracker"))
        {
            process.Dispose();
            return true;
        }
        return false;
    }

    void Install()
    {
        if (!accept.Checked)
        {
            MessageBox.Show("Read and accept the monitoring notice first.");
            return;
        }
        // Checked before any writing, so the copy below does not replace the executable of a
        // running tracker.
        if (Running())
        {
            MessageBox.Show("Right-click the tracker tray icon and choose Exit, then install again.");
            return;
        }
        try
        {
            Directory.CreateDirectory(folder);
            var exe = Path.Combine(folder, "TeldeRelWorkTracker.exe");
            // File.Create truncates an existing file, so reinstalling replaces the old binary. A
            // missing resource yields a null stream, CopyTo then throws, and the catch reports it,
            // leaving files already written in place.
            using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream("AgentBinary"))
            using (FileStream output = File.Create(exe))
                input.CopyTo(output);
            // Resource names equal output file names, so each WebView2 file lands beside the
            // executable under its own name.
            foreach (var file in new[] { "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll", "WebView2-LICENSE.txt", "WebView2-NOTICE.txt" })
                using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream(file))
                using (FileStream output = File.Create(Path.Combine(folder, file)))
                    input.CopyTo(output);
            Shortcut(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), exe);
            Shortcut(Environment.GetFolderPath(Environment.SpecialFolder.Programs), exe);
            var startupFolder = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
            // Leaving the box unchecked deletes a sign-in shortcut left by an earlier install, so
            // reinstalling can turn auto-start off.
            if (startup.Checked) Shortcut(startupFolder, exe);
            else if (File.Exists(LinkPath(startupFolder))) File.Delete(LinkPath(startupFolder));
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
            MessageBox.Show("Installed. Paste your device credential once. To resume tracking on later logins, enable Remember consent in the app. Pause disables automatic tracking until you enable it again.");
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Installation failed: " + ex.Message);
        }
    }

    void Uninstall()
    {
        if (Running())
        {
            MessageBox.Show("Exit the tracker from its tray menu first.");
            return;
        }
        // Only an explicit Yes continues; any other result aborts before anything is deleted.
        if (MessageBox.Show("Remove this user's tracker, shortcuts and saved credential? The browser extension is removed separately in Chrome/Edge.", "Uninstall", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        try
        {
            // Each folder is tested for existence because the startup shortcut exists only when
            // that option was chosen.
            foreach (var special in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Programs, Environment.SpecialFolder.Startup })
            {
                var link = LinkPath(Environment.GetFolderPath(special));
                if (File.Exists(link)) File.Delete(link);
            }
            var exe = Path.Combine(folder, "TeldeRelWorkTracker.exe");
            if (File.Exists(exe)) File.Delete(exe);
            foreach (var file in new[] { "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll", "WebView2-LICENSE.txt", "WebView2-NOTICE.txt" })
            { var path = Path.Combine(folder, file); if (File.Exists(path)) File.Delete(path); }
            // The data files sit under a different folder name from the install folder, so they
            // are deleted by explicit path; only the named files go, and the directories remain.
            var credential = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TeldeRelWorkAgent", "attendance.dat");
            if (File.Exists(credential)) File.Delete(credential);
            var settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TeldeRelWorkAgent", "settings.dat");
            if (File.Exists(settings)) File.Delete(settings);
            MessageBox.Show("Removed. Revoke the device credential in Hub if this PC will no longer be used.");
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Uninstall failed: " + ex.Message);
        }
    }
}
