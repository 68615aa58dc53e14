/*
 * A Windows Forms tray app. Once the user consents, it posts an idle or active status event to a
 * Hub endpoint every 30 seconds, authenticated with a 64-hex device credential, and it hosts a
 * WebView2 page on one fixed origin that drives the same controls through JSON web messages. A
 * per-user named mutex allows one instance, and a second launch signals a named event that the
 * running instance polls to show its window. Settings and an attendance token are stored per
 * Windows user with DPAPI. The tracking, sending and pendingPayload fields coordinate the timer,
 * the buttons and the web page, and the page receives a state snapshot on load, after navigations
 * and every ten seconds. An update check downloads an installer, compares its SHA-256 with the
 * release manifest, then starts it and closes the app.
 */
using System;
using System.Drawing;
using System.IO;
using System.Media;
using System.Net;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Net.Http;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Diagnostics;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using Timer = System.Windows.Forms.Timer;

/// <summary>
/// Main window and controller. The classic controls stay the source of state even when the WebView
/// covers them, because web messages only set their values and call the same methods.
/// </summary>
public class WorkAgent : Form
{
    /// <summary>
    /// Appears in the title, the payload's extensionVersion and the update comparison through new
    /// Version(AppVersion), so it must stay a parsable dotted version.
    /// </summary>
    private const string AppVersion = "0.5.6";
    /// <summary>
    /// Must pass IsWorkspacePage, or every web message from the loaded page is ignored and no state
    /// is pushed to it.
    /// </summary>
    private const string WorkspaceUrl = "https://www.workhub.example/workstation-app";
    /// <summary>
    /// The url box is never added to Controls. It only holds the Hub origin that ValidateSettings
    /// checks and Send posts to, and LoadConfig and SaveConfig pin it to the same constant.
    /// </summary>
    private readonly TextBox url, token;
    private readonly CheckBox consent, autoResume;
    private readonly Label state;
    private readonly Button start, pause;
    private readonly NotifyIcon tray;
    private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
    private readonly HttpClient client = new HttpClient();
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();
    private readonly string config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TeldeRelWorkAgent", "settings.dat");
    /// <summary>
    /// tracking means consent was given and the timer runs. sending blocks overlapping posts.
    /// exitRequested lets FormClosing really close instead of hiding to the tray.
    /// </summary>
    private bool tracking, sending, exitRequested;
    /// <summary>
    /// pendingPayload keeps an unsent body so a failed post is retried with the same clientEventId.
    /// syncRequestId echoes a server-issued id back on the next post.
    /// </summary>
    private string pendingPayload, syncRequestId;
    /// <summary>
    /// Static because Main opens the event before the form exists, and the form's reopen timer
    /// reads it.
    /// </summary>
    private static EventWaitHandle reopenEvent;
    private Timer reopenTimer;
    private WebView2 workspace;
    private Timer workspaceTimer;
    private Timer chatAlertTimer;
    private bool checkingChat;
    private string lastGuestAlert;
    /// <summary>
    /// Assigned in the constructor so the update button and the "check-updates" web message share
    /// one flow. The message handler null-checks it.
    /// </summary>
    private Func<System.Threading.Tasks.Task> checkUpdates;
    /// <summary>
    /// Set by "admin-login" and cleared by NavigationCompleted once the sign-in lands on the
    /// dashboard or profile page.
    /// </summary>
    private bool adminSignInPending;

    /// <summary>
    /// Layout for the user32 call. The size field must be set to the struct size before the call,
    /// or the call fails.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct LASTINPUTINFO { public uint size; public uint time; }
    [DllImport("user32.dll")] private static extern bool GetLastInputInfo(ref LASTINPUTINFO info);

    [STAThread]
    public static void Main()
    {
        // Forces TLS 1.2 for all HttpClient and WebRequest traffic in the process.
        ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // The mutex name is per Windows user in the Local namespace, so other users and sessions
        // can each run their own copy. created is false when it already exists.
        using (var single = new Mutex(true, @"Local\TeldeRelWorkStation-" + Environment.UserName, out bool created))
        {
            // Auto-reset, so each Set wakes exactly one WaitOne in the reopen timer and then
            // clears itself.
            reopenEvent = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\TeldeRelWorkStationOpen-" + Environment.UserName);
            // A second launch only asks the running instance to show itself and exits without
            // creating a form.
            if (!created) { reopenEvent.Set(); reopenEvent.Dispose(); return; }
            try { Application.Run(new WorkAgent()); }
            finally { reopenEvent.Dispose(); single.ReleaseMutex(); }
        }
    }

