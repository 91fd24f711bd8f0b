/*
 * Main window of a tray program that mounts cloud accounts as Windows drive letters with rclone
 * and keeps one local folder per cloud in two-way sync through rclone bisync. The upper list shows
 * connections from P.Load. A 3-second timer starts a thread-pool pass that checks each drive root
 * and caches free-space text, and mount attempts run on pool threads that report back through
 * BeginInvoke. Adding a cloud checks the components, runs rclone config create, saves the list,
 * then calls EnsureSyncJobs and MountAsync, so every connection gets a matching SyncJob. A
 * background thread picks one due job every 2 seconds and runs bisync. UI timers redraw job states
 * each second and blink the tray icon every half second. The conns and jobs lists are changed on
 * the UI thread and read elsewhere through ToList copies; job fields are written by the worker and
 * read by the timers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;

namespace EvvoTec {
    class MainForm : Form {
        /// <summary>
        /// Upper list; each item's Tag holds its Conn, which Sel and the refresh callback cast
        /// back, so items must be built only by RebuildList.
        /// </summary>
        ListView lv = new ListView();
        NotifyIcon tray = new NotifyIcon();
        System.Windows.Forms.Timer timer;
        /// <summary>
        /// Initialized before the constructor body runs; added to and removed from on the UI
        /// thread, and read on pool and worker threads through ToList copies.
        /// </summary>
        List<Conn> conns = P.Load();
        /// <summary>
        /// startHidden and shownOnce are read only by SetVisibleCore, which uses them to skip the
        /// first show when the form is started hidden.
        /// </summary>
        bool startHidden;
        /// <summary>
        /// Set only by ExitApp so that the FormClosing handler lets the close go through instead of
        /// hiding to the tray.
        /// </summary>
        bool exiting;
        bool shownOnce;
        CheckBox chkStart;
        /// <summary>
        /// Volatile because it is set on the UI thread and can be cleared on a pool thread; it
        /// stops a new refresh pass from starting while one is still pending.
        /// </summary>
        volatile bool refreshing;
        /// <summary>
        /// Cached free-space text and the time it was computed, both keyed by connection name;
        /// writes happen on a pool thread under a lock on spaceAt.
        /// </summary>
        Dictionary<string, string> spaceTxt = new Dictionary<string, string>();
        Dictionary<string, DateTime> spaceAt = new Dictionary<string, DateTime>();
        /// <summary>
        /// Replaced by SyncStore.Load inside InitSync; the worker thread only reads it through
        /// ToList copies.
        /// </summary>
        List<SyncJob> jobs = new List<SyncJob>();
        ListView lv2 = new ListView();
        Thread worker;
        /// <summary>
        /// Volatile since the sync thread reads it at each 2-second check while the checkbox and
        /// the tray item write it on the UI thread.
        /// </summary>
        volatile bool paused;
        /// <summary>
        /// Built once in InitSync; the blink timer alternates icSync1 and icSync2, and UpdateSyncUi
        /// picks among the others.
        /// </summary>
        Icon icIdle, icOk, icSync1, icSync2, icErr;
        bool blink;
        ToolStripMenuItem pauseItem;
        /// <summary>
        /// Lets UpdateSyncUi reassign tray.Text only when the text changes, instead of once per
        /// second.
        /// </summary>
        string lastTrayText = "";

        /// <summary>
        /// The order matters: the tray's context menu must exist before InitSync inserts items at
        /// positions 1 to 3. The buttons and list must also exist first, because InitSync
        /// re-anchors every control already added.
        /// </summary>
        public MainForm(bool hidden) {
            startHidden = hidden;
            Text = "EvvoTec - suas nuvens como unidades do Windows";
            Size = new Size(760, 400);
            StartPosition = FormStartPosition.CenterScreen;
            // One icon serves both form and tray until InitSync swaps the tray to icIdle.
            Icon ic = P.MakeIcon(); Icon = ic;

            lv.View = View.Details;
            lv.FullRowSelect = true;
            lv.MultiSelect = false;
            lv.HideSelection = false;
            lv.Columns.Add("Nome", 130);
            lv.Columns.Add("Serviço", 110);
            lv.Columns.Add("Unidade", 70);
            lv.Columns.Add("Estado", 100);
            lv.Columns.Add("Espaço", 280);
            lv.SetBounds(12, 12, 720, 250);
            lv.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(lv);

            // x and y are captured by the add delegate, and each button moves x right by its width
            // plus 8. The first button sits at 12 and the second at 12 + 130 + 8 = 150.
            int x = 12, y = 275;
            Action<string, int, EventHandler> add = delegate(string t, int w, EventHandler h) {
                Button b = new Button() { Text = t, Left = x, Top = y, Width = w, Height = 30, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
                b.Click += h; Controls.Add(b); x += w + 8;
            };
            add("Adicionar nuvem...", 130, delegate(object s, EventArgs e) { AddCloud(); });
            add("Conectar", 90, delegate(object s, EventArgs e) { Conn c = Sel(); if (c != null) MountAsync(c, true); });
            // Letters are stored with a colon, like "X:", and only the bare letter is passed to
            // P.Unmount.
            add("Desconectar", 100, delegate(object s, EventArgs e) { Conn c = Sel(); if (c != null) P.Unmount(c.Letter.Replace(":", "")); });
            add("Abrir no Explorer", 125, delegate(object s, EventArgs e) {
                // A failure to start Explorer is ignored, so the button then does nothing visible.
                Conn c = Sel(); if (c != null) { try { Process.Start("explorer.exe", c.Letter + "\\"); } catch { } }
            });
            add("Remover", 80, delegate(object s, EventArgs e) { RemoveSel(); });

            chkStart = new CheckBox();
            chkStart.Text = "Iniciar com o Windows (reconecta as unidades sozinho)";
            chkStart.SetBounds(12, 315, 450, 22);
            chkStart.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            // Checked is set before the handler is attached, so loading the current value does not
            // call P.SetAutostart.
            chkStart.Checked = P.GetAutostart();
            chkStart.CheckedChanged += delegate(object s, EventArgs e) { P.SetAutostart(chkStart.Checked); };
            Controls.Add(chkStart);

            tray.Icon = ic;
            tray.Text = "EvvoTec";
            tray.Visible = true;
            ContextMenuStrip cm = new ContextMenuStrip();
            cm.Items.Add("Abrir", null, delegate(object s, EventArgs e) { ShowMe(); });
            cm.Items.Add("Sair", null, delegate(object s, EventArgs e) { ExitApp(); });
            tray.ContextMenuStrip = cm;
            tray.DoubleClick += delegate(object s, EventArgs e) { ShowMe(); };

            // Only a user close is turned into a hide; other close reasons, and any close once
            // exiting is true, go through.
            FormClosing += delegate(object s, FormClosingEventArgs e) {
                if (!exiting && e.CloseReason == CloseReason.UserClosing) {
                    e.Cancel = true; Hide();
                    tray.ShowBalloonTip(2000, "EvvoTec", "Continua rodando na bandeja. Clique com o direito para sair.", ToolTipIcon.Info);
                }
            };

            // The refresh pass runs every 3 seconds; RefreshAsync's own flag drops ticks that come
            // while a pass is still pending.
            timer = new System.Windows.Forms.Timer();
            timer.Interval = 3000;
            timer.Tick += delegate(object s, EventArgs e) { RefreshAsync(); };
            timer.Start();

            InitSync();

            Load += delegate(object s, EventArgs e) {
                RebuildList();
                // Mounts only connections marked Auto, and only when both component checks pass;
                // report is false, so nothing pops up at startup.
                foreach (Conn c in conns.ToList()) if (c.Auto && P.HasRclone() && P.HasWinFsp()) MountAsync(c, false);
                RefreshAsync();
            };
        }

        protected override void SetVisibleCore(bool value) {
            // This swallows the first attempt to show the form when starting hidden, so the window
            // never flashes at boot. Later Show calls, from the tray, work normally. The handle and
            // Load still come now, so the drives mount and the status refreshes at boot.
            if (startHidden && !shownOnce) { shownOnce = true; CreateHandle(); OnLoad(EventArgs.Empty); base.SetVisibleCore(false); }
            else base.SetVisibleCore(value);
        }
        /// <summary>
        /// Show alone would leave a minimized window minimized, so the state is reset to Normal
        /// before activating.
        /// </summary>
        void ShowMe() { Show(); WindowState = FormWindowState.Normal; Activate(); }
        void ExitApp() {
            // Yes unmounts every saved connection before exit, No leaves the mounts running, and
            // Cancel keeps the program open.
            DialogResult r = MessageBox.Show("Desconectar as unidades da nuvem antes de sair?\n\nSim = as unidades somem do Explorer.\nNão = continuam funcionando em segundo plano.",
                "Sair do EvvoTec", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (r == DialogResult.Cancel) return;
            if (r == DialogResult.Yes) foreach (Conn c in conns) P.Unmount(c.Letter.Replace(":", ""));
            // exiting must be true before Application.Exit, or the FormClosing handler would
            // cancel the close and only hide the window.
            exiting = true; tray.Visible = false; Application.Exit();
        }
        /// <summary>
        /// Returns null after telling the user to pick a row, so every caller checks for null.
        /// </summary>
        Conn Sel() {
            if (lv.SelectedItems.Count == 0) { MessageBox.Show("Selecione uma unidade na lista."); return null; }
            return (Conn)lv.SelectedItems[0].Tag;
        }
        void RebuildList() {
            lv.Items.Clear();
            foreach (Conn c in conns) {
                // The state column starts as "..." and the space column as empty until the next
                // refresh pass fills columns 3 and 4.
                ListViewItem it = new ListViewItem(new string[] { c.Name, c.Type, c.Letter, "...", "" });
                it.Tag = c;
                lv.Items.Add(it);
            }
        }
        /// <summary>
        /// Works on a copy of the list so that the pool thread never enumerates conns while the UI
        /// thread changes it.
        /// </summary>
        void RefreshAsync() {
            if (refreshing) return; refreshing = true;
            List<Conn> snapshot = conns.ToList();
            ThreadPool.QueueUserWorkItem(delegate(object a) {
                Dictionary<string, string[]> res = new Dictionary<string, string[]>();
                foreach (Conn c in snapshot) {
                    string state = "Desconectado";
                    string sp = "";
                    try {
                        // A connection counts as connected when its root, like "X:\", exists;
                        // nothing else about the rclone process is checked.
                        if (Directory.Exists(c.Letter + "\\")) {
                            state = "Conectado";
                            // So recalcula espaco se nunca calculou ou se ficou mais de ~1,5 min sem atualizar
                            DateTime t0;
                            string cached = null;
                            // The space is recomputed when either cache lacks the name or the
                            // entry is older than 90 seconds; text computed 80 seconds ago is
                            // reused, while text from 91 seconds ago is replaced.
                            bool needCalc = !spaceAt.TryGetValue(c.Name, out t0) || !spaceTxt.TryGetValue(c.Name, out cached)
                                            || (DateTime.Now - t0).TotalSeconds > 90;
                            if (needCalc) {
                                DriveInfo di = new DriveInfo(c.Letter);
                                cached = P.Fmt(di.AvailableFreeSpace) + " livre(s) de " + P.Fmt(di.TotalSize);
                                lock (spaceAt) { spaceTxt[c.Name] = cached; spaceAt[c.Name] = DateTime.Now; }
                            }
                            sp = cached;
                        }
                    } catch { }
                    res[c.Name] = new string[] { state, sp };
                }
                try {
                    // The rows are updated on the UI thread and matched by connection name; rows
                    // whose name is not in this pass's results keep their old text.
                    BeginInvoke((Action)delegate {
                        foreach (ListViewItem it in lv.Items) {
                            string[] r;
                            if (res.TryGetValue(((Conn)it.Tag).Name, out r)) { it.SubItems[3].Text = r[0]; it.SubItems[4].Text = r[1]; }
                        }
                        // The flag is cleared only after the rows are written, so the next timer
                        // tick can start a new pass.
                        refreshing = false;
                    });
                } catch { refreshing = false; }
            });
        }
        /// <summary>
        /// Returns true at once when both components are present. Otherwise it asks the user,
        /// downloads inside WorkForm.Run, and then returns true only if both checks now pass.
        /// </summary>
        bool EnsureComponents() {
            if (P.HasRclone() && P.HasWinFsp()) return true;
            // The message lists only the missing pieces; if both are missing, both lines appear.
            string faltando = (P.HasRclone() ? "" : "- rclone (~20 MB, de downloads.rclone.org)\n")
                            + (P.HasWinFsp() ? "" : "- WinFsp (~3 MB, do GitHub oficial; vai pedir permissão de administrador)\n");
            DialogResult r = MessageBox.Show("Para criar a unidade, o EvvoTec precisa baixar:\n\n" + faltando + "\nBaixar e instalar agora?",
                "Componentes necessários", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (r != DialogResult.Yes) return false;
            Directory.CreateDirectory(P.BinDir);
            // A non-null result from WorkForm.Run is treated as the failure message and shown to
            // the user.
            string err = WorkForm.Run("Baixando componentes...", delegate(WorkForm f) {
                string tmp = Path.Combine(Path.GetTempPath(), "evvotec_dl"); Directory.CreateDirectory(tmp);
                if (!P.HasRclone()) {
                    f.SetText("Baixando rclone...");
                    string zip = Path.Combine(tmp, "rclone.zip");
                    P.Download("https://downloads.rclone.org/rclone-current-windows-amd64.zip", zip);
                    // Takes the first zip entry whose path ends in "/rclone.exe" and overwrites
                    // P.Rclone with it; First throws when no entry matches.
                    using (System.IO.Compression.ZipArchive z = System.IO.Compression.ZipFile.OpenRead(zip))
                        z.Entries.First(x => x.FullName.EndsWith("/rclone.exe")).ExtractToFile(P.Rclone, true);
                }
                if (!P.HasWinFsp()) {
                    f.SetText("Baixando WinFsp...");
                    // The GitHub REST API rejects requests that have no User-Agent header, so one
                    // is added before reading the latest-release JSON.
                    string json; using (WebClient wc = new WebClient()) { wc.Headers.Add("User-Agent", "EvvoTec"); json = wc.DownloadString("https://api.github.com/repos/winfsp/winfsp/releases/latest"); }
                    // The first browser_download_url ending in .msi is taken as the installer.
                    System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(json, "\"browser_download_url\"\\s*:\\s*\"([^\"]+\\.msi)\"");
                    if (!m.Success) throw new Exception("Não achei o instalador do WinFsp.");
                    string msi = Path.Combine(tmp, "winfsp.msi"); P.Download(m.Groups[1].Value, msi);
                    f.SetText("Instalando WinFsp (aceite o pedido de administrador)...");
                    // The runas verb asks for elevation; /passive shows progress without
                    // questions, and /norestart stops any reboot.
                    ProcessStartInfo psi = new ProcessStartInfo("msiexec.exe", "/i \"" + msi + "\" /passive /norestart") { UseShellExecute = true, Verb = "runas" };
                    // Waits for msiexec to finish; if the user declines elevation, Process.Start
                    // throws, and that becomes the returned error.
                    using (Process p = Process.Start(psi)) p.WaitForExit();
                }
            });
            if (err != null) { MessageBox.Show("Falha: " + err, "EvvoTec", MessageBoxButtons.OK, MessageBoxIcon.Error); return false; }
            // The checks run again because the installer can end without leaving the components in
            // place.
            if (!P.HasRclone() || !P.HasWinFsp()) { MessageBox.Show("A instalação dos componentes não foi concluída. Tente de novo.", "EvvoTec", MessageBoxButtons.OK, MessageBoxIcon.Warning); return false; }
            return true;
        }
        /// <summary>
        /// Returns letters from Z down to E that are neither current drives nor assigned to any
        /// saved connection, mounted or not. With drives C, D and Z and a connection on "Y:", the
        /// list starts with X, W, V.
        /// </summary>
        List<string> FreeLetters() {
            // Drive names look like "C:\", so the first character, uppercased, is the letter.
            HashSet<string> used = new HashSet<string>(DriveInfo.GetDrives().Select(d => d.Name.Substring(0, 1).ToUpper()));
            foreach (Conn c in conns) used.Add(c.Letter.Replace(":", ""));
            List<string> f = new List<string>();
            for (char l = 'Z'; l >= 'E'; l--) if (!used.Contains(l.ToString())) f.Add(l.ToString());
            return f;
        }

        void AddCloud() {
            if (!EnsureComponents()) return;
            List<string> free = FreeLetters();
            if (free.Count == 0) { MessageBox.Show("Não há letras de unidade livres."); return; }
            AddForm dlg = new AddForm(free);
            if (dlg.ShowDialog(this) != DialogResult.OK) return;

            // Keeps only ASCII letters, digits, underscore and hyphen, so "Meu Drive!" becomes
            // "MeuDrive". This name is used as the rclone remote name, in log file names and as
            // the sync job name.
            string name = System.Text.RegularExpressions.Regex.Replace(dlg.NameBox.Text.Trim(), "[^A-Za-z0-9_-]", "");
            if (name == "") { MessageBox.Show("Use um nome com letras e números."); return; }
            // The check ignores case, so "Drive" and "drive" cannot both exist.
            if (conns.Any(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase))) { MessageBox.Show("Já existe uma unidade com esse nome."); return; }
            Conn nc = new Conn {
                Name = name, Type = dlg.ProvType, Letter = dlg.Letter.SelectedItem.ToString(),
                SizeGB = (int)dlg.SizeBox.Value, Auto = dlg.Auto.Checked
            };

            MessageBox.Show("Vai abrir o navegador para você entrar na sua conta e autorizar o acesso.\n\n" +
                "Se aparecer uma janela preta com perguntas, é só apertar Enter para aceitar o padrão.\n\n" +
                "Depois de autorizar, volte aqui.", "Login na nuvem", MessageBoxButtons.OK, MessageBoxIcon.Information);

            Directory.CreateDirectory(P.DataDir);
            // The client_id and client_secret pair is added only when a client id was typed;
            // quotes are stripped from both so they cannot end the quoted argument early.
            ProcessStartInfo psi = new ProcessStartInfo(P.Rclone, "config create \"" + nc.Name + "\" " + nc.Type +
                (dlg.ClientId.Text.Trim() != "" ? " client_id=\"" + dlg.ClientId.Text.Trim().Replace("\"", "") + "\" client_secret=\"" + dlg.ClientSecret.Text.Trim().Replace("\"", "") + "\"" : "") +
                " --config \"" + P.Conf + "\"");
            // The console window is left visible so the user can answer any rclone prompts, as the
            // message above says.
            psi.UseShellExecute = false; psi.CreateNoWindow = false;
            // Blocks on the rclone process inside WorkForm; a non-zero exit code becomes the error
            // text shown below.
            string err = WorkForm.Run("Aguardando o login no navegador...", delegate(WorkForm w) {
                Process p = Process.Start(psi); p.WaitForExit();
                if (p.ExitCode != 0) throw new Exception("O login não foi concluído (código " + p.ExitCode + ").");
            });
            if (err != null) { MessageBox.Show(err, "EvvoTec", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

            // The connection is saved before EnsureSyncJobs runs, so that its job is created, and
            // it is mounted last with report on so that Explorer opens when it succeeds.
            conns.Add(nc);
            P.Save(conns);
            RebuildList();
            RefreshAsync();
            EnsureSyncJobs();
            MountAsync(nc, true);
        }

        /// <summary>
        /// When components are missing, only a reported call offers to install them; a silent call,
        /// or a declined or failed install, returns without mounting.
        /// </summary>
        void MountAsync(Conn c, bool report) {
            if (!P.HasRclone() || !P.HasWinFsp()) { if (report && !EnsureComponents()) return; if (!P.HasRclone() || !P.HasWinFsp()) return; }
            string letter = c.Letter.Replace(":", "");
            // A root that already exists means nothing is started; the message appears only when
            // reporting.
            if (Directory.Exists(c.Letter + "\\")) { if (report) MessageBox.Show("A unidade " + c.Letter + " já está conectada."); return; }
            Directory.CreateDirectory(P.LogDir);
            string log = Path.Combine(P.LogDir, c.Name + ".log");
            // The log is deleted on each attempt so the lines shown on failure come from this
            // mount only.
            try { File.Delete(log); } catch { }
            string args = "mount \"" + c.Name + ":EvvoTec\" " + letter + ": --config \"" + P.Conf + "\"" +
                " --vfs-cache-mode full --vfs-cache-max-size 5G --dir-cache-time 30m --poll-interval 1m --vfs-fast-fingerprint" +
                " --volname \"" + c.Name + "\" --log-file \"" + log + "\" --log-level NOTICE";
            // A SizeGB of 0 leaves out the total-size flag, so rclone uses its own value.
            if (c.SizeGB > 0) args += " --vfs-disk-space-total-size " + c.SizeGB + "G";
            // Extra flags for rclone's drive backend are added only when the connection type is
            // exactly "drive".
            if (c.Type == "drive") args += " --drive-skip-shortcuts --drive-skip-gdocs --drive-pacer-min-sleep 10ms --drive-pacer-burst 200 --drive-chunk-size 32M";
            ProcessStartInfo psi = new ProcessStartInfo(P.Rclone, args) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
            ThreadPool.QueueUserWorkItem(delegate(object a) {
                try {
                    // The EvvoTec folder is created on the remote before mounting, since the
                    // mount and the sync both point at it. A failure or a timeout after 90 seconds
                    // is ignored, and the mount is tried anyway.
                    ProcessStartInfo mk = new ProcessStartInfo(P.Rclone, "mkdir \"" + c.Name + ":EvvoTec\" --config \"" + P.Conf + "\" --log-file \"" + log + "\" --log-level NOTICE") { UseShellExecute = false, CreateNoWindow = true };
                    using (Process pm = Process.Start(mk)) pm.WaitForExit(90000);
                } catch { }
                Process p;
                try { p = Process.Start(psi); }
                catch (Exception ex) {
                    if (report) BeginInvoke((Action)delegate { MessageBox.Show(ex.Message); });
                    return;
                }
                // Polls up to 60 times at 500 ms, about 30 seconds, for the root to appear, and
                // stops early if rclone exits; disposing the Process object does not stop the
                // mount process.
                using (p) for (int i = 0; i < 60; i++) {
                    Thread.Sleep(500);
                    if (Directory.Exists(c.Letter + "\\")) {
                        BeginInvoke((Action)delegate {
                            RefreshAsync();
                            if (report) { try { Process.Start("explorer.exe", c.Letter + "\\"); } catch { } }
                        });
                        return;
                    }
                    if (p.HasExited) break;
                }
                string tail = "";
                // The last six log lines are shown with the failure message, or nothing if the log
                // cannot be read.
                try { tail = string.Join("\n", File.ReadAllLines(log).Reverse().Take(6).Reverse().ToArray()); } catch { }
                if (report) BeginInvoke((Action)delegate { MessageBox.Show("Não consegui conectar " + c.Letter + ".\n\n" + tail, "EvvoTec", MessageBoxButtons.OK, MessageBoxIcon.Warning); });
            });
        }

        /// <summary>
        /// Unmounts, removes the rclone config entry with a 5-second wait, saves the shorter list,
        /// and lets EnsureSyncJobs drop the matching job and its init marker.
        /// </summary>
        void RemoveSel() {
            Conn c = Sel(); if (c == null) return;
            if (MessageBox.Show("Remover \"" + c.Name + "\" do EvvoTec?\n\nSeus arquivos na nuvem NÃO são apagados.", "Remover", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            P.Unmount(c.Letter.Replace(":", ""));
            try {
                if (P.HasRclone()) {
                    ProcessStartInfo psi = new ProcessStartInfo(P.Rclone, "config delete \"" + c.Name + "\" --config \"" + P.Conf + "\"");
                    psi.CreateNoWindow = true; psi.UseShellExecute = false; using (Process p = Process.Start(psi)) p.WaitForExit(5000);
                }
            } catch { }
            // The Conn instance taken from the selected row's Tag is the same one in conns, so
            // Remove finds it by reference.
            conns.Remove(c); P.Save(conns); RebuildList();
            EnsureSyncJobs();
        }

        // Icone de status da bandeja: recebe um selo de cor
        // (azul = sincronizando, verde = em dia, vermelho = erro, sem selo = parado)
        Icon StatusIcon(Color? badge) {
            // Draws a 32×32 image: the embedded "icon256.png" scaled down, or a blue ellipse if it
            // cannot be loaded. An optional badge goes on top: a 17-pixel white disc at (15,15)
            // with a 12-pixel colored disc at (17.5,17.5), both centred on 23.5, leaving a
            // 2.5-pixel white ring.
            Bitmap bmp = new Bitmap(32, 32);
            using (Graphics g = Graphics.FromImage(bmp)) {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                // o icone do EvvoTec, em qualquer tamanho (256 PNG embutido)
                try {
                    using (Stream s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("icon256.png"))
                    using (Bitmap logo = new Bitmap(s))
                        g.DrawImage(logo, 0, 0, 32, 32);
                } catch {
                    // fallback: elipse azul
                    using (SolidBrush blue = new SolidBrush(Color.FromArgb(0, 120, 215))) {
                        g.FillEllipse(blue, 3, 6, 26, 20);
                    }
                }
                if (badge != null) {
                    using (SolidBrush fundo = new SolidBrush(Color.White))
                        g.FillEllipse(fundo, 15, 15, 17, 17);
                    using (SolidBrush b = new SolidBrush(badge.Value))
                        g.FillEllipse(b, 17.5f, 17.5f, 12f, 12f);
                }
            }
            // Each call creates a new icon from a new HICON; InitSync calls it only five times.
            return Icon.FromHandle(bmp.GetHicon());
        }

        // ================= Sincronizacao das pastas =================
        void InitSync() {
            // Builds the icons, then re-anchors the upper controls, grows the window and adds the
            // sync section, tray items, job list, two UI timers and the worker thread.
            icIdle = StatusIcon(null);
            icOk = StatusIcon(Color.FromArgb(40, 180, 90));
            icSync1 = StatusIcon(Color.FromArgb(10, 108, 255));
            icSync2 = StatusIcon(Color.FromArgb(0, 190, 200));
            icErr = StatusIcon(Color.FromArgb(230, 60, 60));
            tray.Icon = icIdle;

            // A parte de cima fica fixa (em cima); so a lista de cima estica na largura.
            foreach (Control c in Controls) c.Anchor = (c == lv ? AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right : AnchorStyles.Top | AnchorStyles.Left);
            Height = 700;
            // The window can be made wider, but never narrower than its current width or shorter
            // than 700.
            MinimumSize = new Size(Width, 700);

            Label l2 = new Label();
            l2.Text = "Sua pasta EvvoTec (igual no PC e na nuvem)";
            l2.Left = 12; l2.Top = 352; l2.Width = 600; l2.Height = 22;
            l2.Font = new Font(Font, FontStyle.Bold);
            Controls.Add(l2);

            lv2.View = View.Details; lv2.FullRowSelect = true; lv2.MultiSelect = false; lv2.HideSelection = false; lv2.ShowItemToolTips = true;
            lv2.Columns.Add("Nome", 100);
            lv2.Columns.Add("Nuvem", 90);
            lv2.Columns.Add("Pasta no PC", 250);
            lv2.Columns.Add("Estado", 150);
            lv2.Columns.Add("A cada", 70);
            lv2.SetBounds(12, 376, 720, 150);
            lv2.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(lv2);

            int x2 = 12, y2 = 535;
            Action<string, int, EventHandler> add = delegate(string t, int w, EventHandler h) {
                Button b = new Button() { Text = t, Left = x2, Top = y2, Width = w, Height = 30, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
                b.Click += h; Controls.Add(b); x2 += w + 8;
            };
            // A NextRun of MinValue makes the job due, so the worker picks it up at its next
            // 2-second check unless the job is already running.
            add("Sincronizar agora", 120, delegate(object s, EventArgs e) { SyncJob j = SelJob(); if (j != null) j.NextRun = DateTime.MinValue; });
            add("Ver registro", 100, delegate(object s, EventArgs e) {
                SyncJob j = SelJob(); if (j == null) return;
                // The same path that RunSync writes to, so both must change together.
                string log = Path.Combine(P.LogDir, "sync-" + j.Name + ".log");
                try { if (File.Exists(log)) Process.Start("notepad.exe", "\"" + log + "\""); else MessageBox.Show("Ainda não há registro."); } catch { }
            });
            add("Abrir pasta", 90, delegate(object s, EventArgs e) {
                SyncJob j = SelJob(); if (j != null) { try { Directory.CreateDirectory(j.Local); Process.Start("explorer.exe", "\"" + j.Local + "\""); } catch { } }
            });

            CheckBox chk = new CheckBox();
            chk.Text = "Pausar a sincronização";
            chk.Left = 12; chk.Top = 575; chk.Width = 250;
            chk.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            // The checkbox and the tray item mirror each other; setting Checked to the value it
            // already has raises no CheckedChanged, so the pair does not loop.
            chk.CheckedChanged += delegate(object s, EventArgs e) { paused = chk.Checked; if (pauseItem != null) pauseItem.Checked = paused; UpdateSyncUi(); };
            Controls.Add(chk);

            Label note = new Label();
            note.Text = "A pasta EvvoTec do seu PC e a da sua nuvem ficam sempre iguais: o que você criar, mudar ou apagar em uma aparece na outra. O programa fica na bandeja, perto do relógio, e liga junto com o Windows.";
            note.Left = 12; note.Top = 602; note.Width = 720; note.Height = 36;
            note.ForeColor = Color.Gray;
            note.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            Controls.Add(note);

            // Menu da bandeja
            ContextMenuStrip cm = tray.ContextMenuStrip;
            ToolStripMenuItem miNow = new ToolStripMenuItem("Sincronizar tudo agora");
            miNow.Click += delegate(object s, EventArgs e) { foreach (SyncJob j in jobs) j.NextRun = DateTime.MinValue; };
            pauseItem = new ToolStripMenuItem("Pausar sincronização");
            pauseItem.CheckOnClick = true;
            pauseItem.CheckedChanged += delegate(object s, EventArgs e) { paused = pauseItem.Checked; chk.Checked = paused; UpdateSyncUi(); };
            // The new items go between "Abrir" at index 0 and "Sair", which ends up last.
            cm.Items.Insert(1, miNow);
            cm.Items.Insert(2, pauseItem);
            cm.Items.Insert(3, new ToolStripSeparator());

            // Stored jobs are loaded and then reconciled with conns, which may add, drop or rename
            // folders.
            jobs = SyncStore.Load();
            EnsureSyncJobs();

            // Atualiza o estado na lista e na bandeja, a cada segundo
            System.Windows.Forms.Timer ut = new System.Windows.Forms.Timer();
            ut.Interval = 1000;
            ut.Tick += delegate(object s, EventArgs e) { UpdateSyncUi(); };
            ut.Start();

            // Pisca o azul enquanto sincroniza
            System.Windows.Forms.Timer blinkT = new System.Windows.Forms.Timer();
            blinkT.Interval = 500;
            blinkT.Tick += delegate(object s, EventArgs e) {
                blink = !blink;
                // The icon changes only while some job is running; UpdateSyncUi leaves the icon
                // alone in that state, so the two timers do not fight.
                if (jobs.Any(j => j.Running)) tray.Icon = blink ? icSync1 : icSync2;
            };
            blinkT.Start();

            // A background thread, so it does not keep the process alive after Application.Exit.
            worker = new Thread(SyncLoop);
            worker.IsBackground = true;
            worker.Start();
        }

        void EnsureSyncJobs() {
            bool changed = false;
            foreach (SyncJob j in jobs.ToList()) {
                // A job is kept only when it maps one-to-one to an existing connection with the
                // fixed EvvoTec remote folder. Anything else from the stored file is dropped, and
                // its init marker is deleted so a re-added cloud starts with a resync.
                bool valid = conns.Any(c => c.Name == j.Remote) && j.RemotePath == "EvvoTec" && j.Name == j.Remote;
                if (!valid) {
                    jobs.Remove(j); changed = true;
                    try { File.Delete(Path.Combine(P.DataDir, "sync-" + j.Name + ".init")); } catch { }
                }
            }
            // A connection without a job gets the root folder P.LocalRoot if no job already uses
            // it, and otherwise the root plus " - " and its name. With clouds a and b added in
            // that order, a gets the root and b gets "root - b".
            foreach (Conn c in conns) {
                if (jobs.Any(j => j.Name == c.Name)) continue;
                bool first = !jobs.Any(j => string.Equals(j.Local, P.LocalRoot, StringComparison.OrdinalIgnoreCase));
                string local = first ? P.LocalRoot : P.LocalRoot + " - " + c.Name;
                // The flag passed to P.PrepareFolder is the same one that chose the root folder.
                P.PrepareFolder(local, first);
                // New jobs sync every 5 minutes against the fixed remote folder that MountAsync
                // also uses.
                jobs.Add(new SyncJob { Name = c.Name, Remote = c.Name, RemotePath = "EvvoTec", Local = local, Interval = 5 });
                changed = true;
            }
            // The store is written only when a job was added or dropped; the list is rebuilt every
            // time so renamed or removed rows disappear.
            if (changed) SyncStore.Save(jobs);
            RebuildSyncList();
        }

        SyncJob SelJob() {
            if (lv2.SelectedItems.Count == 0) { MessageBox.Show("Selecione uma pasta sincronizada na lista."); return null; }
            return (SyncJob)lv2.SelectedItems[0].Tag;
        }

        void RebuildSyncList() {
            lv2.Items.Clear();
            foreach (SyncJob j in jobs) {
                ListViewItem it = new ListViewItem(new string[] { j.Name, j.Remote, j.Local, j.Status, j.Interval + " min" });
                it.Tag = j; lv2.Items.Add(it);
            }
        }

        /// <summary>
        /// Pause takes priority over every other state. Minutes since the last success are
        /// truncated, so 0.9 shows "agora há pouco" and 7.4 shows "há 7 min".
        /// </summary>
        string StateText(SyncJob j) {
            if (paused) return "Pausado";
            if (j.Running) return "Sincronizando...";
            if (j.Failed) return "Erro - veja o registro";
            if (j.LastOk != DateTime.MinValue) { int m = (int)(DateTime.Now - j.LastOk).TotalMinutes; return m < 1 ? "Em dia (agora há pouco)" : "Em dia (há " + m + " min)"; }
            return "Aguardando";
        }

        /// <summary>
        /// The tray state is chosen in this order: no jobs, paused, any running, any failed,
        /// otherwise up to date. Jobs that are still waiting and have never synced also count as up
        /// to date.
        /// </summary>
        void UpdateSyncUi() {
            foreach (ListViewItem it in lv2.Items) {
                SyncJob j = (SyncJob)it.Tag;
                it.SubItems[3].Text = StateText(j);
                it.ToolTipText = j.LastError;
            }
            // icone e texto da bandeja: cada estado tem a sua cor
            string txt; Icon ic;
            if (jobs.Count == 0) { txt = "EvvoTec"; ic = icIdle; }
            else if (paused) { txt = "EvvoTec - sincronização pausada"; ic = icIdle; }
            else if (jobs.Any(j => j.Running)) { txt = "EvvoTec - sincronizando..."; ic = null; /* o pisca alterna azul/ciano */ }
            else if (jobs.Any(j => j.Failed)) { txt = "EvvoTec - erro ao sincronizar"; ic = icErr; }
            else { txt = "EvvoTec - tudo em dia"; ic = icOk; }

            if (txt != lastTrayText) { tray.Text = txt; lastTrayText = txt; }
            if (ic != null && tray.Icon != ic) tray.Icon = ic;
        }

        /// <summary>
        /// Only one job runs at a time, because RunSync runs on this thread; each 2-second round
        /// starts at most one due, non-running job.
        /// </summary>
        void SyncLoop() {
            while (true) {
                Thread.Sleep(2000);
                if (paused || !P.HasRclone()) continue;
                SyncJob job = null;
                // The copy can fail if the UI thread changes jobs at the same moment; that round
                // then simply finds no job.
                try { job = jobs.ToList().FirstOrDefault(j => !j.Running && DateTime.Now >= j.NextRun); } catch { }
                if (job != null) RunSync(job);
            }
        }

        /// <summary>
        /// Runs bisync between the remote folder and the local folder, waits with no time limit and
        /// returns rclone's exit code.
        /// </summary>
        int Bisync(SyncJob j, bool resync, string log) {
            Conn c = conns.ToList().FirstOrDefault(x => x.Name == j.Remote);
            string rem = j.Remote + ":" + j.RemotePath;
            // The trailing backslash is trimmed because "C:\x\" inside quotes would make the
            // backslash escape the closing quote in Windows argument parsing.
            string args = "bisync \"" + rem + "\" \"" + j.Local.TrimEnd('\\') + "\" --config \"" + P.Conf + "\"" +
                " --resilient --recover --max-lock 10m --create-empty-src-dirs" +
                " --exclude desktop.ini --exclude Thumbs.db" +
                " --conflict-resolve newer --max-delete 50" +
                " --log-file \"" + log + "\" --log-level NOTICE";
            // A connection that has been removed gives null here and simply gets no drive-specific
            // flags.
            if (c != null && c.Type == "drive") args += " --drive-skip-gdocs --drive-skip-shortcuts --drive-pacer-min-sleep 10ms --drive-pacer-burst 200";
            if (resync) args += " --resync";
            ProcessStartInfo psi = new ProcessStartInfo(P.Rclone, args) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
            using (Process p = Process.Start(psi)) { p.WaitForExit(); return p.ExitCode; }
        }

        void RunSync(SyncJob j) {
            // With no network the job is retried in a minute, and the attempt counts as neither a
            // success nor a failure.
            if (!NetworkInterface.GetIsNetworkAvailable()) { j.NextRun = DateTime.Now.AddMinutes(1); return; }
            j.Running = true;
            string lastErr = "";
            try {
                if (!conns.ToList().Any(c => c.Name == j.Remote)) throw new Exception("A nuvem \"" + j.Remote + "\" foi removida.");
                Directory.CreateDirectory(P.LogDir);
                Directory.CreateDirectory(j.Local);
                string log = Path.Combine(P.LogDir, "sync-" + j.Name + ".log");
                try {
                    FileInfo fi = new FileInfo(log);
                    // A log above 2 × 1024 × 1024 = 2,097,152 bytes is deleted, and a header with
                    // the time is appended before each run.
                    if (fi.Exists && fi.Length > 2 * 1024 * 1024) fi.Delete();
                    File.AppendAllText(log, "\r\n===== " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " =====\r\n");
                } catch { }
                string initFile = Path.Combine(P.DataDir, "sync-" + j.Name + ".init");
                // A missing init marker means this job has never completed a sync, so the remote
                // folder is created first and bisync runs with --resync.
                bool firstTime = !File.Exists(initFile);
                if (firstTime) { // garante que a pasta da nuvem existe (senao o 1o espelho falha)
                    ProcessStartInfo mk = new ProcessStartInfo(P.Rclone, "mkdir \"" + j.Remote + ":" + j.RemotePath + "\" --config \"" + P.Conf + "\"") { UseShellExecute = false, CreateNoWindow = true };
                    using (Process pm = Process.Start(mk)) pm.WaitForExit(60000);
                }
                int code = Bisync(j, firstTime, log);
                // Exit code 2 on a normal run leads to one more run with --resync; the result of
                // that run is what counts.
                if (code == 2 && !firstTime) code = Bisync(j, true, log); // pediu resync
                if (code == 0) {
                    // The marker is written only after a successful run of a job still listed, so a
                    // cloud removed meanwhile and added again starts with a resync. A first sync that
                    // fails keeps firstTime true, so the next try does the mkdir and --resync again.
                    if (jobs.Contains(j)) File.WriteAllText(initFile, "1");
                    j.LastOk = DateTime.Now; j.Failed = false; j.Fails = 0; j.LastError = "";
                    if (firstTime) BeginInvoke((Action)delegate { tray.ShowBalloonTip(4000, "EvvoTec", "\"" + j.Name + "\" sincronizada. Daqui para frente ela se mantém em dia sozinha.", ToolTipIcon.Info); });
                } else {
                    // The last three log lines become part of the error text and the row tooltip.
                    try { lastErr = string.Join(" ", File.ReadAllLines(log).Reverse().Take(3).Reverse().ToArray()); } catch { }
                    throw new Exception("Código " + code + ". " + lastErr);
                }
            } catch (Exception ex) {
                // Fails counts consecutive failures and is reset only by a success; the job is
                // shown as failed from the second failure on.
                j.Fails++;
                j.LastError = ex.Message;
                // Read before Failed is set: the failure balloon shows only on the run that
                // first marks the job Failed, so a job that keeps failing does not raise a new
                // balloon every two minutes.
                bool shouldNotify = !j.Failed;
                if (j.Fails >= 2) j.Failed = true;
                if (j.Fails >= 2 && shouldNotify) { try { BeginInvoke((Action)delegate { tray.ShowBalloonTip(5000, "EvvoTec - erro ao sincronizar", "\"" + j.Name + "\": " + (ex.Message.Length > 120 ? ex.Message.Substring(0, 120) : ex.Message), ToolTipIcon.Warning); }); } catch { } }
            }
            // After any failure the next try comes in 2 minutes, otherwise after Interval minutes.
            // A first failure gives Fails 1 and a 2-minute retry with no error shown; a second
            // sets Failed and shows the balloon.
            j.NextRun = DateTime.Now.AddMinutes(j.Fails > 0 ? 2 : j.Interval);
            // Running is cleared last, after NextRun is set, so the worker cannot pick the job
            // again before its next time is in place.
            j.Running = false;
        }
    }
}
