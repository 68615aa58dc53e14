// Stand-in for the hub servers that the tracker calls (portal.workhub.example, www.workhub.example,
// attendance.example and www.worktracker.example): device status, the release download and
// employee attendance with the daily checklist. State lives in memory, seeded from seed.json;
// each handled request is logged as one line on standard output.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

var seedPath = Path.GetFullPath("seed.json");
var web = new JsonSerializerOptions(JsonSerializerDefaults.Web);
var seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(seedPath), web)!;
var installer = Path.Combine(Path.GetDirectoryName(seedPath)!, seed.Release.Installer);
var today = DhakaDay(DateTime.UtcNow);
foreach (var task in seed.DailyTasks) task.Day ??= today;
var events = new HashSet<string>();
var sessions = new Dictionary<string, Employee>();
var state = new object();

var app = WebApplication.CreateBuilder(args).Build();
app.Use(async (context, next) =>
{
    await next();
    Console.WriteLine($"{DateTime.UtcNow:HH:mm:ss} {context.Request.Host.Host} {context.Request.Method} {context.Request.Path} {context.Response.StatusCode} {context.Items["note"]}");
});

app.MapPost("/api/device-agent", async (HttpContext context) =>
{
    if (!KnownDevice(context)) return Error(401, "Unknown device credential.");
    var body = await JsonNode.ParseAsync(context.Request.Body);
    var recorded = new List<string>();
    lock (state)
        foreach (var item in body?["events"]?.AsArray() ?? new JsonArray())
            // A retry resends the same clientEventId, which is recorded only once.
            if (events.Add(Text(item, "clientEventId"))) recorded.Add(Text(item, "type") + " " + Text(item, "durationSeconds") + "s");
    context.Items["note"] = $"pc={Text(body, "pcName")} recorded=[{string.Join(", ", recorded)}]";
    return Results.Json(new { recorded = recorded.Count });
});

app.MapGet("/downloads/work-tracker/release.json", () => Results.Json(new
{
    version = seed.Release.Version,
    releaseNotes = seed.Release.ReleaseNotes,
    installerSha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(installer)))
}));
app.MapGet("/downloads/work-tracker/TorraNexSetup.exe", () => Results.File(File.ReadAllBytes(installer), "application/octet-stream"));

app.MapPost("/api/device-attendance", async (HttpContext context) =>
{
    if (!KnownDevice(context)) return Error(401, "Unknown device credential.");
    var body = await JsonNode.ParseAsync(context.Request.Body);
    string action = Text(body, "action"), code = Text(body, "code"), password = Text(body, "password");
    context.Items["note"] = $"action={action} pc={Text(body, "pcName")}";
    var now = DateTime.UtcNow;
    lock (state)
    {
        if (action == "register")
        {
            if (code == "" || Text(body, "name") == "" || password == "") return Error(400, "Employee ID, name and password are required.");
            if (password.Length < 10) return Error(400, "The password needs at least 10 characters.");
            if (seed.Employees.Any(e => e.Code == code)) return Error(409, "This employee ID is already taken.");
            seed.Employees.Add(new Employee { Code = code, Name = Text(body, "name"), Password = password });
            return Results.Json(new { message = "Account requested. An admin must approve it before you can log in." });
        }
        if (action == "login")
        {
            var found = seed.Employees.FirstOrDefault(e => e.Code == code && e.Password == password);
            if (found == null) return Error(401, "Wrong employee ID or password.");
            if (!found.Approved) return Error(403, "This account is waiting for admin approval.");
            if (found.Shift == null || found.Shift.EndedAt != null) found.Shift = new Shift { StartedAt = now };
            var sessionToken = RandomNumberGenerator.GetHexString(64, true);
            sessions[sessionToken] = found;
            return Reply(found, now, false, sessionToken);
        }
        if (!sessions.TryGetValue(Text(body, "sessionToken"), out var employee)) return Error(401, "Attendance session expired. Log in again.");
        var shift = employee.Shift!;
        context.Items["note"] += " employee=" + employee.Code;
        switch (action)
        {
            case "status": return Reply(employee, now, true);
            case "break":
                if (shift.BreakStartedAt != null) return Error(409, "You are on a break already.");
                shift.BreakStartedAt = now;
                return Reply(employee, now, false);
            case "resume":
                if (shift.BreakStartedAt == null) return Error(409, "You are not on a break.");
                shift.BreakSeconds += (int)(now - shift.BreakStartedAt.Value).TotalSeconds;
                shift.BreakStartedAt = null;
                return Reply(employee, now, false);
            case "task":
                shift.Task = Text(body, "task");
                shift.Handover = Text(body, "handover");
                return Reply(employee, now, false);
            case "logout":
                var attended = (now - shift.StartedAt).TotalSeconds - shift.BreakSeconds - (now - (shift.BreakStartedAt ?? now)).TotalSeconds;
                var reason = Text(body, "earlyLeaveReason").Trim();
                if (attended < 28800 && reason == "")
                    return Results.Json(new { code = "EARLY_LEAVE_REASON_REQUIRED", error = "Eight hours are not complete. Give a reason for leaving early." }, statusCode: 409);
                shift.EndedAt = now;
                shift.EarlyLeaveReason = reason;
                sessions.Remove(Text(body, "sessionToken"));
                return Reply(employee, now, false);
            case "checklist":
                var task = Visible(employee, now).FirstOrDefault(t => t.Id == Text(body, "taskId"));
                if (task == null) return Error(404, "This task is not on your checklist.");
                string status = Text(body, "status"), note = Text(body, "reason").Trim(), proof = Text(body, "proofUrl").Trim();
                if (!new[] { "PENDING", "COMPLETED", "HOLD", "CANCELLED" }.Contains(status)) return Error(400, "Unknown task status.");
                if ((status == "HOLD" || status == "CANCELLED") && note == "") return Error(400, "A reason is required for Hold or Cancel.");
                if (proof != "" && !(Uri.TryCreate(proof, UriKind.Absolute, out var link) && (link.Scheme == "http" || link.Scheme == "https"))) return Error(400, "The work link must be an http or https address.");
                task.Status = status;
                task.Reason = note;
                task.ProofUrl = proof;
                task.ChangedBy = employee.Code;
                context.Items["note"] += $" task={task.Id} status={status}";
                return Reply(employee, now, true);
            default: return Error(400, "Unknown action.");
        }
    }
});

