/*
 * Holds the shared paths, persistence and system helpers for a tool that mounts cloud accounts as
 * Windows drive letters through rclone.exe, along with two dialogs. Connections are Conn records.
 * Save writes them one per tab-separated line and Load reads them back, so Conn.Line and Load must
 * agree on the five-field order. All of P's data paths sit under the user's local application data
 * folder, and its helpers manage rclone mount processes, the Run registry key, shortcuts and
 * folder icons. WorkForm runs a blocking job on a background thread behind a modal marquee dialog,
 * and AddForm collects the settings for a new connection.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Net;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Reflection;
using Microsoft.Win32;

namespace EvvoTec
{
    /// <summary>
    /// One saved connection. Type holds a provider key like the second column of AddForm's provider
    /// table, and AddForm labels a SizeGB of 0 as using the account's real space.
    /// </summary>
    internal class Conn {
        public string Name, Type, Letter;
        public int SizeGB; public bool Auto;
        /// <summary>
        /// Writes the fields in the fixed order Name, Type, Letter, SizeGB, Auto, which Load splits
        /// on tabs. A tab inside Name would shift the columns. Example: a drive named Google of
        /// type drive on G with size 0 and auto on becomes Google, drive, G, 0, 1 joined by tabs.
        /// </summary>
        public string Line() { return Name + "\t" + Type + "\t" + Letter + "\t" + SizeGB + "\t" + (Auto ? "1" : "0"); }
    }
    static class P
    {
        public const string AppName = "EvvoTec";
        public const string RootFolder = "EvvoTec";
        /// <summary>
        /// A folder in the user profile, kept apart from DataDir below, which holds the binaries,
        /// logs, config and connection list.
        /// </summary>
        public static string LocalRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), RootFolder);
        public static string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvvoTec");
        public static string BinDir = Path.Combine(DataDir, "bin");
        public static string LogDir = Path.Combine(DataDir, "logs");
        public static string Conf = Path.Combine(DataDir, "rclone.conf");
        public static string Db = Path.Combine(DataDir, "conexoes.txt");
        public static string Rclone = Path.Combine(BinDir, "rclone.exe");
        public static string InstallDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs","EvvoTec");
        public static string InstalledExe = Path.Combine(InstallDir, "EvvoTec.exe");
        public static string WinFspDll = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "WinFsp","bin","winfsp-x64.dll");
        /// <summary>
        /// Creates the folder. Only when no desktop.ini exists yet, it writes one that points the
        /// folder icon at the installed exe's first icon, and it sets the folder's read-only
        /// attribute, which Explorer needs before it applies desktop.ini. If creation fails nothing
        /// else is tried, and later failures are swallowed.
        /// </summary>
        public static void PrepareFolder(string path, bool pin)
        {
            try { Directory.CreateDirectory(path); } catch { return; }
            try {
                string ini = Path.Combine(path, "desktop.ini");
                if (!File.Exists(ini)) {
                    File.WriteAllText(ini, "[.ShellClassInfo]\r\nIconResource=" + InstalledExe + ",0\r\nInfoTip=Pasta sincronizada com a nuvem (EvvoTec)\r\n", Encoding.Unicode);
                    File.SetAttributes(ini, FileAttributes.Hidden | FileAttributes.System);
                    File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.ReadOnly);
                }
            } catch { }
            if (pin)
            {
                try
                {
                    // Pinning uses the Shell.Application COM object's pintohome verb through late
                    // binding, so any failure there is ignored rather than stopping the caller.
                    Type shT = Type.GetTypeFromProgID("Shell.Application");
                    dynamic sha = Activator.CreateInstance(shT);
                    dynamic f = sha.Namespace(path);
                    f.Self.InvokeVerb("pintohome");
                }
                catch { }
            }
        }
        /// <summary>
        /// Compares two paths after full-path normalization, ignoring case. An invalid path yields
        /// false rather than an exception.
        /// </summary>
        public static bool Same(string a, string b)
        {
            try { return Path.GetFullPath(a).Equals(Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }
        public static bool HasRclone() { return File.Exists(Rclone); }
        public static bool HasWinFsp() { return File.Exists(WinFspDll); }
        /// <summary>
        /// Returns an empty list when the file is missing. Lines with fewer than five fields are
        /// skipped, a non-numeric size becomes 0, and only the exact text 1 counts as automatic.
        /// </summary>
        public static List<Conn> Load() {
            var l = new List<Conn>();
            if (!File.Exists(Db)) return l;
            foreach (var line in File.ReadAllLines(Db)) {
                var p = line.Split('\t'); if (p.Length < 5) continue;
                int.TryParse(p[3], out int gb);
                l.Add(new Conn { Name = p[0], Type = p[1], Letter = p[2], SizeGB = gb, Auto = p[4] == "1" });
            }
            return l;
        }
        /// <summary>
        /// Overwrites the whole file with the list, creating DataDir first so it also works on
        /// first run.
        /// </summary>
        public static void Save(List<Conn> l) {
            Directory.CreateDirectory(DataDir);
            File.WriteAllLines(Db, l.Select(c => c.Line()).ToArray());
        }
        /// <summary>
        /// Divides by 1024 until the value is below 1024 or the unit reaches PB. It then prints one
        /// decimal from GB upward and none below. Example: 5120 bytes gives 5 after one division,
        /// so the result is 5 KB. 3221225472 gives 3 after three divisions, so the result is 3.0
        /// GB.
        /// </summary>
        public static string Fmt(long b) {
            double d = b; string[] u = { "B", "KB", "MB", "GB", "TB", "PB" }; int i = 0;
            while (d >= 1024 && i < u.Length - 1) { d /= 1024; i++; }
            return d.ToString(i >= 3 ? "0.0" : "0") + " " + u[i];
        }
        /// <summary>
        /// Blocks until the file is written, sending the app name as the User-Agent header.
        /// </summary>
        public static void Download(string url, string dest) {
            using (var wc = new WebClient()) { wc.Headers.Add("User-Agent", AppName); wc.DownloadFile(url, dest); }
        }
        /// <summary>
        /// Prefers the embedded EvvoTec.ico resource at 32x32. If that stream is missing or
        /// unreadable, it falls back to a blue cloud drawn from three ellipses and a rectangle.
        /// </summary>
        public static Icon MakeIcon() {
            try {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("EvvoTec.ico"))
                    return new Icon(s, 32, 32);
            } catch { }
            Bitmap bmp = new Bitmap(32, 32);
            using (Graphics g = Graphics.FromImage(bmp)) {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (SolidBrush b = new SolidBrush(Color.FromArgb(0, 120, 215))) {
                    g.FillEllipse(b, 3, 12, 14, 14);
                    g.FillEllipse(b, 10, 5, 16, 16);
                    g.FillEllipse(b, 16, 12, 13, 14);
                    g.FillRectangle(b, 10, 16, 12, 10);
                }
            }
            return Icon.FromHandle(bmp.GetHicon());
        }
        /// <summary>
        /// Finds rclone processes through WMI and kills each one whose command line contains mount
        /// and the letter followed by a colon as a separate token. Example: for G, a command line
        /// ending in mount remote: G: matches. Text like XG: does not, because whitespace must come
        /// before the letter. The letter goes into the regex as is, so it is expected without a
        /// colon.
        /// </summary>
        public static void Unmount(string letter) {
            try
            {
                using (var s = new System.Management.ManagementObjectSearcher("SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name='rclone.exe'"))
                foreach (System.Management.ManagementObject o in s.Get())
                {
                    string cl = (o["CommandLine"] ?? "").ToString();
                    if (cl.Contains(" mount ") && System.Text.RegularExpressions.Regex.IsMatch(cl, "\\s" + letter + ":(\\s|$)"))
                    { try { Process.GetProcessById(Convert.ToInt32(o["ProcessId"])).Kill(); } catch { } }
                }
            } catch { }
        }
        /// <summary>
        /// Writes the current executable path in quotes, followed by --tray, under the per-user Run
        /// key, or removes that value. Deleting a value that does not exist does not throw.
        /// </summary>
        public static void SetAutostart(bool on) {
            using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                if (on) k.SetValue(AppName, "\"" + Application.ExecutablePath + "\" --tray");
                else k.DeleteValue(AppName, false);
        }
        /// <summary>
        /// True only when the Run key exists and holds a value under the app name, whatever path it
        /// contains.
        /// </summary>
        public static bool GetAutostart() {
            using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                return k != null && k.GetValue(AppName) != null;
        }
        /// <summary>
        /// Builds a .lnk file through the WScript.Shell COM object, with the target's folder as the
        /// working directory.
        /// </summary>
        public static void MakeShortcut(string lnk, string target, string args) {
            Type shT = Type.GetTypeFromProgID("WScript.Shell");
            dynamic shell = Activator.CreateInstance(shT);
            dynamic sc = shell.CreateShortcut(lnk);
            sc.TargetPath = target; sc.Arguments = args;
            sc.WorkingDirectory = Path.GetDirectoryName(target);
            sc.Description = "EvvoTec - suas nuvens como unidades do Windows";
            sc.Save();
        }
        /// <summary>
        /// The per-user Start menu Programs folder, recomputed on each access.
        /// </summary>
        public static string StartMenuLnk { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "EvvoTec.lnk"); } }
        public static string DesktopLnk { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "EvvoTec.lnk"); } }
    }

    /// <summary>
    /// A modal progress dialog without a close box, so the user cannot dismiss it while work runs.
    /// </summary>
    class WorkForm : Form
    {
        Label lbl = new Label();
        public WorkForm(string text)
        {
            Text = "EvvoTec"; Size = new Size(420, 130); StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog; ControlBox = false; MaximizeBox = false;
            lbl.Text = text; lbl.SetBounds(15, 15, 380, 20); Controls.Add(lbl);
            var bar = new ProgressBar { Style = ProgressBarStyle.Marquee, Left = 15, Top = 45, Width = 380, Height = 22 };
            Controls.Add(bar);
        }
        /// <summary>
        /// Posts the label change to the UI thread, so code on the background thread can call it.
        /// Calls made before the handle exists are dropped.
        /// </summary>
        public void SetText(string t) { if (IsHandleCreated) BeginInvoke(new Action(() => lbl.Text = t)); }
        /// <summary>
        /// Shows the dialog modally and starts the work thread only once the form is shown, so
        /// BeginInvoke has a handle to post to. When the work returns or throws, the form is closed
        /// on the UI thread, which ends ShowDialog. The result is the exception message, or null on
        /// success.
        /// </summary>
        public static string Run(string text, Action<WorkForm> work)
        {
            string err = null;
            var f = new WorkForm(text);
            f.Shown += delegate { new System.Threading.Thread(delegate() { 
                try { work(f); } catch (Exception ex) { err = ex.Message; }
                f.BeginInvoke(new Action(() => f.Close())); }) { IsBackground = true }.Start(); };
            f.ShowDialog();
            return err;
        }
    }

    /// <summary>
    /// The caller reads this dialog's public controls after it closes with OK.
    /// </summary>
    class AddForm : Form
    {
        /// <summary>
        /// Each entry is a display name plus the provider key stored in Conn.Type. ProvType picks
        /// an entry by the combo's selected index, so the item order must match this array.
        /// </summary>
        static string[][] provs = {
            new[]{"Google Drive","drive"}, new[]{"OneDrive (Microsoft)","onedrive"}, new[]{"Dropbox","dropbox"},
            new[]{"Box","box"}, new[]{"pCloud","pcloud"}, new[]{"Yandex Disk","yandex"}
        };
        public TextBox NameBox = new TextBox();
        public ComboBox Prov = new ComboBox(), Letter = new ComboBox();
        public NumericUpDown SizeBox = new NumericUpDown();
        public CheckBox Auto = new CheckBox();
        public TextBox ClientId = new TextBox(), ClientSecret = new TextBox();
        public string ProvType { get { return provs[Prov.SelectedIndex][1]; } }
        public AddForm(List<string> freeLetters)
        {
            Text = "Adicionar nuvem"; Size = new Size(400, 420); StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            int y = 15;
            Controls.Add(new Label { Text = "Serviço:", Left = 15, Top = y+3, Width = 120 });
            foreach (var p in provs) Prov.Items.Add(p[0]); Prov.DropDownStyle = ComboBoxStyle.DropDownList; Prov.SelectedIndex = 0;
            // The name follows the provider only while it is empty or still equals the first word
            // of some provider's display name, so a name the user typed is kept. Example:
            // switching from Google Drive to Dropbox turns Google into Dropbox, but MyFiles stays
            // as it is.
            Prov.SetBounds(140, y, 230, 24); Prov.SelectedIndexChanged += delegate { if (NameBox.Text == "" || provs.Any(p => p[0].Split(' ')[0] == NameBox.Text)) NameBox.Text = provs[Prov.SelectedIndex][0].Split(' ')[0]; };
            Controls.Add(Prov); y += 38;
            Controls.Add(new Label { Text = "Nome da unidade:", Left = 15, Top = y+3, Width = 120 });
            // The text starts as "Google", the first word of the default provider, so the rule
            // above treats it as untouched.
            NameBox.SetBounds(140, y, 230, 24); Controls.Add(NameBox); NameBox.Text = "Google"; y += 38;
            Controls.Add(new Label { Text = "Letra da unidade:", Left = 15, Top = y+3, Width = 120 });
            // Letters are shown with a trailing colon. Selecting index 0 requires at least one
            // free letter to have been passed in.
            foreach (var L in freeLetters) Letter.Items.Add(L + ":");
            Letter.DropDownStyle = ComboBoxStyle.DropDownList; Letter.SelectedIndex = 0; Letter.SetBounds(140, y, 80, 24);
            Controls.Add(Letter); y += 38;
            Controls.Add(new Label { Text = "Tamanho (GB):", Left = 15, Top = y+3, Width = 120 });
            // The range is 0 to 100000 GB, and the label beside it marks 0 as using the account's
            // real space.
            SizeBox.Minimum = 0; SizeBox.Maximum = 100000; SizeBox.Value = 0; SizeBox.SetBounds(140, y, 80, 24);
            Controls.Add(SizeBox); Controls.Add(new Label { Text = "0 = usar o espaço real da conta", Left = 225, Top = y+3, Width = 160, ForeColor = Color.Gray });
            y += 38;
            Controls.Add(new Label { Text = "Client ID (opcional):", Left = 15, Top = y+3, Width = 120 });
            ClientId.SetBounds(140, y, 230, 24); Controls.Add(ClientId); y += 34;
            Controls.Add(new Label { Text = "Client Secret (opcional):", Left = 15, Top = y+3, Width = 125 });
            // The secret is masked only on screen.
            ClientSecret.SetBounds(140, y, 230, 24); ClientSecret.UseSystemPasswordChar = true; Controls.Add(ClientSecret); y += 30;
            var tip = new LinkLabel { Text = "Recomendado: crie o seu próprio Client ID (deixa mais rápido)", Left = 15, Top = y, Width = 360, Height = 18 };
            tip.LinkClicked += delegate { try { Process.Start("https://rclone.org/drive/#making-your-own-client-id"); } catch { } }; Controls.Add(tip); y += 30;
            Auto.Text = "Conectar automaticamente ao abrir o programa"; Auto.Checked = true; Auto.SetBounds(15, y, 360, 22); Controls.Add(Auto);
            y += 36;
            // Both buttons close the dialog through DialogResult, and Enter and Escape map to them
            // through AcceptButton and CancelButton.
            var ok = new Button { Text = "Continuar", Left = 190, Top = y, Width = 90, DialogResult = DialogResult.OK };
            var cn = new Button { Text = "Cancelar", Left = 285, Top = y, Width = 85, DialogResult = DialogResult.Cancel };
            Controls.Add(ok); Controls.Add(cn); AcceptButton = ok; CancelButton = cn;
        }
    }
}
