/*
 * Drives the tracker window and its tray menu against the hub, whose request log, read through
 * Hub.Mark and Hub.Since, shows what was sent. Most tests open the window through Open, which
 * waits for the WebView2 runtime notice, and end with the tray's Exit so the form is disposed.
 * Settings saved by one launch are read by the next inside the same test, since Ui.Run wipes the
 * data folder between tests. The update test lets the tracker start the downloaded installer and
 * kills that process afterwards, and the hash test calls the private VerifyInstaller by
 * reflection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;
using Xunit;

public class TrackerTests
{
    static WorkAgent Open()
    {
        var agent = Ui.Show(new WorkAgent());
        // Each test waits for this notice before touching the controls.
        Ui.Until(() => agent.Controls.OfType<Label>().Any(l => l.Text.StartsWith("The modern interface needs Microsoft Edge WebView2 Runtime.")));
        return agent;
    }

    /// <summary>
    /// Single throws when no item, or more than one, has the text.
    /// </summary>
    static void TrayItem(WorkAgent agent, string text) => agent.Get<NotifyIcon>("tray").ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == text).PerformClick();

    static string Status(WorkAgent agent) => agent.Get<Label>("state").Text;

    static void Start(WorkAgent agent, string credential)
    {
        agent.Get<TextBox>("token").Text = credential;
        agent.Get<CheckBox>("consent").Checked = true;
        agent.Press("Start work session");
    }

    static void StartSynced(WorkAgent agent)
    {
        Start(agent, Hub.Device);
        // This status shows that the hub answered the first upload.
        Ui.Until(() => Status(agent).StartsWith("Tracking visible - synced "));
    }

    [Fact]
    public void StartWorkSessionPostsTheActiveStatus()
    {
        // Fresh input, so the PC counts as active.
        Process.Start("xdotool", "mousemove_relative -- 1 1").WaitForExit();
        Ui.Run(() =>
        {
            var agent = Open();
            var mark = Hub.Mark();
            StartSynced(agent);
            // The hub logs each event with a new clientEventId as its type and duration, so this
            // checks for an ACTIVE event sent by this machine.
            Assert.Contains("POST /api/device-agent 200 pc=" + Environment.MachineName + " recorded=[ACTIVE ", Hub.Since(mark));
            TrayItem(agent, "Exit");
            Assert.True(agent.IsDisposed);
        });
    }

    [Fact]
    public void ACredentialTheHubRefusesPausesTracking()
    {
        Ui.Run(() =>
        {
            var agent = Open();
            // Well formed, but not in the hub's device list, so the hub's credential check answers
            // 401.
            Start(agent, new string('a', 64));
            Ui.Until(() => Status(agent) == "Credential rejected. Ask your admin to reconnect this PC.");
            Assert.False(agent.Get<bool>("tracking"));
            Assert.False(agent.Get<CheckBox>("consent").Checked);
            TrayItem(agent, "Exit");
        });
    }

    [Fact]
    public void NothingIsSentWithoutAWellFormedCredentialAndConsent()
    {
        Ui.Run(() =>
        {
            var agent = Open();
            var mark = Hub.Mark();
            // The upper-cased credential is refused by the form, as the first expected message
            // shows; the second attempt has the right credential but no consent.
            Start(agent, Hub.Device.ToUpperInvariant());
            agent.Get<TextBox>("token").Text = Hub.Device;
            agent.Get<CheckBox>("consent").Checked = false;
            agent.Press("Start work session");
            Ui.Until(() => Ui.Seen.Count == 2);
            Assert.Equal(new[] { "Paste the 64-character device credential from Hub.", "Read the notice and enable the consent checkbox to start." }, Ui.Seen);
            // One more second with nothing added to the log shows neither attempt reached the hub.
            Ui.Wait(1);
            Assert.Equal("", Hub.Since(mark));
            TrayItem(agent, "Exit");
        });
    }

    [Fact]
    public void PauseStopsSendingAndWithdrawsConsent()
    {
        Ui.Run(() =>
        {
            var agent = Open();
            agent.Get<CheckBox>("autoResume").Checked = true;
            StartSynced(agent);
            // A pause that cannot be saved says so; pressed again once the file is free, it is saved.
            using (new FileStream(agent.Get<string>("config"), FileMode.Open, FileAccess.Read, FileShare.None)) agent.Press("Pause tracking");
            Assert.Equal(new[] { "Could not save settings for this Windows user." }, Ui.Seen);
            agent.Press("Pause tracking");
            Assert.False(agent.Get<System.Windows.Forms.Timer>("timer").Enabled);
            Assert.False(agent.Get<CheckBox>("consent").Checked || agent.Get<CheckBox>("autoResume").Checked);
            TrayItem(agent, "Exit");
            // The next launch loads the credential but neither consent nor auto-start.
            var next = Open();
            Assert.Equal(Hub.Device, next.Get<TextBox>("token").Text);
            Assert.False(next.Get<CheckBox>("consent").Checked || next.Get<CheckBox>("autoResume").Checked);
            Assert.StartsWith("Paused.", Status(next));
            TrayItem(next, "Exit");
        });
    }

    [Fact]
    public void RememberedConsentStartsTrackingAtTheNextLaunch()
    {
        Ui.Run(() =>
        {
            var agent = Open();
            agent.Get<CheckBox>("autoResume").Checked = true;
            StartSynced(agent);
            TrayItem(agent, "Exit");
            // Shown without Open: with consent and auto-resume saved, tracking is expected to
            // start with no button press.
            var next = Ui.Show(new WorkAgent());
            Ui.Until(() => Status(next).StartsWith("Tracking visible - synced "));
            Assert.Equal(Hub.Device, next.Get<TextBox>("token").Text);
            TrayItem(next, "Pause tracking");
            Assert.False(next.Get<bool>("tracking"));
            TrayItem(next, "Exit");
        });
    }

    [Fact]
    public void ClosingTheWindowHidesItToTheTray()
    {
        Ui.Run(() =>
        {
            var agent = Open();
            agent.Close();
            Ui.Until(() => !agent.Visible);
            Assert.False(agent.IsDisposed);
            TrayItem(agent, "Open tracker");
            Assert.True(agent.Visible);
            TrayItem(agent, "Exit");
            Assert.True(agent.IsDisposed);
        });
    }

    [Fact]
    public void ANewerReleaseIsDownloadedVerifiedAndStarted()
    {
        // The downloaded installer is expected to be byte for byte the Setup assembly's file.
        var installer = File.ReadAllBytes(typeof(Setup).Assembly.Location);
        var updates = Path.Combine(Ui.Data, "TeldeRelWorkAgent", "Updates");
        Ui.Run(() =>
        {
            var agent = Open();
            // Only the update prompt is accepted; the tracker then disposes itself, which Until
            // allows 60 seconds for.
            Ui.Answer = form => form.Text == "New update available" ? DialogResult.OK : DialogResult.Cancel;
            agent.Press("Check for software updates");
            Ui.Until(() => agent.IsDisposed, 60);
            Assert.Equal(new[] { "New update available" }, Ui.Seen);
        });
        // The download may sit in a subfolder of Updates, so all levels are searched.
        var written = Directory.GetFiles(updates, "TorraNexSetup.exe", SearchOption.AllDirectories);
        Assert.Equal(installer, File.ReadAllBytes(Assert.Single(written)));
        // Mono names the installer's process after itself, so it is found by its command line.
        var started = Directory.GetDirectories("/proc").Where(d => { try { return File.ReadAllText(d + "/cmdline").Contains(written[0]); } catch (Exception) { return false; } });
        // Each /proc entry is named by its process id.
        Process.GetProcessById(int.Parse(Path.GetFileName(Assert.Single(started)))).Kill();
    }

    [Fact]
    public void TheInstallerHashIsCheckedInEitherCase()
    {
        var verify = typeof(WorkAgent).GetMethod("VerifyInstaller", BindingFlags.NonPublic | BindingFlags.Static);
        var binary = new byte[] { 1, 2, 3 };
        string hash;
        // The hash is hex without dashes; both letter cases must pass and a changed byte must
        // fail.
        using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(binary)).Replace("-", "");
        verify.Invoke(null, new object[] { binary, hash.ToLowerInvariant() });
        verify.Invoke(null, new object[] { binary, hash.ToUpperInvariant() });
        // Invoke wraps the thrown exception in TargetInvocationException, so the message is read
        // from InnerException.
        var refused = Assert.Throws<TargetInvocationException>(() => verify.Invoke(null, new object[] { new byte[] { 1, 2, 4 }, hash }));
        Assert.StartsWith("Installer verification failed.", refused.InnerException.Message);
    }
}
