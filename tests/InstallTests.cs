/*
 * Checks installing and uninstalling. The install test runs the built executable in its own mono
 * process, clicks it through with xdotool, then compares the copied bytes, the uninstall registry
 * value and the main window that opens. The uninstall test calls Program.Main in process with
 * --uninstall and answers its three dialogs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using EvvoTec;
using Microsoft.Win32;
using Xunit;

public class InstallTests
{
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\EvvoTec";

    static void Main(params string[] args)
    {
        // Main is non-public, so reflection reaches it; args goes inside an object array because
        // Main takes one string[] parameter.
        typeof(Program).GetMethod("Main", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, new object[] { args });
    }

    /// <summary>
    /// Returns xdotool's trimmed output, which is empty when a search finds no window.
    /// </summary>
    static string X(string args)
    {
        using (Process p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true }))
        { string o = p.StandardOutput.ReadToEnd().Trim(); p.WaitForExit(); return o; }
    }

    // The built EvvoTec.exe itself, started outside the install folder, is clicked through with
    // xdotool: only that exe can copy itself, so this job is not run inside the test host.
    [Fact]
    public void Install_copies_the_exe_writes_the_uninstall_key_and_opens_the_installed_main_window()
    {
        Env.Reset();
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EvvoTec.exe");
        using (Process p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false }))
        {
            try
            {
                string win = "";
                Assert.True(Ui.Until(() => (win = X("search --name \"^Instalar o EvvoTec$\"")) != ""));
                Thread.Sleep(1000);
                // 360,316 is the centre of the Instalar rectangle (300,296,120,40).
                X("mousemove --window " + win + " 360 316 click 1"); // Instalar
                Assert.True(Ui.Until(() => File.Exists(P.InstalledExe)));
                Assert.Equal(File.ReadAllBytes(exe), File.ReadAllBytes(P.InstalledExe));
                // The exe is copied before the registry key is written, so its presence alone does
                // not mean the key exists yet.
                Thread.Sleep(500);
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(UninstallKey))
                    Assert.Equal("\"" + P.InstalledExe + "\" --uninstall", k.GetValue("UninstallString"));
                // 440,316 is the centre of the page-1 button (340,296,200,40); on page 0 the same
                // point hits Cancelar, so this click must follow the install.
                X("mousemove --window " + win + " 440 316 click 1"); // Abrir o EvvoTec
                // Open closes the installer only after the installed program has started.
                Assert.True(p.WaitForExit(10000));
                Assert.True(Ui.Until(() => X("search --name \"^EvvoTec - suas nuvens\"") != ""));
            }
            finally { Process.Start("pkill", "-f \"" + P.InstalledExe + "\"").WaitForExit(); if (!p.HasExited) p.Kill(); }
        }
    }

    [Theory]
    [InlineData(DialogResult.Yes)]
    [InlineData(DialogResult.No)]
    public void Uninstall_removes_install_key_and_autostart_and_the_data_only_when_asked(DialogResult data)
    {
        Env.Reset();
        Directory.CreateDirectory(P.InstallDir); File.WriteAllText(P.InstalledExe, "");
        Env.Write("conexoes.txt", "Drive\tdrive\tZ:\t0\t1");
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(UninstallKey)) k.SetValue("DisplayName", "EvvoTec");
        P.SetAutostart(true);
        // Yes confirms the uninstall and data answers the question about the data; the third box
        // gets the default OK.
        using (Dialogs d = new Dialogs(DialogResult.Yes, data))
        {
            Main("--uninstall");
            Assert.Equal(3, d.Texts.Count);
        }
        Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey));
        Assert.False(P.GetAutostart());
        // The install folder may vanish only after Main returns, so the test polls for it.
        Assert.True(Ui.Until(() => !Directory.Exists(P.InstallDir), 10));
        Thread.Sleep(500);
        Assert.Equal(data == DialogResult.No, Directory.Exists(P.DataDir));
    }
}
