using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using EvvoTec;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The program as the README's start joins it (stubs/rclone.exe as P.Rclone, WinFsp found,
// stubs/ on PATH, Mono's Run key folder made), in a working folder of its own under HOME, which
// the test command points at a temporary folder.
static class Env
{
    public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
    public static readonly string Home = Environment.GetEnvironmentVariable("HOME");
    public static readonly string Work = Path.Combine(Home, "work");

    static Env()
    {
        if (!P.DataDir.StartsWith(Path.GetTempPath())) throw new InvalidOperationException("HOME must be a temporary folder: run the tests the README's way.");
        P.Rclone = Path.Combine(Stubs, "rclone.exe");
        P.WinFspDll = Path.Combine(Stubs, "WinFsp/bin/winfsp-x64.dll");
        Environment.SetEnvironmentVariable("PATH", Stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
        Directory.CreateDirectory(Path.Combine(Home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/run"));
    }

    // Starts each test with no data, no local folders, no install and no drives.
    public static void Reset()
    {
        Run("pkill", "-f \"rclone.exe mount\"");
        foreach (string d in Directory.GetDirectories(Home, "EvvoTec*").Concat(new[] { P.DataDir, P.InstallDir, Work }))
            if (Directory.Exists(d)) Directory.Delete(d, true);
        Directory.CreateDirectory(Work);
        Environment.CurrentDirectory = Work;
    }

    public static void Run(string exe, string args)
    {
        using (Process p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false })) p.WaitForExit();
    }

    // A cloud account, signed in through the stand-in.
    public static void Remote(string name) { Run(P.Rclone, "config create " + name + " drive --config \"" + P.Conf + "\""); }

    public static void Write(string file, params string[] lines)
    {
        Directory.CreateDirectory(P.DataDir);
        File.WriteAllLines(Path.Combine(P.DataDir, file), lines);
    }
}

static class Ui
{
    // Runs the UI thread's messages until the condition holds.
    public static bool Until(Func<bool> cond, int seconds = 20)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (!cond()) { if (DateTime.Now > end) return false; Application.DoEvents(); Thread.Sleep(50); }
        return true;
    }

    public static T Get<T>(object o, string field) { return (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o); }

    public static void Click(Control root, string text) { root.Controls.OfType<Button>().First(b => b.Text == text).PerformClick(); }

    public static void Check(Control root, string text, bool on) { root.Controls.OfType<CheckBox>().First(b => b.Text == text).Checked = on; }

    // Opens the main window; a paused one starts no sync of its own.
    public static MainForm Open(bool paused, bool hidden = false)
    {
        MainForm f = new MainForm(hidden);
        Check(f, "Pausar a sincronização", paused);
        f.Show();
        return f;
    }

    public static ListView List(MainForm f, int i) { return Get<ListView>(f, i == 0 ? "lv" : "lv2"); }

    public static string[] Row(ListView lv, int i) { return lv.Items[i].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray(); }
}

// Answers the modal dialogs the program opens, in order (a DialogResult, or an Action<Form> for a
// form to fill in; OK once the list runs out), and keeps each one's text. The sign-in wait stays.
class Dialogs : IDisposable
{
    public List<string> Texts = new List<string>();
    System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
    HashSet<Form> seen = new HashSet<Form>();

    public Dialogs(params object[] replies)
    {
        Queue<object> q = new Queue<object>(replies);
        timer.Tick += delegate {
            foreach (Form f in Application.OpenForms.Cast<Form>().Where(x => x.Modal && !(x is WorkForm) && seen.Add(x)).ToList())
            {
                FieldInfo msg = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                Texts.Add(msg != null ? (string)msg.GetValue(f) : f.Text);
                object r = q.Count > 0 ? q.Dequeue() : DialogResult.OK;
                if (r is Action<Form>) ((Action<Form>)r)(f); else f.DialogResult = (DialogResult)r;
            }
        };
        timer.Start();
    }

    public void Dispose() { timer.Dispose(); }
}
