/*
 * A Windows Forms dialog that shows a daily task checklist from a remote endpoint and lets the
 * user change the selected task's status. Every button, and the form's first display, goes through
 * Send. Send posts a JSON payload with a bearer credential and a session token, then rebuilds the
 * task list from the reply. A null status means a plain refresh, and any other value updates the
 * selected task. The busy flag and the disabled controls keep one request in flight at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

public class DailyTasksForm : Form
{
    readonly string credential;
    readonly string sessionToken;
    readonly HttpClient client = new HttpClient();
    readonly JavaScriptSerializer json = new JavaScriptSerializer();
    readonly ListBox list = new ListBox();
    readonly TextBox proof = new TextBox();
    readonly TextBox reason = new TextBox();
    readonly Label status = new Label();
    readonly Button complete = new Button();
    readonly Button reopen = new Button();
    readonly Button refresh = new Button();
    readonly Button hold = new Button();
    readonly Button cancel = new Button();
    /// <summary>
    /// Holds the server's task dictionaries in the same order as the list box rows, so
    /// list.SelectedIndex indexes straight into it. Send clears and refills both together.
    /// </summary>
    readonly List<Dictionary<string, object>> tasks = new List<Dictionary<string, object>>();
    /// <summary>
    /// Set while a request is in flight. Send returns at once when it is set, so repeated clicks
    /// are ignored.
    /// </summary>
    bool busy;

    public DailyTasksForm(string deviceCredential, string attendanceToken)
    {
        credential = deviceCredential;
        sessionToken = attendanceToken;
        Text = "Daily work - morning primary / evening fallback";
        ClientSize = new Size(650, 575);
        Font = new Font("Segoe UI", 10);
        StartPosition = FormStartPosition.CenterParent;
        Controls.Add(new Label { Text = "Morning owns the daily work; evening takes unfinished work after 15:00.\nNight has no daily checklist. Hold = waiting for input. Cancel = no work needed.\nA reason is required for Hold/Cancel. Changes are saved with your employee ID.", Left = 20, Top = 15, Width = 610, Height = 60 });
        list.SetBounds(20, 80, 610, 170);
        list.HorizontalScrollbar = true;
        Controls.Add(list);
        // Loads the selected task's link and reason into the edit boxes. The reason falls back to
        // empty text when the task has no reason key.
        list.SelectedIndexChanged += (s, e) => { if (list.SelectedIndex >= 0) { proof.Text = Convert.ToString(tasks[list.SelectedIndex]["proofUrl"]); reason.Text = tasks[list.SelectedIndex].ContainsKey("reason") ? Convert.ToString(tasks[list.SelectedIndex]["reason"]) : ""; } };

        Controls.Add(new Label { Text = "Published work link (optional, http/https)", Left = 20, Top = 260, Width = 610, Height = 24 });
        proof.SetBounds(20, 286, 610, 28);
        proof.MaxLength = 2000;
        Controls.Add(proof);
        Controls.Add(new Label { Text = "Reason / handover (e.g. no ad material, waiting for approval)", Left = 20, Top = 325, Width = 610, Height = 24 });
        reason.SetBounds(20, 352, 610, 70);
        reason.Multiline = true;
        reason.MaxLength = 1000;
        Controls.Add(reason);

        complete.Text = "Mark complete / save link";
        complete.SetBounds(20, 438, 200, 34);
        complete.Click += async (s, e) => await Send("COMPLETED");
        Controls.Add(complete);
        hold.Text = "Hold / waiting";
        hold.SetBounds(235, 438, 180, 34);
        hold.Click += async (s, e) => await Send("HOLD");
        Controls.Add(hold);
        cancel.Text = "Cancel / not needed";
        cancel.SetBounds(430, 438, 200, 34);
        // The confirmation comes first. The non-empty reason check runs inside Send, so an empty
        // reason is reported only after the user answers Yes.
        cancel.Click += async (s, e) => { if (MessageBox.Show("Cancel this daily task as not needed? Evening will not receive cancelled work. Enter a reason first.", "Cancel daily work", MessageBoxButtons.YesNo) == DialogResult.Yes) await Send("CANCELLED"); };
        Controls.Add(cancel);
        reopen.Text = "Reopen / pending";
        reopen.SetBounds(20, 488, 285, 34);
        reopen.Click += async (s, e) => await Send("PENDING");
        Controls.Add(reopen);
        refresh.Text = "Refresh task queue";
        refresh.SetBounds(320, 488, 310, 34);
        refresh.Click += async (s, e) => await Send(null);
        Controls.Add(refresh);
        status.SetBounds(20, 538, 610, 30);
        Controls.Add(status);
        client.Timeout = TimeSpan.FromSeconds(15);
        // Loads the queue once the form is visible, using the same refresh path as the Refresh
        // button.
        Shown += async (s, e) => await Send(null);
        FormClosed += (s, e) => client.Dispose();
    }

    async Task Send(string nextStatus)
    {
        // Skips the call while a request is pending, so a second click during a send does nothing.
        if (busy) return;
        int selected = list.SelectedIndex;
        // Status changes need a selected row. A refresh (null) does not.
        if (nextStatus != null && selected < 0) { MessageBox.Show("Select a task first."); return; }
        if ((nextStatus == "HOLD" || nextStatus == "CANCELLED") && string.IsNullOrWhiteSpace(reason.Text)) { MessageBox.Show("Enter a reason for Hold or Cancel."); return; }
        busy = true;
        // Controls stay disabled until the finally block, so the selection and the tasks list
        // cannot change while the request runs.
        complete.Enabled = reopen.Enabled = refresh.Enabled = hold.Enabled = cancel.Enabled = list.Enabled = false;
        // Any failure, including a timeout after the 15 seconds set on the client, is shown in a
        // message box unless the form has been disposed. The finally block always clears busy and
        // re-enables the controls.
        try
        {
            var payload = new Dictionary<string, object>();
            // The server tells a refresh from an update by this action value. Update fields are
            // added only when a status is given.
            payload.Add("action", nextStatus == null ? "status" : "checklist");
            payload.Add("pcName", Environment.MachineName);
            payload.Add("sessionToken", sessionToken);
            // Reads the id from the task at the index captured before the request, which still
            // matches the list because the list is disabled.
            if (nextStatus != null) { payload["taskId"] = Convert.ToString(tasks[selected]["id"]); payload["status"] = nextStatus; payload["reason"] = reason.Text.Trim(); payload["proofUrl"] = proof.Text.Trim(); }
            using (var request = new HttpRequestMessage(HttpMethod.Post, "https://www.worktracker.example/api/device-attendance"))
            {
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", credential);
                request.Content = new StringContent(json.Serialize(payload), Encoding.UTF8, "application/json");
                using (var response = await client.SendAsync(request))
                { Dictionary<string,object> result; try { result = json.Deserialize<Dictionary<string,object>>(await response.Content.ReadAsStringAsync()); } catch { throw new Exception("Invalid server response. Retry later."); } if (!response.IsSuccessStatusCode) throw new Exception(result.ContainsKey("error") ? Convert.ToString(result["error"]) : "Task update failed.");
                    tasks.Clear(); list.Items.Clear();
                    foreach (object raw in (IEnumerable)result["dailyTasks"]) { var t = (Dictionary<string,object>)raw; tasks.Add(t); list.Items.Add("[" + Convert.ToString(t["status"]) + "] " + Convert.ToString(t["title"]) + " - " + Convert.ToString(t["day"])); }
                    // Restores the prior row, clamped to the new range. For example, with row 5
                    // selected and 3 tasks returned, row 2 is selected. With no prior selection
                    // (-1), row 0 is selected.
                    if (tasks.Count > 0) list.SelectedIndex = Math.Min(Math.Max(selected, 0), tasks.Count - 1);
                    var employee = (Dictionary<string,object>)result["employee"];
                    // The night label wins over everything else. After that comes the empty-queue
                    // text, then a refresh or save message chosen by whether a status was sent.
                    status.Text = Convert.ToString(employee["shiftLabel"]) == "NIGHT" ? "Night shift: free of daily tasks; available for client messages." : (tasks.Count == 0 ? "No pending work for your shift. Completed/cancelled work is not handed over." : (nextStatus == null ? "Queue refreshed (up to 300 tasks, including unresolved backlog)." : "Status and your employee ID saved to the shared daily record."));
                }
            }
        }
        catch (Exception exception) { if (!IsDisposed) MessageBox.Show(exception.Message, "Daily tasks"); }
        finally { busy = false; if (!IsDisposed) complete.Enabled = reopen.Enabled = refresh.Enabled = hold.Enabled = cancel.Enabled = list.Enabled = true; }
    }
}