app.Run();

bool KnownDevice(HttpContext context)
{
    var header = context.Request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ") && seed.Devices.Contains(header.Substring(7).Trim());
}

static IResult Error(int status, string error) => Results.Json(new { error }, statusCode: status);

static string Text(JsonNode? node, string key) => node?[key] is JsonValue value ? value.ToString() : "";

static string DhakaDay(DateTime utc) => utc.AddHours(6).ToString("yyyy-MM-dd");

static string? Stamp(DateTime? utc) => utc?.ToString("yyyy-MM-ddTHH:mm:ssZ");

// MORNING owns the day's tasks and what earlier days left unresolved; EVENING takes the unfinished
// ones from 15:00 Dhaka time; NIGHT has no checklist.
IEnumerable<DailyTask> Visible(Employee employee, DateTime now)
{
    var day = DhakaDay(now);
    return seed.DailyTasks.Where(t =>
    {
        bool unfinished = t.Status == "PENDING" || t.Status == "HOLD", earlier = string.CompareOrdinal(t.Day, day) < 0;
        return employee.ShiftLabel == "MORNING" ? t.Day == day || earlier && unfinished
            : employee.ShiftLabel == "EVENING" && now.AddHours(6).Hour >= 15 && (t.Day == day || earlier) && unfinished;
    }).Take(300);
}

IResult Reply(Employee employee, DateTime now, bool withTasks, string? sessionToken = null)
{
    var shift = employee.Shift!;
    var reply = new Dictionary<string, object?>
    {
        ["serverNow"] = Stamp(now),
        ["shift"] = new
        {
            startedAt = Stamp(shift.StartedAt), endedAt = Stamp(shift.EndedAt), breakStartedAt = Stamp(shift.BreakStartedAt),
            breakSeconds = shift.BreakSeconds, scheduledEndAt = Stamp(shift.StartedAt.AddHours(8)), task = shift.Task, handover = shift.Handover
        },
        ["employee"] = new { name = employee.Name, code = employee.Code, shiftLabel = employee.ShiftLabel }
    };
    if (sessionToken != null) reply["sessionToken"] = sessionToken;
    if (withTasks) reply["dailyTasks"] = Visible(employee, now).Select(t => new { id = t.Id, title = t.Title, day = t.Day, status = t.Status, proofUrl = t.ProofUrl, reason = t.Reason });
    return Results.Json(reply);
}

class Seed
{
    public List<string> Devices { get; set; } = new();
    public List<Employee> Employees { get; set; } = new();
    public List<DailyTask> DailyTasks { get; set; } = new();
    public Release Release { get; set; } = new();
}

class Release
{
    public string Version { get; set; } = "";
    public string ReleaseNotes { get; set; } = "";
    public string Installer { get; set; } = "";
}

class Employee
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Password { get; set; } = "";
    public string ShiftLabel { get; set; } = "MORNING";
    public bool Approved { get; set; }
    public Shift? Shift;
}

class Shift
{
    public DateTime StartedAt;
    public DateTime? EndedAt, BreakStartedAt;
    public int BreakSeconds;
    public string Task = "", Handover = "", EarlyLeaveReason = "";
}

class DailyTask
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Day { get; set; }
    public string Status { get; set; } = "PENDING";
    public string ProofUrl { get; set; } = "";
    public string Reason { get; set; } = "";
    public string ChangedBy = "";
}