    public WorkAgent()
    {
        // Uses the executable's icon for both window and tray, falling back to the generic
        // application icon.
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
        // These sizes fit the classic layout only. They are replaced after LoadConfig with a
        // larger size for the WebView.
        Text = "TeldeRel Work Tracker " + AppVersion; ClientSize = new Size(560,540); MinimumSize = new Size(576,579); BackColor = Color.FromArgb(16,22,32); ForeColor = Color.White; Font = new Font("Segoe UI",10);
        AddLabel("TELDEREL  /  WORK TRACKER",24,20,510,26,15);
        AddLabel("PC: " + Environment.MachineName,24,57,510,24,10);
        url = new TextBox{ Text = "https://portal.workhub.example" };
        AddLabel("Connected to TeldeRel Hub automatically",24,95,510,22,10);
        autoResume = new CheckBox{Text="Remember consent and start tracking when this app opens"}; autoResume.SetBounds(24,121,510,30); Controls.Add(autoResume);
        AddLabel("First setup only: paste the pairing credential from your admin",24,160,510,22,10);
        token = new TextBox{ UseSystemPasswordChar = true}; token.SetBounds(24,185,510,28); Controls.Add(token);
        consent = new CheckBox{ Text = "I have read the notice and agree to start this work session." }; consent.SetBounds(24,227,510,40); Controls.Add(consent);
        AddLabel("Sends PC status and work-site interaction counts. Attendance saves\nyour submitted login and work notes. No background keystroke text,\nclipboard contents, screenshots or private messages are collected.",24,276,510,64,9);
        start = new Button{ Text = "Start work session", ForeColor = Color.Black, BackColor = Color.White}; start.SetBounds(24,349,240,34); start.Click += async (s,e) => await StartTracking(); Controls.Add(start);
        pause = new Button{ Text = "Pause tracking",ForeColor=Color.Black,BackColor=Color.White}; pause.SetBounds(280,349,254,34); pause.Click += (s,e) => Pause(); Controls.Add(pause);
        state = new Label{Text="Paused. Nothing is being collected."}; state.SetBounds(24,393,510,24); Controls.Add(state);
        var attendance = new Button{ Text = "Employee attendance / Login / Logout",ForeColor = Color.Black, BackColor = Color.White};
        attendance.SetBounds(24,433,510,32);
        attendance.Click += (s,e) => {
            // The same lowercase-hex rule as ValidateSettings. Uppercase hex or whitespace inside
            // the text fails here, though outer whitespace is trimmed.
            if(!Regex.IsMatch(token.Text.Trim(), "^[a-f0-9]{64}$")){ MessageBox.Show("Pair this PC with its device credential first."); return; }
            using(var dialog = new AttendanceForm(token.Text.Trim())) dialog.ShowDialog(this);
        };
        Controls.Add(attendance);
        var update = new Button{Text="Check for software updates",ForeColor=Color.Black,BackColor=Color.White};
        update.SetBounds(24,483,510,32);
        update.Click += async(s,e)=>await checkUpdates();
        // The flow reads the manifest, compares versions, asks the user, downloads with redirects
        // off, verifies the hash, then writes, starts and exits. Any throw lands in the catch, and
        // finally restores the button.
        checkUpdates=async()=>{
            update.Enabled=false;
            try{
                // The tick count makes each manifest URL unique, so a cached copy is not returned.
                string release=await client.GetStringAsync("https://portal.workhub.example/downloads/work-tracker/release.json?check="+DateTime.UtcNow.Ticks);
                var details=json.Deserialize<Dictionary<string,object>>(release);
                Version latest;
                // A missing or unparsable version throws a bare Exception, so the user sees the
                // generic failure text.
                if(!details.ContainsKey("version")||!Version.TryParse(Convert.ToString(details["version"]),out latest))throw new Exception();
                // Version compares each component as a number. 0.5.10 is newer than 0.5.6, while
                // an equal or lower version only reports that the app is current.
                if(latest<=new Version(AppVersion)){MessageBox.Show("You have the current version: "+AppVersion);return;}
                string notes=details.ContainsKey("releaseNotes")?Convert.ToString(details["releaseNotes"]): "Improvements and fixes. See the official download page for details.";
                // Caps the notes shown in the confirmation box at 4000 characters.
                if(notes.Length>4000)notes=notes.Substring(0,4000);
                if(!ConfirmUpdate(latest.ToString(),notes))return;
                string expectedHash=details.ContainsKey("installerSha256")?Convert.ToString(details["installerSha256"]):"";
                // Checked before downloading, so a manifest without a valid 64-hex hash never
                // triggers a download. Either letter case is accepted because VerifyInstaller
                // compares ignoring case.
                if(!Regex.IsMatch(expectedHash,"^[a-fA-F0-9]{64}$"))throw new Exception("Release is missing its installer verification hash.");
                update.Text="Downloading update...";
                byte[] installer;
                // With redirects off, a 3xx reply reaches EnsureSuccessStatusCode and throws, so
                // only this exact URL can supply the installer.
                using(var downloadHandler=new HttpClientHandler{AllowAutoRedirect=false})
                using(var downloader=new HttpClient(downloadHandler)) {
                    downloader.Timeout=TimeSpan.FromMinutes(2);
                    // A body over 16 MiB makes ReadAsByteArrayAsync throw. The two-minute timeout
                    // bounds a slow download.
                    downloader.MaxResponseContentBufferSize=16L*1024L*1024L;
                    using(var response=await downloader.GetAsync("https://portal.workhub.example/downloads/work-tracker/TorraNexSetup.exe?version="+latest)) {
                        response.EnsureSuccessStatusCode();
                        installer=await response.Content.ReadAsByteArrayAsync();
                    }
                }
                // Verify before any process is launched or local state changes.
                VerifyInstaller(installer,expectedHash);
                // The form may have closed during the awaits, and writing or launching after that
                // is skipped.
                if(IsDisposed||Disposing)return;
                // A fresh GUID folder per download means an earlier installer file is never reused
                // or overwritten.
                string folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"TeldeRelWorkAgent","Updates",Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(folder);
                string installerPath=Path.Combine(folder,"TorraNexSetup.exe");
                File.WriteAllBytes(installerPath,installer);
                Process.Start(new ProcessStartInfo(installerPath){UseShellExecute=true});
                // exitRequested lets FormClosing run full cleanup instead of hiding to the tray.
                exitRequested=true;Close();
            }catch(Exception ex){if(!IsDisposed)MessageBox.Show("Update was not installed: "+ex.Message+"\nYou can retry or visit https://portal.workhub.example/work-tracker");}
            finally{if(!update.IsDisposed){update.Enabled=true;update.Text="Check for software updates";}}
        };
        Controls.Add(update);
        tray = new NotifyIcon{Icon=Icon,Text="TeldeRel Work Tracker - paused",Visible=true};
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open tracker",null,(s,e)=>{Show();WindowState=FormWindowState.Normal;Activate();});
        menu.Items.Add("Pause tracking",null,(s,e)=>Pause());
        menu.Items.Add("Exit",null,(s,e)=>{exitRequested=true;Close();});
        tray.ContextMenuStrip=menu; tray.DoubleClick += (s,e)=>{Show();WindowState=FormWindowState.Normal;Activate();};
        // Every tick skips sending while paused, and Send itself also skips ticks that arrive
        // during an in-flight post.
        timer.Interval = 30000; timer.Tick += async (s,e) => { if (tracking) await Send(false); };
        client.Timeout = TimeSpan.FromSeconds(15);
        // A user close without exitRequested is cancelled and the window hides to the tray. Any
        // other close reason, including Windows shutdown, stops tracking and disposes the timers,
        // WebView, tray icon and HTTP client.
        FormClosing += (s,e) => { if (e.CloseReason==CloseReason.UserClosing && !exitRequested){ e.Cancel=true; Hide(); tray.ShowBalloonTip(4000,"TeldeRel Work Tracker",tracking?"Work tracking continues. Use the tray icon to open, pause or exit.":"Tracker is paused in the tray. Use its icon to open or exit.",ToolTipIcon.Info); } else { tracking=false; timer.Stop(); if(reopenTimer!=null) reopenTimer.Dispose(); DisposeWorkspace(); tray.Visible=false; tray.Dispose(); client.Dispose(); } };
        // Must run after the checkboxes exist, because it sets both from the saved "yes"/"no"
        // flag.
        LoadConfig();
        ClientSize = new Size(1180,800);
        MinimumSize = new Size(940,640);
        reopenTimer = new Timer{Interval=500};
        // Checks every 500 ms without blocking. A signal from a second launch is consumed by
        // WaitOne(0) and restores the window.
        reopenTimer.Tick += (s,e)=>{if(reopenEvent!=null&&reopenEvent.WaitOne(0)){Show();WindowState=FormWindowState.Normal;Activate();}};
        reopenTimer.Start();
        // The WebView setup starts without waiting, so auto-resume can begin sending while the
        // page loads. Auto-start needs both boxes, which LoadConfig sets together.
        Shown += async (s,e)=>{var initializing=InitializeWorkspace(); if(autoResume.Checked&&consent.Checked)await StartTracking(); await initializing;};
    }

