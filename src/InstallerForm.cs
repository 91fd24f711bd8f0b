/*
 * Draws a two-page installer entirely in OnPaint and drives it from one 30 ms timer. Step advances
 * the shared clocks, moves the orbs, eases each button's Hover value and invalidates, so every
 * frame is repainted from the fields alone. Clicks are hit-tested by hand against the buttons of
 * the current page. Install copies the running executable, makes shortcuts and an uninstall
 * registry entry, seeds the confetti and switches to page 1, where Open starts the copied program
 * and closes the window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;

namespace EvvoTec
{
    // Instalador desenhado pelo proprio form: orbes no fundo, o texto da pagina e os seus botoes.
    // Pagina 0 = o que vai ser instalado; pagina 1 = pronto, com confete.
    class InstallerForm : Form
    {
        List<Btn> btns = new List<Btn>();
        List<Orb> orbs = new List<Orb>();
        List<Confetti> confetti = new List<Confetti>();
        Random rnd = new Random();
        Timer timer = new Timer();
        Font fTitulo = new Font("Segoe UI", 18f, FontStyle.Bold), fTexto = new Font("Segoe UI", 10f), fBotao = new Font("Segoe UI", 10f, FontStyle.Bold);
        /// <summary>
        /// page picks the title, text and live buttons; only Install moves it from 0 to 1.
        /// </summary>
        int page;
        /// <summary>
        /// t drives the orb sway; tConfetti is reset to 0 by Install so the pieces fall in from
        /// above.
        /// </summary>
        float t, tConfetti;

        public InstallerForm()
        {
            Text = "Instalar o EvvoTec"; ClientSize = new Size(560, 360); StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false; DoubleBuffered = true;
            Icon = P.MakeIcon();
            Color[] cores = { Color.FromArgb(0, 120, 215), Color.FromArgb(0, 190, 200), Color.FromArgb(120, 90, 230) };
            // Eight orbs cycle through the three colours by i % 3, each at alpha 50 so they stay
            // faint over the gradient.
            for (int i = 0; i < 8; i++)
                orbs.Add(new Orb { X = rnd.Next(560), Y = rnd.Next(360), R = 40 + rnd.Next(70), Sp = 0.3f + (float)rnd.NextDouble(), Ph = (float)(rnd.NextDouble() * 6.28), C = Color.FromArgb(50, cores[i % cores.Length]) });
            btns.Add(new Btn { R = new Rectangle(300, 296, 120, 40), Text = "Instalar", Primary = true, Page = 0, Click = Install });
            btns.Add(new Btn { R = new Rectangle(430, 296, 110, 40), Text = "Cancelar", Page = 0, Click = Close });
            // This rectangle (x 340 to 540) overlaps both page-0 buttons; the page filter in the
            // click handler, in Step and in OnPaint keeps only one set live at a time.
            btns.Add(new Btn { R = new Rectangle(340, 296, 200, 40), Text = "Abrir o EvvoTec", Primary = true, Page = 1, Click = Open });
            MouseClick += delegate(object s, MouseEventArgs e) {
                // FirstOrDefault gives null when the click misses every button of the current
                // page, and then nothing happens.
                Btn b = btns.FirstOrDefault(x => x.Page == page && x.R.Contains(e.Location));
                if (b != null) b.Click();
            };
            timer.Interval = 30;
            timer.Tick += delegate(object s, EventArgs e) { Step(); };
            timer.Start();
        }

        void Install()
        {
            try
            {
                Directory.CreateDirectory(P.InstallDir);
                // Overwrite is on, so running the installer again replaces an earlier copy. Any
                // failure here shows the message and returns with page still 0, skipping shortcuts
                // and registry.
                File.Copy(Application.ExecutablePath, P.InstalledExe, true);
            }
            catch (Exception ex) { MessageBox.Show("Não foi possível instalar: " + ex.Message, "EvvoTec", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
            // Os atalhos usam COM (WScript.Shell); se faltar, a instalacao continua sem eles.
            try { P.MakeShortcut(P.StartMenuLnk, P.InstalledExe, ""); } catch { }
            try { P.MakeShortcut(P.DesktopLnk, P.InstalledExe, ""); } catch { }
            // A mesma chave que Program.Uninstall apaga.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\EvvoTec"))
            {
                k.SetValue("DisplayName", P.AppName);
                k.SetValue("DisplayIcon", P.InstalledExe);
                // The path is quoted so spaces in it survive, and --uninstall follows the closing
                // quote; InstallTests checks this exact string.
                k.SetValue("UninstallString", "\"" + P.InstalledExe + "\" --uninstall");
            }
            Color[] cores = { Color.Gold, Color.DeepSkyBlue, Color.HotPink, Color.LimeGreen, Color.Orange };
            // Confetti is only created here, so page 0 never draws any. Y0 runs from 0 to -359,
            // putting each piece at or above the top edge when tConfetti restarts at 0.
            for (int i = 0; i < 80; i++)
                confetti.Add(new Confetti { X = rnd.Next(560), Y0 = -rnd.Next(360), Vy = 60 + rnd.Next(90), Sway = 8 + rnd.Next(20), Ph = (float)(rnd.NextDouble() * 6.28), Size = 5 + rnd.Next(6), Rot = rnd.Next(360), RotSp = rnd.Next(-8, 9), C = cores[i % cores.Length] });
            page = 1; tConfetti = 0; Invalidate();
        }

        void Open()
        {
            // If the copied program fails to start, the error is shown and the installer stays
            // open on page 1 so the button can be pressed again.
            try { Process.Start(P.InstalledExe); } catch (Exception ex) { MessageBox.Show(ex.Message); return; }
            Close();
        }

        void Step()
        {
            // At 0.03 per 30 ms tick, both clocks advance about one unit per second while the
            // ticks keep pace.
            t += 0.03f; tConfetti += 0.03f;
            foreach (Orb o in orbs)
            {
                o.X += o.Sp; o.Y += (float)Math.Sin(t + o.Ph) * o.Sp;
                // Orbs only wrap horizontally: once the left edge passes the right side, X jumps
                // to -R so the orb re-enters fully hidden at the left. Y only swings with the sine
                // and is never clamped.
                if (o.X - o.R > ClientSize.Width) o.X = -o.R;
            }
            Point m = PointToClient(Cursor.Position);
            // Hover moves 20% of the way toward 1 for the hovered current-page button and toward 0
            // for all others: from 0 it reads 0.2, 0.36, 0.49 on successive ticks.
            foreach (Btn b in btns) b.Hover += ((b.Page == page && b.R.Contains(m) ? 1 : 0) - b.Hover) * 0.2;
            foreach (Confetti c in confetti) c.Rot += c.RotSp;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (LinearGradientBrush bg = new LinearGradientBrush(ClientRectangle, Color.FromArgb(14, 22, 48), Color.FromArgb(28, 60, 110), 60f))
                g.FillRectangle(bg, ClientRectangle);
            foreach (Orb o in orbs) using (SolidBrush b = new SolidBrush(o.C)) g.FillEllipse(b, o.X - o.R, o.Y - o.R, o.R * 2, o.R * 2);

            string titulo = page == 0 ? "Instalar o EvvoTec" : "Pronto! O EvvoTec foi instalado.";
            string texto = page == 0
                ? "Suas nuvens (Google Drive, OneDrive, Dropbox, Box, pCloud, Yandex) como unidades do Windows, e a pasta EvvoTec do PC sempre igual à da nuvem.\n\nSerá instalado em:\n" + P.InstallDir + "\n\nCom atalhos no Menu Iniciar e na Área de Trabalho."
                : "Abra o programa para conectar a sua primeira nuvem.";
            g.DrawString(titulo, fTitulo, Brushes.White, 28, 28);
            g.DrawString(texto, fTexto, Brushes.Gainsboro, new RectangleF(30, 80, 500, 200));

            foreach (Confetti c in confetti)
            {
                // C# % keeps the sign of the left side, so a piece still above the top keeps a
                // negative y. Example: Y0 = -200, Vy = 100; at tConfetti 1 y is -100, at 3 it is
                // 100, at 6 it is 400 % 400 = 0 and the piece starts again at the top. The +40
                // lets it leave the 360-pixel area before wrapping.
                float y = (c.Y0 + c.Vy * tConfetti) % (ClientSize.Height + 40);
                g.TranslateTransform(c.X + (float)Math.Sin(tConfetti * 3 + c.Ph) * c.Sway, y);
                g.RotateTransform(c.Rot);
                using (SolidBrush b = new SolidBrush(c.C)) g.FillRectangle(b, -c.Size / 2, -c.Size / 4, c.Size, c.Size / 2);
                // Transforms compose, so each piece resets here before the next one translates
                // from the origin.
                g.ResetTransform();
            }

            // Buttons are painted last so they stay above the confetti.
            foreach (Btn b in btns.Where(x => x.Page == page))
            {
                // a runs from 0 to 60: a primary button brightens from (0,120,215) to (0,150,245),
                // the others go from alpha 60 to 120 white.
                int a = (int)(b.Hover * 60);
                Color cor = b.Primary ? Color.FromArgb(0, 120 + a / 2, 215 + a / 2) : Color.FromArgb(60 + a, 255, 255, 255);
                using (SolidBrush br = new SolidBrush(cor)) g.FillRectangle(br, b.R);
                using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    g.DrawString(b.Text, fBotao, Brushes.White, b.R, sf);
            }
        }
    }
}
