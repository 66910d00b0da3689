/*
 * Builds the launcher window and runs a Launcher through two async flows. The window is a
 * fixed-size form with hand-placed labels and buttons drawn over a cropped cover image. On first
 * show and on the refresh button, RefreshRelease fetches the latest release, compares it with the
 * installed one to label the play button, then checks whether the server answers. The play button
 * runs MakeReady, which fetches the release again, syncs files, prepares a runtime and passes the
 * executable to Launcher.Play, reporting progress into the status label and bar. A shared busy
 * flag keeps the flows from overlapping and blocks closing while one runs.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Cyrobex
{
    internal sealed class MainWindow : Form
    {
        private readonly Launcher launcher;
        private readonly Color dark = Color.FromArgb(13, 21, 27);
        private readonly Color pale = Color.FromArgb(224, 237, 237);
        private readonly Color accent = Color.FromArgb(241, 170, 83);
        private readonly Color mute = Color.FromArgb(159, 185, 181);
        private readonly Label heading, version, server, details, status;
        private readonly Button play, refresh, copy, folder;
        private readonly ProgressBar progress;
        private readonly Image cover;
        /// <summary>
        /// Release last fetched from the launcher. It is null until the first RefreshRelease
        /// succeeds, and the copy and play handlers check for that.
        /// </summary>
        private Release selected;
        /// <summary>
        /// Set at the start of both async flows and cleared in their finally blocks. The click
        /// handlers and FormClosing all read it on the UI thread.
        /// </summary>
        private bool busy;

        internal MainWindow(Launcher engine)
        {
            launcher = engine;
            Text = "PeldeVan";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1000, 600);
            MinimumSize = new Size(1016, 639);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            DoubleBuffered = true;
            BackColor = dark;
            ForeColor = pale;
            Font = new Font("Segoe UI", 10);
            // The decoded image is copied into a new Bitmap so the resource stream and the decoded
            // image can both be disposed. A GDI+ image read with FromStream needs its stream kept
            // open.
            using (Stream raw = Launcher.Resource("cover.png"))
            using (Image decoded = Image.FromStream(raw)) cover = new Bitmap(decoded);
            // Cloned for the same reason, so the icon read from the stream can be disposed with
            // it.
            using (Stream raw = Launcher.Resource("launcher.ico"))
            using (Icon symbol = new Icon(raw)) Icon = (Icon)symbol.Clone();

            heading = LabelAt("CYROBEX", 43, 43, 480, 55, 25, FontStyle.Bold);
            version = LabelAt("PRILETIA REMIX", 46, 106, 480, 27, 12, FontStyle.Bold, accent);
            details = LabelAt("Minecraft Java • Forge\nInstale e atualize o modpack direto pelo launcher.", 46, 160, 426, 81, 12, FontStyle.Regular, mute);
            server = LabelAt("Consultando o servidor…", 46, 280, 426, 37, 10, FontStyle.Regular, mute);
            play = ButtonAt("Preparando…", 46, 341, 338, 53, true);
            play.Enabled = false;
            refresh = ButtonAt("Verificar atualização", 46, 407, 198, 36, false);
            copy = ButtonAt("Copiar endereço", 255, 407, 174, 36, false);
            progress = new ProgressBar { Location = new Point(46, 473), Size = new Size(383, 9), Visible = false, Style = ProgressBarStyle.Continuous };
            Controls.Add(progress);
            status = LabelAt("Consultando o canal de atualização…", 46, 496, 434, 53, 10, FontStyle.Regular, mute);
            folder = ButtonAt("Abrir pasta do jogo", 46, 552, 170, 31, false);
            // The folder is created first so Explorer opens it even before any install. The path
            // is quoted so spaces survive.
            folder.Click += delegate { Directory.CreateDirectory(launcher.Game); Process.Start("explorer.exe", "\"" + launcher.Game + "\""); };
            copy.Click += delegate { if (selected != null) { Clipboard.SetText(selected.Address); status.Text = "Endereço copiado."; } };
            refresh.Click += async delegate { if (!busy) await RefreshRelease(); };
            play.Click += async delegate { if (!busy && selected != null) await MakeReady(); };
            // The first refresh waits for Shown, so the window is already visible while the
            // release is fetched.
            Shown += async delegate { await RefreshRelease(); };
            // Closing is refused while a refresh or install is running, so that work is not cut
            // off partway.
            FormClosing += delegate (object sender, FormClosingEventArgs e) { if (busy) e.Cancel = true; };
        }

        /// <summary>
        /// Adds a transparent label at absolute bounds and returns it. The text colour defaults to
        /// pale.
        /// </summary>
        private Label LabelAt(string msg, int x, int y, int w, int h, int size, FontStyle style, Color? color = null)
        {
            Label output = new Label { Text = msg, BackColor = Color.Transparent, ForeColor = color ?? pale, Bounds = new Rectangle(x, y, w, h), Font = new Font("Segoe UI", size, style) };
            Controls.Add(output);
            return output;
        }

        /// <summary>
        /// solid picks the primary look: accent fill, dark bold 13pt text and no border. Otherwise
        /// the button gets a dark fill, 9pt text and a 1px border.
        /// </summary>
        private Button ButtonAt(string msg, int x, int y, int w, int h, bool solid)
        {
            Button output = new Button { Text = msg, Bounds = new Rectangle(x, y, w, h), FlatStyle = FlatStyle.Flat, BackColor = solid ? accent : Color.FromArgb(28, 43, 49), ForeColor = solid ? dark : pale, Cursor = Cursors.Hand, Font = new Font("Segoe UI", solid ? 13 : 9, solid ? FontStyle.Bold : FontStyle.Regular) };
            output.FlatAppearance.BorderSize = solid ? 0 : 1;
            output.FlatAppearance.BorderColor = Color.FromArgb(65, 94, 89);
            Controls.Add(output);
            return output;
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            base.OnPaintBackground(e);
            e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            Rectangle target = new Rectangle(450, 0, 550, 600);
            // The 366x400 source area starting at x=20 in the cover is scaled into the right-hand
            // 550x600 region, about 1.5 times.
            e.Graphics.DrawImage(cover, target, 20, 0, 366, 400, GraphicsUnit.Pixel);
            // At angle 0 the gradient runs left to right, from opaque dark to fully transparent
            // dark. This fades the cover's left edge into the panel colour.
            using (LinearGradientBrush shade = new LinearGradientBrush(new Rectangle(450, 0, 230, 600), dark, Color.FromArgb(0, dark), 0f)) e.Graphics.FillRectangle(shade, 450, 0, 229, 600);
            using (SolidBrush line = new SolidBrush(Color.FromArgb(58, 101, 95))) e.Graphics.FillRectangle(line, 46, 252, 384, 1);
            using (SolidBrush mark = new SolidBrush(accent)) e.Graphics.FillRectangle(mark, 46, 35, 44, 3);
        }

        /// <summary>
        /// Launcher.Latest yields the release and a flag. When the flag is false, the status text
        /// reports that a saved version is being offered. The play caption comes from the installed
        /// release: none gives install, a different Version gives update, and the same Version
        /// gives play. If a step throws, finally still re-enables refresh, but play stays disabled.
        /// </summary>
        private async Task RefreshRelease()
        {
            busy = true;
            refresh.Enabled = false;
            play.Enabled = false;
            status.Text = "Consultando o canal de atualização…";
            try
            {
                Tuple<Release, bool> latest = await launcher.Latest();
                selected = latest.Item1;
                Release local = launcher.Installed();
                version.Text = "PRILETIA REMIX  " + selected.Version;
                details.Text = "Minecraft " + selected.Minecraft + " • Forge " + selected.Forge + "\n" + selected.Notes;
                server.Text = "Consultando " + selected.Address + "…";
                play.Text = local == null ? "Instalar e jogar" : local.Version != selected.Version ? "Atualizar e jogar" : "Jogar";
                status.Text = latest.Item2 ? "Canal de atualização ativo." : "Canal temporariamente indisponível. Versão salva disponível.";
                // The reachability check starts before play is enabled, so the user can play while
                // it is pending. busy stays true until it finishes, so refresh stays disabled
                // meanwhile.
                Task<bool> reach = launcher.ServerReachable(selected);
                play.Enabled = true;
                bool reachable = await reach;
                server.Text = (reachable ? "Servidor alcançável   " : "Servidor sem resposta   ") + selected.Address;
            }
            finally { busy = false; refresh.Enabled = true; }
        }

        private async Task MakeReady()
        {
            busy = true;
            play.Enabled = false;
            refresh.Enabled = false;
            progress.Visible = true;
            // Progress is created on the UI thread, so its callbacks run there and can touch
            // controls. Total 0 switches to a marquee. Maximum is kept at least 1 and Value is
            // clamped, so Total 50 with Done 60 shows 50.
            Progress<Status> reporting = new Progress<Status>(delegate (Status s) { status.Text = s.Message; progress.Style = s.Total == 0 ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous; progress.Maximum = Math.Max(1, s.Total); progress.Value = Math.Min(progress.Maximum, s.Done); });
            try
            {
                // The release is fetched again so an install uses the newest one, even if the
                // window has been open a long time.
                Tuple<Release, bool> chosen = await launcher.Latest();
                selected = chosen.Item1;
                // Task.Run keeps any synchronous part of Sync off the UI thread.
                await Task.Run(() => launcher.Sync(selected, reporting, CancellationToken.None, true));
                string executable = await launcher.PrepareRuntime(selected, reporting, CancellationToken.None);
                launcher.Play(executable, selected);
                status.Text = "Jogo enviado ao Prism. Entre na Microsoft se for a primeira vez.";
                version.Text = "PRILETIA REMIX  " + selected.Version;
                play.Text = "Jogar";
            }
            catch (Exception error)
            {
                // Any failure in fetching, syncing, runtime preparation or launch ends here.
                // finally then restores every control.
                status.Text = "A operação ficou pendente. Você pode tentar outra vez.";
                MessageBox.Show(this, error.Message, "Cyrobex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            finally { progress.Visible = false; busy = false; play.Enabled = true; refresh.Enabled = true; }
        }
    }

    /// <summary>
    /// Discards every report. The command-line modes pass it where no window shows progress.
    /// </summary>
    internal sealed class NoProgress : IProgress<Status>
    {
        public void Report(Status state) { }
    }
}