    private static void VerifyInstaller(byte[] binary, string expected)
    {
        string actual;
        // BitConverter gives uppercase hex pairs joined by dashes. Removing the dashes leaves 64
        // characters comparable to the manifest value.
        using(var hash=SHA256.Create()) actual=BitConverter.ToString(hash.ComputeHash(binary)).Replace("-","");
        if(!string.Equals(actual,expected,StringComparison.OrdinalIgnoreCase))
            throw new Exception("Installer verification failed. The release may still be deploying. Try again later.");
    }

    private bool ConfirmUpdate(string latest, string notes)
    {
        using(var dialog=new Form())
        {
            dialog.Text="New update available";dialog.ClientSize=new Size(520,370);dialog.StartPosition=FormStartPosition.CenterParent;dialog.FormBorderStyle=FormBorderStyle.FixedDialog;dialog.MaximizeBox=false;dialog.MinimizeBox=false;dialog.Font=Font;
            var heading=new Label{Text="Current version: "+AppVersion+"    New version: "+latest,Left=20,Top=20,Width=480,Height=30};
            var details=new TextBox{Text=notes,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Left=20,Top=60,Width=480,Height=180};
            var note=new Label{Text="Downloads and verifies the official installer, then closes this app.\nReview the installer and click Install. Windows may request approval.",Left=20,Top=252,Width=480,Height=55};
            var yes=new Button{Text="Update now",DialogResult=DialogResult.OK,Left=20,Top=320,Width=230,Height=32};
            var no=new Button{Text="Later",DialogResult=DialogResult.Cancel,Left=270,Top=320,Width=230,Height=32};
            dialog.Controls.AddRange(new Control[]{heading,details,note,yes,no});dialog.AcceptButton=yes;dialog.CancelButton=no;
            // Only the Update now button, or Enter through AcceptButton, returns OK. Closing the
            // box or pressing Escape counts as Later.
            return dialog.ShowDialog(this)==DialogResult.OK;
        }
    }

