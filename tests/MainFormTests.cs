/*
 * Checks what the main window does on opening: how it reconciles saved connections with sync jobs,
 * and how a tray start mounts only drives marked Auto.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using EvvoTec;
using Xunit;

public class MainFormTests
{
    /// <summary>
    /// Opening keeps B's job with its own path and interval 7, drops Gone, which has no connection,
    /// replaces A's job for folder Outra, and adds one for C at LocalRoot + " - C". Kept jobs come
    /// first, then new ones in connection order, and only sync-B.init survives.
    /// </summary>
    [Fact]
    public void Lists_connections_and_keeps_one_EvvoTec_job_per_connection()
    {
        Env.Reset();
        Env.Write("conexoes.txt", "A\tdrive\tZ:\t0\t0", "B\tdropbox\tY:\t10\t0", "C\tbox\tX:\t0\t0");
        Env.Write("sincronizacao.txt", "B\tB\tEvvoTec\t" + Env.Home + "/keep\t7", "Gone\tGone\tEvvoTec\t/tmp/x\t5", "A\tA\tOutra\t/tmp/y\t5");
        Env.Write("sync-Gone.init", "1"); Env.Write("sync-A.init", "1"); Env.Write("sync-B.init", "1");
        MainForm f = Ui.Open(paused: true);
        Assert.Equal(new[] { "A", "drive", "Z:", "...", "" }, Ui.Row(Ui.List(f, 0), 0));
        Assert.Equal(3, Ui.List(f, 0).Items.Count);
        Assert.Equal(new[] { "B\tB\tEvvoTec\t" + Env.Home + "/keep\t7", "A\tA\tEvvoTec\t" + P.LocalRoot + "\t5", "C\tC\tEvvoTec\t" + P.LocalRoot + " - C\t5" },
            File.ReadAllLines(SyncStore.File_));
        Assert.Equal(new[] { "B", "A", "C" }, Ui.List(f, 1).Items.Cast<ListViewItem>().Select(i => i.Text));
        Assert.True(File.Exists(Path.Combine(P.LocalRoot, "desktop.ini")));
        Assert.Equal(new[] { "sync-B.init" }, Directory.GetFiles(P.DataDir, "*.init").Select(Path.GetFileName));
        f.Dispose();
    }

    /// <summary>
    /// Only A, with Auto 1, gets mounted, while the window stays hidden.
    /// </summary>
    [Fact]
    public void Tray_start_stays_hidden_and_mounts_the_auto_drives()
    {
        Env.Reset();
        Env.Remote("A"); Env.Remote("B");
        Env.Write("conexoes.txt", "A\tdrive\tZ:\t0\t1", "B\tdrive\tY:\t0\t0");
        MainForm f = Ui.Open(paused: true, hidden: true);
        Assert.False(f.Visible);
        Assert.True(Ui.Until(() => Ui.Row(Ui.List(f, 0), 0)[3] == "Conectado"));
        Assert.Equal("Desconectado", Ui.Row(Ui.List(f, 0), 1)[3]);
    }
}
