/*
 * Shows a borderless, draggable launcher window over an embedded backdrop, keeps the game and the
 * launcher up to date, and starts the game. In normal mode, once the window is first shown, it
 * runs Check and starts a timer whose ticks call Poll. Poll only reads the latest release and
 * hands it to Check when the launcher or the game revision is newer. Check does network and disk
 * work on worker threads through Updater and reports progress back through
 * Progress<ProgressState>. It may hand off to UpdateLauncher, which closes the window after a
 * self-update. The checking and polling flags keep these async void methods from overlapping, and
 * the closing token, cancelled when the form closes, stops late results from touching disposed
 * controls.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TelnoVo.Launcher
{
    internal sealed class LauncherWindow : Form
    {
        internal static readonly Color Gold = Color.FromArgb(255, 225, 147);
        internal static readonly Color Pale = Color.FromArgb(235, 215, 175);
        internal static readonly Color Border = Color.FromArgb(152, 112, 53);
        internal static readonly Color Dark = Color.FromArgb(24, 14, 8);

        private readonly HttpClient http;
        private readonly Updater updater;
        private readonly Options options;
        private readonly Places places;
        /// <summary>
        /// A WinForms timer raises Tick on the UI thread, so Poll can read and set controls
        /// directly; e.g. IntervalSeconds 300 gives an Interval of 300000 ms.
        /// </summary>
        private readonly System.Windows.Forms.Timer poll;
        /// <summary>
        /// The timer keeps ticking while Poll awaits its read, so this flag stops a second Poll
        /// from starting before the first finishes.
        /// </summary>
        private bool polling;
        /// <summary>
        /// Cancelled in OnFormClosing and passed to every worker call; each await in this class is
        /// followed by a check of it before any control is touched.
        /// </summary>
        private readonly CancellationTokenSource closing = new CancellationTokenSource();
        private readonly Bitmap backdrop;
        private readonly Label status;
        private readonly Label version;
        private readonly ThemeButton play;
        private readonly LinkLabel retry;
        /// <summary>
        /// The installation Play starts; null means nothing is playable, and Play then starts a new
        /// Check instead of the game.
        /// </summary>
        private Installation active;
        /// <summary>
        /// Fraction from 0 to 1, clamped by SetProgress, that OnPaint turns into the width of the
        /// filled bar.
        /// </summary>
        private double progress;
        /// <summary>
        /// True while Check runs; Play and Poll return at once while it is set.
        /// </summary>
        private bool checking;
        /// <summary>
        /// The client point grabbed at mouse-down, kept under the cursor while dragging.
        /// </summary>
        private Point dragStart;
        private bool dragging;

        internal LauncherWindow(bool preview) : this(preview, new Options(), Places.Default())
        {
        }

        internal LauncherWindow(bool preview, Options options, Places places)
        {
            this.options = options;
            this.places = places;
            Text = "TelnoVo · Alpha Godot";
            // Controls are placed at fixed pixel rectangles that must line up with the bar painted
            // at fixed coordinates in OnPaint, so automatic scaling is turned off.
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(640, 400);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Dark;
            DoubleBuffered = true;
            Font = new Font("Segoe UI", 9f);

            // The decoded image is copied into a new Bitmap so the resource stream and the first
            // image can be disposed here; a GDI+ image loaded from a stream otherwise needs that
            // stream kept open.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("LauncherBackdrop"))
            using (Image image = Image.FromStream(stream))
            {
                backdrop = new Bitmap(image);
            }
            // If the icon cannot be extracted, the ArgumentException is swallowed and the form
            // keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch (ArgumentException) { }

            http = Updater.CreateClient();
            updater = new Updater(places.Game, options.Channel, http);
            poll = new System.Windows.Forms.Timer { Interval = options.IntervalSeconds * 1000 };
            poll.Tick += delegate { Poll(); };

            status = Caption(new Rectangle(28, 285, 584, 25), "Verificando atualizações…", 10f, Pale);
            version = Caption(new Rectangle(28, 343, 337, 30), "Alpha Godot · launcher 1.1.0", 8.5f, Color.FromArgb(204, 176, 127));

            ThemeButton close = new ThemeButton("×", false, 14f);
            close.Bounds = new Rectangle(598, 10, 30, 28);
            close.AccessibleName = "Fechar";
            close.Click += delegate { Close(); };
            Controls.Add(close);

            ThemeButton settings = new ThemeButton("Configurações", false, 9f);
            settings.Bounds = new Rectangle(366, 339, 112, 38);
            settings.Click += delegate
            {
                using (GameSettings window = new GameSettings()) { window.ShowDialog(this); }
            };
            Controls.Add(settings);

            play = new ThemeButton("Jogar", true, 13f);
            play.Bounds = new Rectangle(488, 336, 124, 42);
            // Stays disabled until the first Check ends, and its finally block enables the button.
            play.Enabled = false;
            play.Click += Play;
            Controls.Add(play);
            AcceptButton = play;
            CancelButton = close;

            retry = new LinkLabel();
            retry.Bounds = new Rectangle(28, 376, 200, 20);
            retry.AutoSize = false;
            retry.Text = "Verificar atualização novamente";
            retry.ForeColor = Gold;
            retry.LinkColor = Gold;
            retry.ActiveLinkColor = Color.White;
            retry.BackColor = Color.Transparent;
            retry.Visible = false;
            retry.LinkClicked += delegate { Check(); };
            Controls.Add(retry);

            // Preview fills in a finished, up-to-date state without any network access; no Shown
            // handler is attached, so no check or polling ever runs.
            if (preview)
            {
                status.Text = "Tudo em dia. Clique em Jogar quando estiver pronto.";
                version.Text = "Versão instalada: Alpha Godot · launcher 1.1.0";
                progress = 1.0;
                play.Enabled = true;
            }
            else
            {
                // The first check waits for Shown, so the form exists on screen and has a handle
                // for the BeginInvoke that Check may use.
                Shown += delegate
                {
                    Check();
                    poll.Start();
                };
            }
        }

        private Label Caption(Rectangle bounds, string text, float size, Color color)
        {
            Label label = new Label();
            label.Bounds = bounds;
            label.Text = text;
            label.TextAlign = ContentAlignment.MiddleLeft;
            label.AutoEllipsis = true;
            label.BackColor = Color.Transparent;
            label.ForeColor = color;
            label.Font = new Font("Segoe UI", size);
            Controls.Add(label);
            return label;
        }

        private void Check()
        {
            Check(null);
        }

        /// <summary>
        /// known is a release Poll has already read; passing it skips a second read from the
        /// server.
        /// </summary>
        private async void Check(Release known)
        {
            // Re-entry guard: a call made while a check is running returns without doing anything.
            if (checking) return;
            checking = true;
            retry.Visible = false;
            play.Enabled = false;
            play.Text = "Jogar";
            // Progress<T> created on the UI thread posts its callbacks back to that thread, so the
            // handler can set the label; reports arriving after closing starts are dropped.
            Progress<ProgressState> updates = new Progress<ProgressState>(delegate(ProgressState state)
            {
                if (IsDisposed || closing.IsCancellationRequested) return;
                status.Text = state.Message;
                SetProgress(state.Fraction);
            });
            try
            {
                if (known == null)
                {
                    known = await Task.Run(delegate { return updater.ReadRelease(closing.Token); });
                }
                if (IsDisposed || closing.IsCancellationRequested) return;
                // When the launcher updates itself and the window closes, the game refresh is
                // skipped.
                if (await UpdateLauncher(known)) return;
                active = await Task.Run(delegate { return updater.Refresh(updates, closing.Token, known); });
                if (IsDisposed || closing.IsCancellationRequested) return;
                status.Text = "Tudo em dia. Clique em Jogar quando estiver pronto.";
                SetProgress(1.0);
                if (options.PlayWhenReady)
                {
                    // BeginInvoke defers Play until after the finally block has cleared checking;
                    // a direct call would hit Play's checking guard and return.
                    BeginInvoke((Action)delegate { Play(this, EventArgs.Empty); });
                }
            }
            catch (Exception failure)
            {
                if (IsDisposed || closing.IsCancellationRequested) return;
                // On failure, falls back to whatever installed copy Playable returns, so the game
                // can still be started offline.
                active = updater.Playable();
                // HttpRequestException and TaskCanceledException, which HttpClient raises on
                // timeouts, get the generic server message; other errors show their own message.
                string message = failure is HttpRequestException || failure is TaskCanceledException
                    ? "O servidor de atualizações está indisponível."
                    : failure.Message;
                status.Text = message;
                SetProgress(0.0);
                retry.Visible = active != null;
                // Without a playable copy, the button reads as a retry; clicking it reaches Play
                // with active null, which calls Check.
                if (active == null) play.Text = "Tentar novamente";
            }
            finally
            {
                checking = false;
                if (!IsDisposed && !closing.IsCancellationRequested)
                {
                    version.Text = active == null ? "Alpha Godot · launcher 1.1.0"
                        : "Versão instalada: " + active.release.version + " · launcher 1.1.0";
                    // Runs on success and on failure, but not once closing has begun, so the
                    // button is re-enabled after every finished check.
                    play.Enabled = true;
                }
            }
        }

        private async Task<bool> UpdateLauncher(Release next)
        {
            // No self-update when the release lists no launcher or its Number is not above
            // Installer.Current; e.g. 11 against 11 returns false.
            if (next.launcher == null || next.launcher.Number() <= Installer.Current) return false;
            // Portable runs and copies not at the installed location never update themselves.
            if (options.Portable || !Installer.IsInstalledCopy(places, Application.ExecutablePath)) return false;
            status.Text = "Atualizando o launcher para a versão " + next.launcher.build + "…";
            SetProgress(0.05);
            try
            {
                await Task.Run(delegate { return Installer.SelfUpdate(updater, next.launcher, places, closing.Token); });
            }
            catch (Exception failure)
            {
                // Cancellation during the update returns true, so Check stops without writing to
                // the closing window.
                if (closing.IsCancellationRequested) return true;
                status.Text = "Não foi possível atualizar o launcher agora (" + failure.Message + ")";
                // Returning false lets Check go on to refresh the game; its progress reports then
                // replace this message.
                return false;
            }
            status.Text = "Launcher atualizado. Reabrindo…";
            SetProgress(1.0);
            // The path of the installed launcher is stored in Program.Relaunch before the window
            // closes.
            Program.Relaunch = places.LauncherExe;
            Close();
            return true;
        }

        private async void Poll()
        {
            // Skips the tick while a check runs, while an earlier poll is still pending, or once
            // closing has started.
            if (checking || polling || IsDisposed || closing.IsCancellationRequested) return;
            polling = true;
            try
            {
                Release latest = await Task.Run(delegate { return updater.ReadRelease(closing.Token); });
                if (IsDisposed || closing.IsCancellationRequested || checking) return;
                // Uses the same conditions as UpdateLauncher, so a poll starts a check for the
                // launcher only when a self-update would go ahead.
                bool selfUpdate = latest.launcher != null && latest.launcher.Number() > Installer.Current
                    && !options.Portable && Installer.IsInstalledCopy(places, Application.ExecutablePath);
                // E.g. active revision 41 and latest 42 makes game true; equal revisions with no
                // launcher update leave the window untouched.
                bool game = active == null || latest.revision > active.release.revision;
                if (selfUpdate || game)
                {
                    status.Text = "Nova atualização encontrada: " + latest.version + ".";
                    Check(latest);
                }
            }
            catch (Exception)
            {
                // Cached play remains available; the next poll tries again without disturbing the player.
            }
            finally { polling = false; }
        }

        private void Play(object sender, EventArgs args)
        {
            // Clicks during a check are ignored; the automatic Play at the end of Check arrives
            // through BeginInvoke after checking is cleared.
            if (checking) return;
            if (active == null)
            {
                Check();
                return;
            }
            try
            {
                // Reread the active copy at click time.
                active = updater.Playable();
                if (active == null)
                {
                    Check();
                    return;
                }
                // Refuses to start when any process named TelnoVo is already running.
                if (Process.GetProcessesByName("TelnoVo").Length > 0)
                {
                    status.Text = "TelnoVo já está aberto.";
                    return;
                }
                string game = updater.Executable(active);
                // E.g. revision 42 gives --launcher-revisao=42 followed by the channel URI as one
                // quoted argument.
                string arguments = "--launcher-revisao=" + active.release.revision.ToString(CultureInfo.InvariantCulture)
                    + " \"--canal-atualizacao=" + options.Channel.AbsoluteUri + "\"";
                // The game runs from its own folder; the using block disposes only this Process
                // object, not the started game.
                using (Process started = Process.Start(new ProcessStartInfo(game, arguments)
                {
                    WorkingDirectory = Path.GetDirectoryName(game),
                    UseShellExecute = false
                }))
                {
                    if (started == null) throw new IOException("O jogo não abriu.");
                }
                Close();
            }
            catch (Exception failure)
            {
                status.Text = "Não foi possível abrir o jogo. " + failure.Message;
            }
        }

        private void SetProgress(double value)
        {
            // Clamps the value into range, e.g. 1.3 becomes 1.0 and -0.2 becomes 0.0.
            progress = Math.Max(0.0, Math.Min(1.0, value));
            // Repaints only the strip around the bar, one pixel larger than the 584 by 10 bar at
            // (28, 315) on each side, so its edge pen is redrawn too.
            Invalidate(new Rectangle(27, 314, 586, 12));
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            // Cover scaling: the larger ratio fills both dimensions and the overflow is centred
            // and cropped; e.g. a 1280 by 720 image gives ratios 0.5 and 0.556, so it is drawn 711
            // wide starting at x -35.5.
            float scale = Math.Max(ClientSize.Width / (float)backdrop.Width, ClientSize.Height / (float)backdrop.Height);
            float width = backdrop.Width * scale;
            float height = backdrop.Height * scale;
            graphics.DrawImage(backdrop, (ClientSize.Width - width) / 2f, (ClientSize.Height - height) / 2f, width, height);
            using (LinearGradientBrush wash = new LinearGradientBrush(ClientRectangle, Color.Black, Color.Black, LinearGradientMode.Vertical))
            {
                // The dark wash has alpha 55 at the top, 38 at 45 percent and 235 at the bottom,
                // darkening the lower area where the text and bar sit.
                wash.InterpolationColors = new ColorBlend
                {
                    Positions = new float[] { 0f, 0.45f, 1f },
                    Colors = new Color[] { Color.FromArgb(55, 10, 6, 3), Color.FromArgb(38, 10, 6, 3), Color.FromArgb(235, 10, 6, 3) }
                };
                graphics.FillRectangle(wash, ClientRectangle);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            RectangleF bar = new RectangleF(28f, 315f, 584f, 10f);
            using (GraphicsPath track = ThemeButton.Round(bar, 5f))
            {
                using (SolidBrush fill = new SolidBrush(Color.FromArgb(190, 10, 7, 3)))
                using (Pen edge = new Pen(Border))
                using (LinearGradientBrush gradient = new LinearGradientBrush(bar, Color.FromArgb(183, 136, 46), Gold, LinearGradientMode.Horizontal))
                {
                    e.Graphics.FillPath(fill, track);
                    // Clipping to the rounded track keeps the square end of the fill inside the
                    // rounded corners; the saved state is restored so the edge is drawn unclipped.
                    GraphicsState saved = e.Graphics.Save();
                    e.Graphics.SetClip(track);
                    e.Graphics.FillRectangle(gradient, bar.X, bar.Y, (float)(bar.Width * progress), bar.Height);
                    e.Graphics.Restore(saved);
                    e.Graphics.DrawPath(edge, track);
                }
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            dragStart = e.Location;
            dragging = true;
            // Capturing the mouse keeps move events coming when a fast drag leaves the form.
            Capture = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (!dragging) return;
            // The mouse position is relative to the client area, so moving the form by the offset
            // from dragStart keeps the grabbed point under the cursor.
            Location = new Point(Left + e.X - dragStart.X, Top + e.Y - dragStart.Y);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            dragging = false;
            Capture = false;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The timer stops and the token is cancelled before the base handler runs, so pending
            // async work finds cancellation set when it resumes.
            poll.Stop();
            closing.Cancel();
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Disposes the timer, client and bitmap this form created; the child controls are
                // disposed by the base class.
                poll.Dispose();
                http.Dispose();
                backdrop.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
