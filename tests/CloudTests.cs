/*
 * Drives the main window end to end through its buttons, check boxes, list views and tray menu,
 * with Env preparing data files and cloud accounts and Dialogs answering each modal box in order.
 * Each test starts from a reset environment, and most open the window paused so no sync runs until
 * the test asks for one. Assertions read back the saved text files, the configuration, the
 * registry and column 3 of list rows, the shown state, while Ui.Until pumps messages as background
 * work catches up.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using EvvoTec;
using Microsoft.Win32;
using Xunit;

public class CloudTests
{
    /// <summary>
    /// Fills the add-cloud dialog with the given name and confirms it; queued in Dialogs, it
    /// answers the next modal form.
    /// </summary>
    static Action<Form> Name(string name) { return f => { ((AddForm)f).NameBox.Text = name; f.DialogResult = DialogResult.OK; }; }

    /// <summary>
    /// List 0 is the drives list and list 1 the sync jobs; column 3 holds the state text the tests
    /// wait on.
    /// </summary>
    static string State(MainForm f, int list, int row) { return Ui.Row(Ui.List(f, list), row)[3]; }

    // The main window over one signed-in cloud, A on Z:.
    static MainForm OpenWithA(bool paused)
    {
        Env.Reset();
        Env.Remote("A");
        // The last field 0 leaves A's Auto off, so A starts unmounted and reads Desconectado until
        // Conectar is clicked.
        Env.Write("conexoes.txt", "A\tdrive\tZ:\t0\t0");
        return Ui.Open(paused);
    }

    static void Select(MainForm f, int list, int row) { Ui.List(f, list).Items[row].Selected = true; }

    /// <summary>
    /// The name typed is "Meu Drive!" but the one saved is "MeuDrive", with space and punctuation
    /// dropped; the drive gets Z:, Auto on, and a sync job for the EvvoTec folder at interval 5.
    /// </summary>
    [Fact]
    public void Add_cloud_signs_in_saves_lists_makes_a_sync_job_and_mounts()
    {
        Env.Reset();
        MainForm f = Ui.Open(paused: true);
        using (new Dialogs(Name("Meu Drive!")))
        {
            Ui.Click(f, "Adicionar nuvem...");
            Assert.True(Ui.Until(() => Ui.List(f, 0).Items.Count == 1 && State(f, 0, 0) == "Conectado"));
        }
        Assert.Equal("MeuDrive\tdrive\tZ:\t0\t1", File.ReadAllLines(P.Db).Single());
        Assert.Contains("[MeuDrive]", File.ReadAllText(P.Conf));
        Assert.Equal("MeuDrive\tMeuDrive\tEvvoTec\t" + P.LocalRoot + "\t5", File.ReadAllLines(SyncStore.File_).Single());
    }

    /// <summary>
    /// Replies in order: "!!" for the first add dialog, OK for the error it causes, then "meudrive"
    /// for the second, which clashes with MeuDrive despite the case. Texts containing "nuvem" are
    /// filtered out so only the two error messages are compared, and nothing is saved.
    /// </summary>
    [Fact]
    public void Add_cloud_refuses_an_empty_or_used_name()
    {
        Env.Reset();
        Env.Write("conexoes.txt", "MeuDrive\tdrive\tZ:\t0\t0");
        MainForm f = Ui.Open(paused: true);
        using (Dialogs d = new Dialogs(Name("!!"), DialogResult.OK, Name("meudrive")))
        {
            Ui.Click(f, "Adicionar nuvem...");
            Ui.Click(f, "Adicionar nuvem...");
            Assert.Equal(new[] { "Use um nome com letras e números.", "Já existe uma unidade com esse nome." }, d.Texts.Where(t => !t.Contains("nuvem")));
        }
        Assert.Single(P.Load());
        Assert.False(File.Exists(P.Conf));
    }

    /// <summary>
    /// With no row selected, each of the four buttons only shows the same prompt. After Conectar,
    /// killing the mount process turns the state back, so the status follows the running drive
    /// rather than the last command.
    /// </summary>
    [Fact]
    public void Drive_buttons_need_a_selection_Conectar_mounts_and_the_status_follows_the_drive()
    {
        MainForm f = OpenWithA(paused: true);
        using (Dialogs d = new Dialogs())
        {
            foreach (string b in new[] { "Conectar", "Desconectar", "Abrir no Explorer", "Remover" }) Ui.Click(f, b);
            Assert.Equal(Enumerable.Repeat("Selecione uma unidade na lista.", 4), d.Texts);
        }
        Assert.True(Ui.Until(() => State(f, 0, 0) == "Desconectado"));
        Select(f, 0, 0);
        Ui.Click(f, "Conectar");
        Assert.True(Ui.Until(() => State(f, 0, 0) == "Conectado"));
        Env.Run("pkill", "-f \"rclone.exe mount\"");
        Assert.True(Ui.Until(() => State(f, 0, 0) == "Desconectado"));
    }

    /// <summary>
    /// Remover, confirmed with Yes, takes A out of the connections, the configuration, the sync
    /// jobs and its init marker, while B and the local folder stay.
    /// </summary>
    [Fact]
    public void Remover_drops_the_remote_connection_job_and_marker_and_keeps_the_local_folder()
    {
        Env.Reset();
        Env.Remote("A"); Env.Remote("B");
        Env.Write("conexoes.txt", "A\tdrive\tZ:\t0\t0", "B\tdropbox\tY:\t0\t0");
        Env.Write("sync-A.init", "1");
        MainForm f = Ui.Open(paused: true);
        Select(f, 0, 0);
        using (new Dialogs(DialogResult.Yes)) Ui.Click(f, "Remover");
        Assert.Equal(new[] { "B" }, P.Load().Select(c => c.Name));
        Assert.DoesNotContain("[A]", File.ReadAllText(P.Conf));
        Assert.Equal(new[] { "B" }, SyncStore.Load().Select(j => j.Name));
        Assert.False(File.Exists(Path.Combine(P.DataDir, "sync-A.init")));
        Assert.True(Directory.Exists(P.LocalRoot));
    }

    /// <summary>
    /// Checking the box writes the Run value as the quoted executable path plus --tray; unchecking
    /// removes it.
    /// </summary>
    [Fact]
    public void Autostart_checkbox_writes_and_removes_the_Run_value()
    {
        Env.Reset();
        MainForm f = Ui.Open(paused: true);
        Ui.Check(f, "Iniciar com o Windows (reconecta as unidades sozinho)", true);
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            Assert.Equal("\"" + Application.ExecutablePath + "\" --tray", k.GetValue("EvvoTec"));
        Ui.Check(f, "Iniciar com o Windows (reconecta as unidades sozinho)", false);
        Assert.False(P.GetAutostart());
    }

    /// <summary>
    /// Unpaused, the first run creates sync-A.init and copies pc.txt to A's cloud folder; a manual
    /// run then carries files both ways, and the log gets one ===== header per run, two here.
    /// Pausing at the end stops the loop before the next test.
    /// </summary>
    [Fact]
    public void Sync_makes_a_baseline_then_carries_new_files_both_ways()
    {
        MainForm f = OpenWithA(paused: false);
        string cloud = Path.Combine(P.DataDir, "cloud/A/EvvoTec");
        File.WriteAllText(Path.Combine(P.LocalRoot, "pc.txt"), "pc");
        Assert.True(Ui.Until(() => File.Exists(Path.Combine(P.DataDir, "sync-A.init"))));
        Assert.True(File.Exists(Path.Combine(cloud, "pc.txt")));
        File.WriteAllText(Path.Combine(cloud, "nuvem.txt"), "n");
        File.WriteAllText(Path.Combine(P.LocalRoot, "pc2.txt"), "p");
        Select(f, 1, 0);
        Ui.Click(f, "Sincronizar agora");
        Assert.True(Ui.Until(() => File.Exists(Path.Combine(P.LocalRoot, "nuvem.txt")) && File.Exists(Path.Combine(cloud, "pc2.txt")), 10));
        Assert.True(Ui.Until(() => State(f, 1, 0) == "Em dia (agora há pouco)"));
        Assert.Equal(2, File.ReadAllLines(Path.Combine(P.LogDir, "sync-A.log")).Count(l => l.StartsWith("=====")));
        Ui.Check(f, "Pausar a sincronização", true);
    }

    /// <summary>
    /// Deleting the saved listings makes the next run resync and write two .lst files again. Then A
    /// is deleted from the configuration: after one failure the state still starts with Em dia and
    /// only the tooltip carries the error; the second failure shows Erro, with the exit code and
    /// rclone's message in the tooltip.
    /// </summary>
    [Fact]
    public void Sync_answers_exit_code_2_with_a_resync_and_turns_red_after_two_failures()
    {
        MainForm f = OpenWithA(paused: false);
        string listings = Path.Combine(Env.Home, ".cache/rclone/bisync");
        Assert.True(Ui.Until(() => File.Exists(Path.Combine(P.DataDir, "sync-A.init"))));
        foreach (string l in Directory.GetFiles(listings)) File.Delete(l);
        Select(f, 1, 0);
        Ui.Click(f, "Sincronizar agora");
        Assert.True(Ui.Until(() => Directory.GetFiles(listings, "*.lst").Length == 2));
        Env.Run(P.Rclone, "config delete A --config \"" + P.Conf + "\"");
        Ui.Click(f, "Sincronizar agora");
        Assert.True(Ui.Until(() => Ui.List(f, 1).Items[0].ToolTipText != ""));
        Assert.StartsWith("Em dia", State(f, 1, 0));
        Ui.Click(f, "Sincronizar agora");
        Assert.True(Ui.Until(() => State(f, 1, 0) != "Em dia (agora há pouco)"));
        Assert.Equal("Erro - veja o registro", State(f, 1, 0));
        Assert.Matches("^Código [12]\\. .*didn't find section in config file", Ui.List(f, 1).Items[0].ToolTipText);
        Ui.Check(f, "Pausar a sincronização", true);
    }

    /// <summary>
    /// Ver registro asks for a selection first, then reports that no log exists yet. Abrir pasta
    /// recreates the deleted local root. While paused, Sincronizar agora writes no log within 5
    /// seconds; unpausing from tray item 2 clears the window's check box and lets the run happen,
    /// and checking the box again checks the tray item.
    /// </summary>
    [Fact]
    public void Sync_buttons_ask_for_a_job_open_log_and_folder_and_pause_holds_the_loop()
    {
        MainForm f = OpenWithA(paused: true);
        string log = Path.Combine(P.LogDir, "sync-A.log");
        using (Dialogs d = new Dialogs())
        {
            Ui.Click(f, "Ver registro");
            Select(f, 1, 0);
            Ui.Click(f, "Ver registro");
            Assert.Equal(new[] { "Selecione uma pasta sincronizada na lista.", "Ainda não há registro." }, d.Texts);
        }
        Directory.Delete(P.LocalRoot, true);
        Ui.Click(f, "Abrir pasta");
        Assert.True(Directory.Exists(P.LocalRoot));
        Ui.Click(f, "Sincronizar agora");
        Assert.False(Ui.Until(() => File.Exists(log), 5));
        Assert.Equal("Pausado", State(f, 1, 0));
        ToolStripMenuItem pause = (ToolStripMenuItem)Ui.Get<NotifyIcon>(f, "tray").ContextMenuStrip.Items[2];
        Assert.True(pause.Checked);
        pause.PerformClick();
        Assert.False(f.Controls.OfType<CheckBox>().First(c => c.Text == "Pausar a sincronização").Checked);
        Assert.True(Ui.Until(() => File.Exists(log)));
        Ui.Check(f, "Pausar a sincronização", true);
        Assert.True(pause.Checked);
    }

    /// <summary>
    /// The tray text and icon follow the pause state. Close only hides the window; Sair, item 4
    /// after the separator, asks whether to disconnect the drives, and Cancel leaves the program
    /// running with the tray shown.
    /// </summary>
    [Fact]
    public void Tray_follows_the_jobs_the_window_hides_on_close_and_Sair_can_be_cancelled()
    {
        MainForm f = OpenWithA(paused: true);
        NotifyIcon tray = Ui.Get<NotifyIcon>(f, "tray");
        Assert.Equal(new[] { "Abrir", "Sincronizar tudo agora", "Pausar sincronização", "", "Sair" }, tray.ContextMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text));
        Assert.True(Ui.Until(() => tray.Text == "EvvoTec - sincronização pausada"));
        Icon idle = tray.Icon;
        Ui.Check(f, "Pausar a sincronização", false);
        Assert.True(Ui.Until(() => tray.Text == "EvvoTec - tudo em dia"));
        Assert.NotSame(idle, tray.Icon);
        Ui.Check(f, "Pausar a sincronização", true);
        f.Close();
        Assert.False(f.Visible);
        Assert.False(f.IsDisposed);
        using (Dialogs d = new Dialogs(DialogResult.Cancel))
        {
            tray.ContextMenuStrip.Items[4].PerformClick();
            Assert.StartsWith("Desconectar as unidades da nuvem antes de sair?", d.Texts.Single());
        }
        Assert.True(tray.Visible);
    }
}
