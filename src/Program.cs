/*
 * Routes each launch one of three ways: with --uninstall it runs the uninstall dialogs; launched
 * from outside the installed executable's path (and without --portable) it shows the installer
 * window; otherwise it starts the main window as a single instance, passing whether --tray was
 * given. Uninstalling asks for confirmation, unmounts each saved entry, clears autostart,
 * shortcuts and the uninstall registry key, then hands folder deletion to a delayed cmd process.
 * The closing classes are plain field holders for drawing.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace EvvoTec
{
    static class Program
    {
        [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
        static bool Same(string a, string b)
        {
            try { return Path.GetFullPath(a).Equals(Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        static void Uninstall()
        {
            if (MessageBox.Show("Desinstalar o EvvoTec?", "EvvoTec", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Each Letter has its colon stripped before unmounting, so "X:" is passed as "X".
            foreach (var c in P.Load()) P.Unmount(c.Letter.Replace(":", ""));
            bool data = MessageBox.Show("Apagar também as contas conectadas e o cache?\n(Seus arquivos na nuvem não são afetados.)", "EvvoTec", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
            P.SetAutostart(false);
            try { File.Delete(P.StartMenuLnk); File.Delete(P.DesktopLnk); } catch { }
            try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\EvvoTec", false); } catch { }
            // The ping of three echoes waits about two seconds so this process can exit before
            // rmdir removes the folder holding its running executable; when data is true a second
            // rmdir also removes DataDir.
            string cmd = "/c ping 127.0.0.1 -n 3 >nul & rmdir /s /q \"" + P.InstallDir + "\"" + (data ? " & rmdir /s /q \"" + P.DataDir + "\"" : "");
            Process.Start(new ProcessStartInfo("cmd.exe", cmd) { CreateNoWindow = true, UseShellExecute = false });
            MessageBox.Show("EvvoTec desinstalado. (O WinFsp, se quiser, remova em Aplicativos instalados.)");
        }

        [STAThread]
        static void Main(string[] args)
        {
            // Forces TLS 1.2 for the process's web requests.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            try { SetProcessDPIAware(); } catch { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // With --portable the installed-path check is skipped, so the app runs from wherever
            // it is.
            bool portable = args.Contains("--portable");
            // 1) desinstalar
            if (args.Contains("--uninstall")) { Uninstall(); return; }
            // 2) launcher desinstalado (duplo clique no .exe fora da pasta de instalacao) -> instalador
            if (!portable && !P.Same(Application.ExecutablePath, P.InstalledExe))
            {
                Application.Run(new InstallerForm());
                return;
            }
            // 3) app normal
            bool created;
            // When another process already owns the named mutex, created is false and this launch
            // exits; the using block keeps the mutex held until Application.Run returns.
            using (var mtx = new Mutex(true, "EvvoTec_single_instance", out created))
            {
                if (!created) return;
                Application.Run(new MainForm(args.Contains("--tray")));
            }
        }
    }

    // Elementos clicaveis (com hover animado).
    class Btn { public Rectangle R; public string Text; public bool Primary; public int Page; public Action Click; public double Hover; }
    class Orb { public float X, Y, R, Sp, Ph; public Color C; }
    class Confetti { public float X, Y0, Vy, Sway, Ph, Size, Rot, RotSp; public Color C; }
}
