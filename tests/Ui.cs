using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs the forms on one STA thread, as the programs do, keeps the per-user data folder inside
/// the test output, and answers each modal dialog that the forms open, noting its text.
/// </summary>
static class Ui
{
    public static readonly string Data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "user-data");
    public static readonly List<string> Seen = new List<string>();
    /// <summary>Gives each open dialog its result; null leaves it open for now.</summary>
    public static Func<Form, DialogResult?> Answer;
    static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
    static readonly HashSet<Form> noted = new HashSet<Form>();

    static Ui()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var watcher = new System.Windows.Forms.Timer { Interval = 100 };
            watcher.Tick += (s, e) => Watch();
            watcher.Start();
            foreach (var action in work.GetConsumingEnumerable()) action();
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
    }

    public static void Run(Action body)
    {
        Exception error = null;
        using (var done = new ManualResetEventSlim())
        {
            work.Add(() =>
            {
                // Each test starts with no saved settings, session or install.
                if (Directory.Exists(Data)) Directory.Delete(Data, true);
                Seen.Clear(); noted.Clear(); Answer = form => DialogResult.Cancel;
                try { body(); } catch (Exception e) { error = e; }
                finally { foreach (var form in Application.OpenForms.Cast<Form>().ToArray()) form.Dispose(); done.Set(); }
            });
            done.Wait();
        }
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    /// <summary>Handles the form's messages until the condition holds.</summary>
    public static void Until(Func<bool> condition, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("Still waiting; dialogs seen: " + string.Join(" | ", Seen));
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    public static void Wait(double seconds) { var end = DateTime.UtcNow.AddSeconds(seconds); Until(() => DateTime.UtcNow > end); }

    public static T Show<T>(T form) where T : Form { form.Show(); Application.DoEvents(); return form; }

    public static T Get<T>(this object owner, string field) => (T)owner.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

    public static void Press(this Control owner, string text) => owner.Controls.OfType<Button>().Single(b => b.Text == text).PerformClick();

    static void Watch()
    {
        foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToArray())
        {
            // A message box keeps its text in a field of Mono's own message box form.
            var text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form) as string ?? form.Text;
            if (noted.Add(form)) Seen.Add(text);
            var result = Answer(form);
            if (result != null) form.DialogResult = result.Value;
        }
    }
}

/// <summary>The hub stand-in that the test run starts: its seeded credential and its request log.</summary>
static class Hub
{
    public const string Device = "7f65bd0b87e51b9c5785eaf8c4a2c308f09a4af911bd2394d4cd70a6467307d1";
    static readonly string log = Path.Combine(Root(), "stubs", "hub", "run", "hub.log");

    public static string Root()
    {
        var folder = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(folder, "stubs"))) folder = Path.GetDirectoryName(folder);
        return folder;
    }

    public static long Mark() => new FileInfo(log).Length;

    public static string Since(long mark)
    {
        using (var stream = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (var reader = new StreamReader(stream)) { stream.Position = mark; return reader.ReadToEnd(); }
    }
}
