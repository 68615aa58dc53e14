/*
 * A Windows Forms window that records employee arrival, breaks, work notes and departure against a
 * remote attendance service, kept apart from device activity tracking. Every button ends up in
 * Send, which posts a JSON action to the service with the device credential as a bearer token and,
 * once logged in, the session token the server issued. That token is stored DPAPI-encrypted for
 * the current Windows user and reloaded in the constructor, so a status request restores the shift
 * when the form is shown. Each response can replace the shift dictionary and re-anchor server
 * time, and the one-second timer recomputes the attendance figures from both. A busy flag lets
 * only one request run at a time and drives which controls are enabled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

public class AttendanceForm : Form {
    /// <summary>
    /// credential goes out as the bearer token on every request; config is the path of the
    /// encrypted session-token file under local application data.
    /// </summary>
    private readonly string credential, config;
    private readonly HttpClient client = new HttpClient();
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();
    private readonly TextBox code = new TextBox(), name = new TextBox(), password = new TextBox(), task = new TextBox(), handover = new TextBox();
    private readonly Label status = new Label(), timerLabel = new Label();
    private readonly Timer clock = new Timer();
    /// <summary>
    /// Measures time since the last response carrying serverNow, so serverNow plus this elapsed
    /// time estimates the current server time without relying on the local clock.
    /// </summary>
    private readonly Stopwatch sinceServer = new Stopwatch();
    /// <summary>
    /// Shift fields from the latest response that included a shift; while null, TickClock leaves
    /// the timer label unchanged.
    /// </summary>
    private Dictionary<string, object> activeShift;
    private DateTime serverNow = DateTime.UtcNow;
    private readonly Button login = new Button(), register = new Button(), pause = new Button(), resume = new Button(), logout = new Button(), save = new Button(), refresh = new Button();
    private string sessionToken;
    /// <summary>
    /// Set for the whole of a Send call, so clicks that arrive during an await are ignored.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Set only while the early-leave retry of logout runs, and only then added to the logout
    /// payload.
    /// </summary>
    private string earlyLeaveReason;
    public AttendanceForm(string deviceCredential) {
        config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TeldeRelWorkAgent", "attendance.dat");
        credential = deviceCredential;
        Text = "Employee attendance - separate from activity tracking";
        ClientSize = new Size(630, 760); Font = new Font("Segoe UI", 10f); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; StartPosition = FormStartPosition.CenterParent;
        Label("Login records arrival. End shift / Logout records departure.\nThis does NOT start or stop device activity tracking. No website access needed.\nPC shutdown does not end attendance: always log out before leaving.", 20, 16, 590, 75);
        Label("Employee ID", 20, 98, 270, 24); code.SetBounds(20, 124, 275, 28); Controls.Add(code);
        Label("Name (only for registration)", 320, 98, 290, 24); name.SetBounds(320, 124, 290, 28); Controls.Add(name);
        Label("Password (10+ characters for new accounts)", 20, 163, 590, 24); password.SetBounds(20, 189, 590, 28); password.UseSystemPasswordChar = true; Controls.Add(password);
        Configure(login, "Login / Start attendance", 20, 232, 285, async (s, e) => await Send("login")); Configure(register, "Request account (admin approves)", 320, 232, 290, async (s, e) => await Send("register"));
        status.SetBounds(20, 282, 590, 60); status.Text = "Not logged in for attendance. Device activity is unaffected."; Controls.Add(status);
        timerLabel.SetBounds(20, 345, 590, 44); Controls.Add(timerLabel);
        Configure(pause, "Start break", 20, 400, 135, async (s, e) => await Send("break")); Configure(resume, "End break", 170, 400, 135, async (s, e) => await Send("resume")); Configure(refresh, "Refresh status", 320, 400, 135, async (s, e) => await Send("status"));
        Button checklist = new Button();
        Configure(checklist, "Daily checklist", 470, 400, 140, (s, e) => { if (string.IsNullOrEmpty(sessionToken)) { MessageBox.Show("Log in for attendance first."); return; } using (DailyTasksForm form = new DailyTasksForm(credential, sessionToken)) form.ShowDialog(this); });
        Label("Current task / completed work (work notes only; no secrets)", 20, 450, 590, 24); task.SetBounds(20, 478, 590, 65); task.Multiline = true; task.MaxLength = 1000; Controls.Add(task);
        Label("Handover for the next shift", 20, 554, 590, 24); handover.SetBounds(20, 580, 590, 65); handover.Multiline = true; handover.MaxLength = 2000; Controls.Add(handover);
        Configure(save, "Save task / handover", 20, 672, 285, async (s, e) => await Send("task")); Configure(logout, "End shift / Logout", 320, 672, 290, async (s, e) => { if (MessageBox.Show("Record your departure now? Saved task/handover will stay in your employee report. Device activity tracking continues independently.", "End attendance", MessageBoxButtons.YesNo) == DialogResult.Yes) await Send("logout"); });
        Label("Save notes before logout. Closing this window does not end attendance.", 20, 715, 590, 24);
        client.Timeout = TimeSpan.FromSeconds(15);
        // Any failure to read or decrypt the file, such as no file or a file written under another
        // Windows user, leaves sessionToken null and the form starts logged out.
        try { sessionToken = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(config), null, DataProtectionScope.CurrentUser)); } catch { }
        UpdateControls();
        // A restored token gets a status call once the window is visible, which refills the shift,
        // the status text and the notes.
        Shown += async (s, e) => { if (!string.IsNullOrEmpty(sessionToken)) await Send("status"); };
        clock.Interval = 1000; clock.Tick += (s, e) => TickClock(); clock.Start();
        FormClosed += (s, e) => { clock.Stop(); clock.Dispose(); client.Dispose(); };
    }
    /// <summary>
    /// Parses a server timestamp with the invariant culture; RoundtripKind keeps any Z or offset,
    /// and the result is converted to UTC so all arithmetic compares like with like.
    /// </summary>
    private static DateTime Stamp(object value) { return DateTime.Parse(Convert.ToString(value), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind).ToUniversalTime(); }
    /// <summary>
    /// Hours are not wrapped at 24, so 93784 seconds gives "26:03:04"; negative input shows as
    /// 00:00:00.
    /// </summary>
    private static string Duration(double seconds) { TimeSpan t = TimeSpan.FromSeconds(Math.Max(0, seconds)); return ((int)t.TotalHours).ToString("00") + ":" + t.Minutes.ToString("00") + ":" + t.Seconds.ToString("00"); }
    private void TickClock() {
        if (activeShift == null) return;
        // After the shift has ended the clock freezes at endedAt instead of advancing.
        DateTime now = activeShift["endedAt"] != null ? Stamp(activeShift["endedAt"]) : serverNow.Add(sinceServer.Elapsed);
        // Example: start 09:00, estimated now 13:00, breakSeconds 1800 gives 14400 - 1800 = 12600
        // s, shown as 03:30:00.
        double attendanceSeconds = Math.Max(0, (now - Stamp(activeShift["startedAt"])).TotalSeconds - Convert.ToInt32(activeShift["breakSeconds"]));
        // A break still in progress is not yet included in breakSeconds, so its running length is
        // subtracted here.
        if (activeShift["breakStartedAt"] != null) attendanceSeconds = Math.Max(0, attendanceSeconds - (now - Stamp(activeShift["breakStartedAt"])).TotalSeconds);
        double remaining = Math.Max(0, 28800 - attendanceSeconds);
        // Can be negative once the scheduled end has passed.
        double remainingToScheduled = (Stamp(activeShift["scheduledEndAt"]) - now).TotalSeconds;
        // Remaining shows the larger of the two targets: with 12600 s worked and 18000 s left
        // until the scheduled end, 16200 vs 18000 gives 05:00:00. The extra figure reads 00:00:00
        // until 8 hours are exceeded, and six hours are added to UTC for the displayed local end
        // time.
        timerLabel.Text = "Attendance (breaks excluded): " + Duration(Math.Min(28800, attendanceSeconds)) + "   Remaining: " + Duration(Math.Max(remaining, remainingToScheduled)) + "\nExtra beyond 8h: " + Duration(attendanceSeconds - 28800) + " | Shift end: " + Stamp(activeShift["scheduledEndAt"]).AddHours(6).ToString("dd MMM HH:mm") + " Dhaka";
    }
    /// <summary>
    /// Returns the trimmed reason, or null if the dialog is cancelled or the text is blank.
    /// </summary>
    private string AskEarlyReason() {
        using (Form dialog = new Form()) {
            dialog.Text = "Short attendance - reason required"; dialog.ClientSize = new Size(500, 210); dialog.StartPosition = FormStartPosition.CenterParent;
            dialog.Controls.Add(new Label() { Text = "Eight hours excluding breaks / scheduled end are incomplete.\nThis will NOT be full attendance. Enter the reason for leaving:", Left = 15, Top = 15, Width = 470, Height = 45 });
            TextBox reason = new TextBox() { Multiline = true, MaxLength = 500, Left = 15, Top = 65, Width = 470, Height = 80 }; dialog.Controls.Add(reason);
            Button ok = new Button() { Text = "Record early departure", DialogResult = DialogResult.OK, Left = 15, Top = 160, Width = 270, Height = 32 }; dialog.Controls.Add(ok);
            Button cancel = new Button() { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 300, Top = 160, Width = 185, Height = 32 }; dialog.Controls.Add(cancel); dialog.CancelButton = cancel;
            return dialog.ShowDialog(this) == DialogResult.OK && !string.IsNullOrWhiteSpace(reason.Text) ? reason.Text.Trim() : null;
        }
    }
    private void Label(string text, int x, int y, int w, int h) { Controls.Add(new Label() { Text = text, Left = x, Top = y, Width = w, Height = h }); }
    private void Configure(Button button, string text, int x, int y, int w, EventHandler handler) { button.Text = text; button.SetBounds(x, y, w, 34); button.Click += handler; Controls.Add(button); }
    /// <summary>
    /// The login fields and the session actions are never enabled together, and none of them are
    /// while a request is running.
    /// </summary>
    private void UpdateControls() { bool logged = !string.IsNullOrEmpty(sessionToken); login.Enabled = register.Enabled = code.Enabled = name.Enabled = password.Enabled = !busy && !logged; pause.Enabled = resume.Enabled = logout.Enabled = refresh.Enabled = save.Enabled = task.Enabled = handover.Enabled = !busy && logged; }
    /// <summary>
    /// Mirrors sessionToken to disk: a null or empty token deletes the file, and any other value
    /// overwrites it encrypted for the current user.
    /// </summary>
    private void StoreSession() {
        Directory.CreateDirectory(Path.GetDirectoryName(config));
        if (string.IsNullOrEmpty(sessionToken)) { if (File.Exists(config)) File.Delete(config); }
        else File.WriteAllBytes(config, ProtectedData.Protect(Encoding.UTF8.GetBytes(sessionToken), null, DataProtectionScope.CurrentUser));
    }
    private async Task Send(string action) {
        if (busy) return; busy = true; UpdateControls();
        try {
            Dictionary<string, object> payload = new Dictionary<string, object> { { "action", action }, { "pcName", Environment.MachineName } };
            // Login and register send the typed credentials; every other action relies on the
            // stored session token.
            if (action == "register" || action == "login") { payload["code"] = code.Text.Trim(); payload["password"] = password.Text; if (action == "register") payload["name"] = name.Text.Trim(); }
            else { payload["sessionToken"] = sessionToken; if (action == "task") { payload["task"] = task.Text; payload["handover"] = handover.Text; } if (action == "logout" && !string.IsNullOrEmpty(earlyLeaveReason)) payload["earlyLeaveReason"] = earlyLeaveReason; }
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, "https://attendance.example/api/device-attendance")) {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credential); request.Content = new StringContent(json.Serialize(payload), Encoding.UTF8, "application/json");
                using (HttpResponseMessage response = await client.SendAsync(request)) {
                    Dictionary<string, object> body;
                    // A body that cannot be parsed as JSON is reported as an invalid response
                    // whatever the status code was.
                    try { body = json.Deserialize<Dictionary<string, object>>(await response.Content.ReadAsStringAsync()); }
                    catch { throw new Exception("Attendance service returned an invalid response. Retry or contact your administrator."); }
                    if (!response.IsSuccessStatusCode) {
                        // The server refused a short-shift logout. A reason is asked for, and busy
                        // is cleared first so the nested logout call is not rejected by its own
                        // guard. Cancelling leaves the shift open and returns without an error
                        // message.
                        if (body != null && body.ContainsKey("code") && Convert.ToString(body["code"]) == "EARLY_LEAVE_REASON_REQUIRED") { earlyLeaveReason = AskEarlyReason(); if (!string.IsNullOrEmpty(earlyLeaveReason)) { busy = false; await Send("logout"); earlyLeaveReason = null; } return; }
                        // A 401 on anything but login drops the saved token, so the user is back
                        // at the login fields.
                        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && action != "login") { sessionToken = null; StoreSession(); }
                        throw new Exception(body != null && body.ContainsKey("error") ? Convert.ToString(body["error"]) : "Attendance request failed.");
                    }
                    // Re-anchors the server-time estimate used by TickClock.
                    if (body.ContainsKey("serverNow")) { serverNow = Stamp(body["serverNow"]); sinceServer.Restart(); }
                    if (body.ContainsKey("sessionToken")) { sessionToken = Convert.ToString(body["sessionToken"]); StoreSession(); password.Clear(); }
                    // A message response, such as one for a registration request, is shown and
                    // ends handling here, before any shift data is read.
                    if (body.ContainsKey("message")) { MessageBox.Show(Convert.ToString(body["message"])); password.Clear(); return; }
                    if (body.ContainsKey("shift") && body["shift"] != null) {
                        Dictionary<string, object> shift = (Dictionary<string, object>)body["shift"];
                        // Refreshes the timer label immediately instead of waiting for the next
                        // tick.
                        activeShift = shift; TickClock();
                        Dictionary<string, object> employee = (Dictionary<string, object>)body["employee"];
                        bool ended = shift.ContainsKey("endedAt") && shift["endedAt"] != null, onBreak = shift.ContainsKey("breakStartedAt") && shift["breakStartedAt"] != null;
                        status.Text = employee["name"] + " (" + employee["code"] + ")\nArrival: " + Stamp(shift["startedAt"]).AddHours(6).ToString("dd MMM yyyy HH:mm") + " Dhaka\n" + (ended ? "Shift ended. Activity tracking is unchanged." : onBreak ? "Attendance is on break." : "Attendance is open. Log out before leaving.");
                        // Only login and status overwrite the note boxes, so saving or starting a
                        // break does not replace text being edited.
                        if (action == "login" || action == "status") { task.Text = Convert.ToString(shift["task"]); handover.Text = Convert.ToString(shift["handover"]); }
                        // An ended shift clears the session, so the next attendance needs a fresh
                        // login.
                        if (ended) { sessionToken = null; StoreSession(); }
                        // After login to an open shift the daily checklist opens automatically,
                        // except for employees whose shift label is NIGHT.
                        if (action == "login" && !ended && Convert.ToString(employee["shiftLabel"]) != "NIGHT") {
                            using (DailyTasksForm checklist = new DailyTasksForm(credential, sessionToken)) checklist.ShowDialog(this);
                        }
                    }
                }
            }
        } catch (Exception error) { if (!IsDisposed) MessageBox.Show(error.Message, "Attendance"); }
        finally { busy = false; if (!IsDisposed) UpdateControls(); }
    }
}