    private void AddLabel(string text,int x,int y,int w,int h,int size)
    { var l = new Label{Text=text}; l.SetBounds(x,y,w,h); l.Font=new Font("Segoe UI",size); Controls.Add(l); }
    private bool ValidateSettings()
    {
        Uri origin;
        if(!Uri.TryCreate(url.Text.Trim(),UriKind.Absolute,out origin) || origin.Scheme!="https" || origin.AbsolutePath!="/" || !string.IsNullOrEmpty(origin.Query) || !string.IsNullOrEmpty(origin.UserInfo)){MessageBox.Show("Enter the HTTPS origin of your Hub, without a path.");return false;}
        if(!Regex.IsMatch(token.Text.Trim(),"^[a-f0-9]{64}$")){MessageBox.Show("Paste the 64-character device credential from Hub.");return false;}
        if(!consent.Checked){MessageBox.Show("Read the notice and enable the consent checkbox to start.");return false;}
        return true;
    }
    private void Pause()
    {
        // start stays disabled while a post is in flight, and Send's finally re-enables it once
        // sending ends with tracking off.
        tracking=false; timer.Stop(); pendingPayload=null; url.Enabled=token.Enabled=true;start.Enabled=!sending;
        // Pausing withdraws consent and auto-start, and the saved settings reflect this on the
        // next launch. When they cannot be saved, the user is told.
        consent.Checked=false;
        autoResume.Checked=false;
        try{SaveConfig();}catch{MessageBox.Show("Could not save settings for this Windows user.");}
        state.Text="Paused locally. Browser extension must also be paused separately.";
        tray.Text="TeldeRel Work Tracker - paused";
    }
    /// <summary>
    /// Builds at most one event per attempt, posts it to /api/device-agent and clears it only on a
    /// 2xx reply. 401 or 403 pauses everything. A reply carrying a new sync id triggers one more
    /// immediate post.
    /// </summary>
    private async System.Threading.Tasks.Task Send(bool unused) {
        // Returns silently while another post runs or tracking is off, so timer ticks never
        // overlap.
        if (sending || !tracking) return;
        sending=true;
        bool sendAgain=false;
        try {
            if (pendingPayload==null) {
                var info=new LASTINPUTINFO(); info.size=(uint)Marshal.SizeOf(info);
                if(!GetLastInputInfo(ref info)) throw new Exception("Cannot read idle status");
                // Unsigned subtraction handles TickCount wraparound. With info.time 4294967000 and
                // a wrapped tick of 200, elapsed is 496 ms.
                uint elapsed=(uint)Environment.TickCount-info.time;
                // Converts to whole seconds capped at one day. For example, 420000 ms gives 420 s,
                // which is at least 300, so the event type is IDLE.
                int idle=(int)Math.Min(elapsed/1000,86400);
                // timestampMs is milliseconds since the Unix epoch in UTC, and the fresh GUID lets
                // a retried body be recognised as the same event.
                var evt=new {clientEventId=Guid.NewGuid().ToString(),type=idle>=300?"IDLE":"ACTIVE",url="Windows",durationSeconds=idle,timestampMs=(long)(DateTime.UtcNow-new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalMilliseconds};
                pendingPayload=json.Serialize(new {deviceType="WINDOWS",pcName=Environment.MachineName,active=true,extensionVersion=AppVersion,syncRequestId,events=new[]{evt}});
            }
            using(var request=new HttpRequestMessage(HttpMethod.Post,url.Text.Trim().TrimEnd('/')+"/api/device-agent")){
                request.Headers.Authorization=new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",token.Text.Trim());
                request.Content=new StringContent(pendingPayload,Encoding.UTF8,"application/json");
                using(var r=await client.SendAsync(request)){
                    // Pause clears pendingPayload and consent. The return still runs the finally,
                    // which resets sending and re-enables Start.
                    if(r.StatusCode==System.Net.HttpStatusCode.Unauthorized||r.StatusCode==System.Net.HttpStatusCode.Forbidden){Pause();state.Text="Credential rejected. Ask your admin to reconnect this PC.";return;}
                    r.EnsureSuccessStatusCode();
                    // Cleared right after a success status and before the body is parsed, so a
                    // malformed reply cannot cause the delivered event to be sent again.
                    pendingPayload=null;
                    string body=await r.Content.ReadAsStringAsync();
                    var reply=json.Deserialize<Dictionary<string,object>>(body);
                    string returnedRequestId=reply.ContainsKey("syncRequestId")?Convert.ToString(reply["syncRequestId"]):null;
                    // A resend happens only for a valid GUID that differs from the id just sent.
                    // If null was sent and G returned, G goes out next. If G then comes back,
                    // sendAgain is false and the id resets to null.
                    Guid parsedSyncRequest; sendAgain=Guid.TryParse(returnedRequestId,out parsedSyncRequest)&&returnedRequestId!=syncRequestId;
                    syncRequestId=sendAgain?returnedRequestId:null;
                }
            }
            if(tracking)
            {
                state.Text="Tracking visible - synced "+DateTime.Now.ToString("HH:mm:ss");
                tray.Text="TeldeRel Work Tracker - running";
            }
        } catch {
            // pendingPayload is kept, so the next 30-second tick retries the same body.
            if(tracking)state.Text="Not synced. Retrying in 30 seconds. No offline history is saved.";
        }
        finally { sending=false; if(!tracking) start.Enabled=true; }
        // Runs after the finally has cleared sending, so the guard at the top lets this follow-up
        // post through.
        if(sendAgain&&tracking)await Send(false);
    }
    private async System.Threading.Tasks.Task StartTracking()
    {
        // Ignored while a post is in flight. Validation failures show their own message box.
        if (sending || !ValidateSettings()) return;
        // Settings are saved before tracking begins, and tracking does not start when they cannot
        // be written.
        try {SaveConfig();} catch {MessageBox.Show("Could not save settings for this Windows user.");return;}
        tracking=true; url.Enabled=token.Enabled=false;start.Enabled=false; timer.Start(); await Send(false);
    }
    private void SaveConfig()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(config));
        // Three lines: a fixed origin, the credential and "yes" only when both auto-resume and
        // consent are checked. DPAPI CurrentUser scope means only this Windows user can decrypt
        // the file.
        byte[] plain=Encoding.UTF8.GetBytes("https://portal.workhub.example\n"+token.Text.Trim()+"\n"+(autoResume.Checked&&consent.Checked?"yes":"no"));
        File.WriteAllBytes(config,ProtectedData.Protect(plain,null,DataProtectionScope.CurrentUser));
    }
    private void LoadConfig()
    {
        try
        {
            string[] lines=Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(config),null,DataProtectionScope.CurrentUser)).Split('\n');
            // A missing, undecryptable or one-line file throws, and the empty catch leaves the
            // defaults, so nothing starts automatically.
            url.Text="https://portal.workhub.example";token.Text=lines[1];autoResume.Checked=consent.Checked=(lines.Length>2&&lines[2]=="yes");
        }
        catch{}
    }
    /// <summary>
    /// Separate from settings.dat, so clearing the attendance session leaves the device credential
    /// in place.
    /// </summary>
    private string AttendancePath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"TeldeRelWorkAgent","attendance.dat"); } }
    /// <summary>
    /// Same host and port as IsHubPage but with the exact /workstation-app path. A query string is
    /// still accepted.
    /// </summary>
    private static bool IsWorkspacePage(string value)
    {
        Uri uri; return Uri.TryCreate(value,UriKind.Absolute,out uri) && uri.Scheme=="https" && uri.Host=="www.workhub.example" && uri.Port==443 && string.IsNullOrEmpty(uri.UserInfo) && uri.AbsolutePath=="/workstation-app";
    }
    /// <summary>
    /// Any path on the workspace host over https on port 443 passes. This rule limits every
    /// navigation in the WebView.
    /// </summary>
    private static bool IsHubPage(string value)
    {
        Uri uri; return Uri.TryCreate(value,UriKind.Absolute,out uri) && uri.Scheme=="https" && uri.Host=="www.workhub.example" && uri.Port==443 && string.IsNullOrEmpty(uri.UserInfo);
    }
    /// <summary>
    /// Returns null when the file is absent or cannot be decrypted, and callers treat that as
    /// signed out.
    /// </summary>
    private string ReadAttendanceToken()
    {
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(AttendancePath),null,DataProtectionScope.CurrentUser)); }
        catch { return null; }
    }
    private void SaveAttendanceToken(string value)
    {
        // Null or empty deletes the stored session, so the page signs out of attendance by sending
        // an empty token.
        if(string.IsNullOrEmpty(value)) { if(File.Exists(AttendancePath)) File.Delete(AttendancePath); return; }
        if(!Regex.IsMatch(value,"^[a-f0-9]{64}$")) throw new Exception("Invalid attendance session");
        Directory.CreateDirectory(Path.GetDirectoryName(AttendancePath));
        File.WriteAllBytes(AttendancePath,ProtectedData.Protect(Encoding.UTF8.GetBytes(value),null,DataProtectionScope.CurrentUser));
    }
    private void PushWorkspaceState()
    {
        // The snapshot holds the credential, so it goes only to a page whose current URL passes
        // IsWorkspacePage.
        if(workspace==null||workspace.CoreWebView2==null||!IsWorkspacePage(workspace.CoreWebView2.Source)) return;
        workspace.CoreWebView2.PostWebMessageAsJson(json.Serialize(new{action="native-state",pcName=Environment.MachineName,credential=token.Text.Trim(),attendanceToken=ReadAttendanceToken(),version=AppVersion,tracking=tracking,autoStart=autoResume.Checked,status=state.Text}));
    }
    private async System.Threading.Tasks.Task InitializeWorkspace()
    {
        try{
            // Validate the installed runtime before replacing any usable UI.
            CoreWebView2Environment.GetAvailableBrowserVersionString(null,null);
            workspace=new WebView2{Dock=DockStyle.Fill};Controls.Add(workspace);workspace.BringToFront();
            string dataFolder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"TeldeRelWorkAgent","WebView2");
            // A dedicated user-data folder under LocalApplicationData keeps this WebView's profile
            // apart from other WebView2 hosts.
            var environment=await CoreWebView2Environment.CreateAsync(null,dataFolder);
            await workspace.EnsureCoreWebView2Async(environment);
            workspace.CoreWebView2.Settings.AreDevToolsEnabled=false;
            workspace.CoreWebView2.Settings.IsStatusBarEnabled=false;
            workspace.CoreWebView2.Settings.IsPasswordAutosaveEnabled=false;
            // Cookies are cleared on each start, so Hub sign-ins do not carry over between
            // launches.
            workspace.CoreWebView2.CookieManager.DeleteAllCookies();
            // Any navigation off the workspace host is cancelled, including redirects.
            workspace.CoreWebView2.NavigationStarting+=(s,e)=>{if(!IsHubPage(e.Uri))e.Cancel=true;};
            // Pop-ups never open inside the app. Only user-initiated http or https links go to the
            // default browser, and all others are dropped.
            workspace.CoreWebView2.NewWindowRequested+=(s,e)=>{e.Handled=true;Uri external;if(e.IsUserInitiated&&Uri.TryCreate(e.Uri,UriKind.Absolute,out external)&&(external.Scheme=="https"||external.Scheme=="http"))Process.Start(new ProcessStartInfo(external.AbsoluteUri){UseShellExecute=true});};
            workspace.CoreWebView2.PermissionRequested+=(s,e)=>{e.State=CoreWebView2PermissionState.Deny;};
            workspace.CoreWebView2.WebMessageReceived+=async(s,e)=>{
                // Both the message sender and the frame's current page must be the workspace page
                // before any action runs.
                if(!IsWorkspacePage(e.Source)||!IsWorkspacePage(workspace.CoreWebView2.Source)) return;
                try{
                    // Bodies over 12000 characters are dropped before parsing.
                    if(e.WebMessageAsJson.Length>12000) return;
                    var message=json.Deserialize<Dictionary<string,object>>(e.WebMessageAsJson);
                    string action=message.ContainsKey("action")?Convert.ToString(message["action"]):"";
                if(action=="ready") PushWorkspaceState();
                else if(action=="pair") {
                    string credential=message.ContainsKey("credential")?Convert.ToString(message["credential"]):"";
                    // The throw reaches this handler's catch, which shows the text in a message
                    // box.
                    if(!Regex.IsMatch(credential,"^[a-f0-9]{64}$")) throw new Exception("Paste the PC credential from Work Station.");
                    // Pausing first stops posts with the old credential, and it also clears
                    // consent, so the user must start again.
                    if(tracking) Pause();
                    token.Text=credential;SaveConfig();PushWorkspaceState();
                } else if(action=="start-tracking") {
                    // Requires a JSON boolean true. A string "true" or the number 1 is ignored,
                    // because JavaScriptSerializer maps only JSON true to bool.
                    if(!message.ContainsKey("consent")||!(message["consent"] is bool)||!((bool)message["consent"])) return;
                    consent.Checked=true;autoResume.Checked=message.ContainsKey("remember")&&message["remember"] is bool&&(bool)message["remember"];
                    await StartTracking();PushWorkspaceState();
                } else if(action=="pause-tracking"){Pause();PushWorkspaceState();}
                else if(action=="attendance-token"){SaveAttendanceToken(message.ContainsKey("token")?Convert.ToString(message["token"]):null);PushWorkspaceState();}
                else if(action=="check-updates" && checkUpdates!=null) { await checkUpdates(); }
                else if(action=="partner-login") { workspace.CoreWebView2.Navigate("https://www.workhub.example/hub-app?surface=work"); }
                else if(action=="admin-login") {
                    string target=message.ContainsKey("accountId")?Convert.ToString(message["accountId"]):"";
                    // Empty ids and ids over 100 characters are ignored. The id is URL-escaped
                    // into the login query.
                    if(string.IsNullOrEmpty(target)||target.Length>100) return;
                    adminSignInPending=true;
                    workspace.CoreWebView2.Navigate("https://www.workhub.example/login?workstationAdmin="+Uri.EscapeDataString(target));
                }
                else if(action=="chat-sound") { SystemSounds.Asterisk.Play(); }
                else if(action=="notify") { tray.ShowBalloonTip(5000,"Work Station visitor chat","A website customer message is waiting. Open Work Station to reply.",ToolTipIcon.Info); }
                }catch(Exception ex){MessageBox.Show(ex.Message,"Work Station");}
            };
            workspace.CoreWebView2.NavigationCompleted+=(s,e)=>{
                Uri currentUri;
                // After an admin sign-in lands on /dashboard or /profile, the view returns to the
                // workspace page once and skips this state push.
                if(adminSignInPending && Uri.TryCreate(workspace.CoreWebView2.Source,UriKind.Absolute,out currentUri) && IsHubPage(currentUri.AbsoluteUri) && (currentUri.AbsolutePath=="/dashboard"||currentUri.AbsolutePath=="/profile")){adminSignInPending=false;workspace.CoreWebView2.Navigate(WorkspaceUrl);return;}
                PushWorkspaceState();
            };
            workspace.CoreWebView2.Navigate(WorkspaceUrl);
            // The ten-second push keeps the page's status text and tracking flag current between
            // events.
            workspaceTimer=new Timer{Interval=10000};workspaceTimer.Tick+=(s,e)=>PushWorkspaceState();workspaceTimer.Start();
            chatAlertTimer=new Timer{Interval=15000};chatAlertTimer.Tick+=async(s,e)=>await CheckChatAlerts();chatAlertTimer.Start();
        }catch(Exception ex){
            // On any setup failure the WebView is removed, so the classic controls beneath it
            // become usable again.
            if(workspace!=null){Controls.Remove(workspace);workspace.Dispose();workspace=null;}
            var fallback=new Label{Text="The modern interface needs Microsoft Edge WebView2 Runtime.\nYour existing tracker controls remain available below.\n"+ex.Message,Dock=DockStyle.Bottom,Height=80,ForeColor=Color.White,BackColor=Color.FromArgb(16,22,32)};
            Controls.Add(fallback);
            var runtime=new LinkLabel{Text="Open Microsoft's official WebView2 Runtime download",Dock=DockStyle.Bottom,Height=35};
            runtime.LinkClicked+=(s,e)=>Process.Start(new ProcessStartInfo("https://developer.microsoft.com/microsoft-edge/webview2/"){UseShellExecute=true});
            Controls.Add(runtime);
        }
    }
    private async System.Threading.Tasks.Task CheckChatAlerts()
    {
        // Polls only when both the device credential and an attendance session exist, and
        // checkingChat stops overlapping polls.
        if(checkingChat||string.IsNullOrEmpty(ReadAttendanceToken())||string.IsNullOrEmpty(token.Text)) return;
        checkingChat=true;
        try{
            using(var request=new HttpRequestMessage(HttpMethod.Get,"https://www.workhub.example/api/workstation-chat?view=alerts"))
            {
                request.Headers.TryAddWithoutValidation("Authorization","Bearer "+token.Text.Trim());
                request.Headers.TryAddWithoutValidation("X-PC-Name",Environment.MachineName);
                request.Headers.TryAddWithoutValidation("X-Attendance-Token",ReadAttendanceToken());
                // Non-success replies and any exception are ignored, so a failed poll only waits
                // for the next 15-second tick.
                using(var response=await client.SendAsync(request))
                {
                    if(!response.IsSuccessStatusCode)return;
                    string body=await response.Content.ReadAsStringAsync();
                    var payload=json.Deserialize<Dictionary<string,object>>(body);
                    string latest=payload.ContainsKey("latestGuestId")?Convert.ToString(payload["latestGuestId"]):"";
                    if(!string.IsNullOrEmpty(latest)&&latest!=lastGuestAlert)
                    {
                        // The first guest id seen after launch only sets the baseline and shows
                        // the balloon without a sound. Later new ids also play the sound.
                        if(lastGuestAlert!=null)SystemSounds.Asterisk.Play();
                        lastGuestAlert=latest;
                        tray.ShowBalloonTip(5000,"Work Station visitor chat","A website customer message is waiting. Open Work Station to reply.",ToolTipIcon.Info);
                    }
                }
            }
        }catch{} finally{checkingChat=false;}
    }
    private void DisposeWorkspace()
    {
        // Called from FormClosing. Timers stop before the WebView goes, so no tick reaches a
        // disposed view.
        if(chatAlertTimer!=null){chatAlertTimer.Stop();chatAlertTimer.Dispose();}
        if(workspaceTimer!=null){workspaceTimer.Stop();workspaceTimer.Dispose();}
        if(workspace!=null)workspace.Dispose();
    }
}
