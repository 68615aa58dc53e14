/*
 * Checks the installer form against the per-user data folder that Ui redirects: installing needs
 * the consent box and then copies the tracker and WebView2 files, and uninstalling asks first
 * before removing those files with the saved settings and session. Install is shared by both tests
 * and itself asserts the refusal without consent and the error message that ends the install on
 * Mono.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class SetupTests
{
    static readonly string folder = Path.Combine(Ui.Data, "Programs", "TeldeRelWorkTracker");
    static readonly string[] files = { "TeldeRelWorkTracker.exe", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll", "WebView2-LICENSE.txt", "WebView2-NOTICE.txt" };

    static Setup Install()
    {
        // Activator with nonPublic true reaches a constructor that is not public.
        var setup = Ui.Show((Setup)Activator.CreateInstance(typeof(Setup), true));
        setup.Press("Install and open");
        Assert.Equal(new[] { "Read and accept the monitoring notice first." }, Ui.Seen);
        Assert.False(Directory.Exists(folder));
        setup.Get<CheckBox>("accept").Checked = true;
        setup.Press("Install and open");
        // Mono has no COM, so the shortcut step after the copy ends in the installer's own message.
        Assert.StartsWith("Installation failed: ", Ui.Seen.Last());
        return setup;
    }

    static byte[] Embedded(string name)
    {
        // The tracker binary is embedded under the resource name AgentBinary, every other file
        // under its own name.
        using (var stream = typeof(Setup).Assembly.GetManifestResourceStream(name == files[0] ? "AgentBinary" : name))
        using (var copy = new MemoryStream()) { stream.CopyTo(copy); return copy.ToArray(); }
    }

    [Fact]
    public void InstallCopiesTheTrackerAndWebView2FilesOnlyWithConsent()
    {
        Ui.Run(() =>
        {
            Install();
            // The installed tracker must equal the tracker assembly this test loaded as well as
            // the embedded copy checked below.
            Assert.Equal(File.ReadAllBytes(typeof(WorkAgent).Assembly.Location), File.ReadAllBytes(Path.Combine(folder, files[0])));
            foreach (var file in files) Assert.Equal(Embedded(file), File.ReadAllBytes(Path.Combine(folder, file)));
        });
    }

    [Fact]
    public void UninstallRemovesTheFilesCredentialAndSettingsAfterYes()
    {
        Ui.Run(() =>
        {
            var setup = Install();
            var saved = new[] { "settings.dat", "attendance.dat" }.Select(f => Path.Combine(Ui.Data, "TeldeRelWorkAgent", f)).ToArray();
            Directory.CreateDirectory(Path.GetDirectoryName(saved[0]));
            // Written so that uninstall has saved files to delete.
            foreach (var file in saved) File.WriteAllText(file, "saved");
            var all = files.Select(f => Path.Combine(folder, f)).Concat(saved).ToArray();

            // With No, every installed and saved file must still exist; only the Yes answer
            // removes them.
            Ui.Answer = form => DialogResult.No;
            setup.Press("Uninstall");
            Assert.All(all, file => Assert.True(File.Exists(file)));
            Ui.Answer = form => DialogResult.Yes;
            setup.Press("Uninstall");
            Assert.StartsWith("Removed.", Ui.Seen.Last());
            Assert.All(all, file => Assert.False(File.Exists(file)));
        });
    }
}
