/*
 * Drives the attendance and daily-checklist forms on the shared UI thread against the running hub,
 * pressing buttons by their text and reading private fields through Ui.Get. Each test goes through
 * Ui.Run, which wipes the per-user data folder, so a stored attendance session exists only when a
 * test logs in or writes one itself. Dialogs are answered by Ui.Answer and their texts collected
 * in Ui.Seen, so a test sets Answer before each step that opens a dialog and asserts on Seen
 * afterwards. The hub keeps employees, sessions and task states in memory and Ui.Run does not
 * reset them, so later tests see what earlier ones changed.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Xunit;

public class AttendanceTests
{
    /// <summary>
    /// Ui.Seen only notes modal forms, so this title appearing there shows that the checklist was
    /// opened as a dialog after login.
    /// </summary>
    const string Checklist = "Daily work - morning primary / evening fallback";
    /// <summary>
    /// Session file under the data folder that Ui points XDG_DATA_HOME at; the tests expect logout
    /// and a rejected session to delete it.
    /// </summary>
    static readonly string stored = Path.Combine(Ui.Data, "TeldeRelWorkAgent", "attendance.dat");

    static string Status(AttendanceForm form) => form.Get<Label>("status").Text;

    /// <summary>
    /// Returns only once the status text contains "Arrival: ", so callers can read the session
    /// token and shift fields at once; a refused login ends in Ui.Until's TimeoutException after 20
    /// seconds instead.
    /// </summary>
    static AttendanceForm LogIn(string code, string password)
    {
        var form = Ui.Show(new AttendanceForm(Hub.Device));
        form.Get<TextBox>("code").Text = code;
        form.Get<TextBox>("password").Text = password;
        form.Press("Login / Start attendance");
        Ui.Until(() => Status(form).Contains("Arrival: "));
        return form;
    }

    /// <summary>Closes the checklist that opens by itself after a day-shift login once it has loaded.</summary>
    static DialogResult? CloseLoadedChecklist(Form form) => form is DailyTasksForm && form.Get<Label>("status").Text == "" ? (DialogResult?)null : DialogResult.Cancel;

    [Fact]
    public void AShiftFromLoginThroughBreakAndNotesToAnEarlyDeparture()
    {
        Ui.Run(() =>
        {
            // The morning login opens the checklist as a dialog, and this answer lets it load
            // before it is cancelled, so the Seen check below finds its title.
            Ui.Answer = CloseLoadedChecklist;
            var form = LogIn("E100", "morning-pass-100");
            Assert.StartsWith("Amina Rahman (E100)\nArrival: ", Status(form));
            Assert.Contains(Checklist, Ui.Seen);
            var clock = form.Get<Label>("timerLabel");
            // The first text is kept to prove that the label changes by itself after login.
            var shown = clock.Text;
            Ui.Until(() => clock.Text != shown);
            Assert.StartsWith("Attendance (breaks excluded): ", clock.Text);

            Func<int> breakSeconds = () => Convert.ToInt32(form.Get<System.Collections.Generic.Dictionary<string, object>>("activeShift")["breakSeconds"]);
            var breakBefore = breakSeconds();
            form.Press("Start break");
            Ui.Until(() => Status(form).EndsWith("Attendance is on break."));
            // On resume the hub adds the break's elapsed seconds cast to int, so 1.5 s adds 1 and
            // breakSeconds rises; a wait under 1 s could add 0 and fail the check.
            Ui.Wait(1.5);
            form.Press("End break");
            Ui.Until(() => Status(form).EndsWith("Attendance is open. Log out before leaving."));
            Assert.True(breakSeconds() > breakBefore);

            form.Get<TextBox>("task").Text = "Wrote the weekly report";
            form.Get<TextBox>("handover").Text = "Call the supplier at ten";
            form.Press("Save task / handover");
            // The save button coming back enabled marks the request as finished, so disposing the
            // form cannot cut it off.
            Ui.Until(() => form.Get<Button>("save").Enabled);
            form.Dispose();

            // The stored session is checked with the hub when the form opens again.
            form = Ui.Show(new AttendanceForm(Hub.Device));
            Ui.Until(() => Status(form).StartsWith("Amina Rahman (E100)"));
            // The hub's status reply carries the shift's task and handover, so these fields prove
            // the saved notes came back from the hub.
            Assert.Equal("Wrote the weekly report", form.Get<TextBox>("task").Text);
            Assert.Equal("Call the supplier at ten", form.Get<TextBox>("handover").Text);

            // Before eight hours the hub asks for a reason, and the departure is recorded with it.
            Ui.Answer = dialog =>
            {
                // Every other dialog gets Yes; the reason dialog gets its only text box filled and
                // OK.
                if (dialog.Text != "Short attendance - reason required") return DialogResult.Yes;
                dialog.Controls.OfType<TextBox>().Single().Text = "Doctor's appointment";
                return DialogResult.OK;
            };
            // The hub counts attended seconds as elapsed time minus finished and ongoing break; a
            // few seconds after login that is far under 28800, so it answers 409
            // EARLY_LEAVE_REASON_REQUIRED until a reason is sent.
            form.Press("End shift / Logout");
            Ui.Until(() => Status(form).EndsWith("Shift ended. Activity tracking is unchanged."));
            Assert.Contains("Short attendance - reason required", Ui.Seen);
            Assert.False(File.Exists(stored));
            Assert.True(form.Get<Button>("login").Enabled);
        });
    }

    [Fact]
    public void ARequestedAccountWaitsForApproval()
    {
        Ui.Run(() =>
        {
            Ui.Answer = form => DialogResult.OK;
            // Registered employees stay in the hub's memory for the run, so a fixed code would get
            // 409 "already taken" on a second run of this test.
            var code = "N" + Guid.NewGuid().ToString("N").Substring(0, 6);
            var attendance = Ui.Show(new AttendanceForm(Hub.Device));
            attendance.Get<TextBox>("code").Text = code;
            attendance.Get<TextBox>("name").Text = "New Starter";
            // Five characters fail the hub's 10-character minimum, which is checked before the
            // code is looked up.
            attendance.Get<TextBox>("password").Text = "short";
            attendance.Press("Request account (admin approves)");
            // Each step waits for one more entry in Seen because every hub answer here ends in a
            // dialog.
            Ui.Until(() => Ui.Seen.Count == 1);
            attendance.Get<TextBox>("password").Text = "long-enough-password";
            attendance.Press("Request account (admin approves)");
            Ui.Until(() => Ui.Seen.Count == 2);
            attendance.Get<TextBox>("password").Text = "long-enough-password";
            // New accounts are stored with Approved false, so the correct password still gets 403
            // from the hub.
            attendance.Press("Login / Start attendance");
            Ui.Until(() => Ui.Seen.Count == 3);
            Assert.Equal(new[] { "The password needs at least 10 characters.", "Account requested. An admin must approve it before you can log in.", "This account is waiting for admin approval." }, Ui.Seen);
        });
    }

    [Fact]
    public void AStoredSessionTheHubNoLongerKnowsIsDropped()
    {
        Ui.Run(() =>
        {
            Directory.CreateDirectory(Path.GetDirectoryName(stored));
            // A 64-character token the hub has not issued, encrypted for the current user, is not
            // in the hub's sessions dictionary, so the hub answers 401 with the expired-session
            // message.
            File.WriteAllBytes(stored, ProtectedData.Protect(Encoding.UTF8.GetBytes(new string('b', 64)), null, DataProtectionScope.CurrentUser));
            var form = Ui.Show(new AttendanceForm(Hub.Device));
            Ui.Until(() => Ui.Seen.Count == 1);
            Assert.Equal("Attendance session expired. Log in again.", Ui.Seen[0]);
            Assert.False(File.Exists(stored));
            Assert.True(form.Get<Button>("login").Enabled);
        });
    }

    [Fact]
    public void TheMorningChecklistCompletesHoldsAndReopensTasks()
    {
        Ui.Run(() =>
        {
            Ui.Answer = CloseLoadedChecklist;
            var attendance = LogIn("E100", "morning-pass-100");
            Ui.Answer = form => DialogResult.OK;
            // The checklist is opened directly with the session token read from the attendance
            // form.
            var tasks = Ui.Show(new DailyTasksForm(Hub.Device, attendance.Get<string>("sessionToken")));
            var list = tasks.Get<ListBox>("list");
            Ui.Until(() => tasks.Get<Label>("status").Text != "");
            // The hub's day is UTC plus six hours, so the post is expected to carry the date
            // computed the same way.
            var today = DateTime.UtcNow.AddHours(6).ToString("yyyy-MM-dd");
            // Matches the "] title - " part of an item, which sits between the bracketed status
            // and the day.
            Func<string, int> find = title => list.Items.Cast<string>().ToList().FindIndex(i => i.Contains("] " + title + " - "));
            // A held task from an earlier day stays listed because the hub keeps earlier PENDING
            // or HOLD tasks for the MORNING label.
            Assert.Contains("[HOLD] Update the price list - 2026-01-05", list.Items.Cast<string>());
            int post = find("Publish the morning product post");
            Assert.EndsWith(" - " + today, (string)list.Items[post]);

            // After each press the refresh button coming back enabled marks the hub's reply as
            // applied; the post is found again by title before its status prefix is checked.
            Action<string, string> change = (button, expected) =>
            {
                tasks.Press(button);
                Ui.Until(() => tasks.Get<Button>("refresh").Enabled);
                Assert.StartsWith(expected, (string)list.Items[find("Publish the morning product post")]);
            };
            list.SelectedIndex = post;
            tasks.Get<TextBox>("proof").Text = "https://example.org/morning-post";
            change("Mark complete / save link", "[COMPLETED]");
            // Refreshing reloads from the hub, so the status and link must have been stored there,
            // not only in the form.
            change("Refresh task queue", "[COMPLETED]");
            Assert.Equal("https://example.org/morning-post", tasks.Get<TextBox>("proof").Text);

            tasks.Get<TextBox>("reason").Text = " ";
            tasks.Press("Hold / waiting");
            // This text differs from the hub's 400 message, so a whitespace-only reason is refused
            // by the form before any request.
            Assert.Equal("Enter a reason for Hold or Cancel.", Ui.Seen.Last());
            tasks.Get<TextBox>("reason").Text = "Waiting for the photos";
            change("Hold / waiting", "[HOLD]");
            // The hub asks for a reason only for HOLD and CANCELLED, so reopening to PENDING goes
            // through with the reason still filled.
            change("Reopen / pending", "[PENDING]");
        });
    }

    [Fact]
    public void TheNightShiftHasNoChecklist()
    {
        Ui.Run(() =>
        {
            Ui.Answer = form => DialogResult.OK;
            var attendance = Ui.Show(new AttendanceForm(Hub.Device));
            attendance.Press("Daily checklist");
            Assert.Equal(new[] { "Log in for attendance first." }, Ui.Seen);
            attendance.Dispose();
            // The hub's filter gives tasks only to MORNING and, from 15:00 Dhaka time, EVENING, so
            // this night employee gets an empty list.
            attendance = LogIn("E300", "night-pass-300");
            // Half a second gives a checklist that would open after login time to reach Seen.
            Ui.Wait(0.5);
            Assert.DoesNotContain(Checklist, Ui.Seen);
            var tasks = Ui.Show(new DailyTasksForm(Hub.Device, attendance.Get<string>("sessionToken")));
            Ui.Until(() => tasks.Get<Label>("status").Text != "");
            Assert.Equal("Night shift: free of daily tasks; available for client messages.", tasks.Get<Label>("status").Text);
            Assert.Empty(tasks.Get<ListBox>("list").Items);
        });
    }
}
