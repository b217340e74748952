/*
 * Shows the final stage: a borderless, topmost card with a red frame and a minute:second
 * countdown. The configured command runs when the countdown reaches zero or when the button is
 * clicked. The layout is built by the static CreateContent. The form calls it after load with its
 * DPI scale, and RenderPreview calls it at scale 1 to produce a bitmap. A Stopwatch started when
 * the form is shown measures elapsed time, and a 250 ms timer redraws the label from it. RunAction
 * and CloseSilently both set the running and close flags; until one of them does, a user close is
 * refused.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace AnwenderNachrichten
{
    /// <summary>
    /// Letzte Stufe: der Countdown läuft einmalig, dann wird der Befehl ausgeführt.
    /// </summary>
    internal sealed class CountdownForm : Form
    {
        private readonly Settings _settings;
        private readonly NotificationText _text;
        private readonly Image _logo;
        private Label _countdown;
        private bool _running;
        private bool _allowClose;
        /// <summary>
        /// Time comes from the Stopwatch rather than from counting ticks, so late or skipped 250 ms
        /// ticks do not stretch the countdown.
        /// </summary>
        private readonly Stopwatch _elapsed = new Stopwatch();
        private readonly Timer _tick = new Timer { Interval = 250 };

        public CountdownForm(Settings settings, NotificationText text)
        {
            _settings = settings;
            _text = text;
            _logo = Ui.LoadLogo();

            Text = text.CountdownTitle;
            Icon = Ui.LoadIcon();
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            BackColor = Ui.Red;              // rote Umrandung rund um die weiße Karte
            ShowInTaskbar = true;
            TopMost = true;
            DoubleBuffered = true;

            // Layout is deferred to Load with the scale from Ui.DpiScale for this form; Build also
            // needs the final size to centre the window.
            Load += (s, e) => Build(Ui.DpiScale(this));
            // Timing starts only once the window is visible, and the immediate UpdateCountdown
            // sets the label before the first tick.
            Shown += (s, e) => { Activate(); _elapsed.Start(); _tick.Start(); UpdateCountdown(); };
            _tick.Tick += (s, e) => UpdateCountdown();
        }

        internal static Panel CreateContent(Settings settings, NotificationText text, Image logo, float s,
            EventHandler runNow, out Label countdown)
        {
            // S scales a layout value by s and rounds it, e.g. S(40) at s = 1.25 gives 50.
            int S(float v) { return (int)Math.Round(v * s); }
            int frame = S(4);
            int pad = S(40);
            int margin = S(30);
            int inner = S(570);

            var panel = new Panel { BackColor = Ui.Red };
            var card = new Panel { BackColor = Color.White };
            int y = margin;

            if (logo != null)
            {
                int h = S(70);
                // Width keeps the aspect ratio at height S(70); e.g. a 200×100 image at s = 1 gets
                // h 70 and w 140, centred within the inner width.
                int w = (int)(logo.Width * ((float)h / logo.Height));
                var pic = new PictureBox { Image = logo, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White,
                                           Bounds = new Rectangle(pad + (inner - w) / 2, y, w, h) };
                card.Controls.Add(pic);
                y += h + S(15);
            }

            // Each Add places a control at the running y and returns its bottom edge, so the card
            // is stacked top to bottom in this order.
            y = Add(card, Ui.MakeLabel(text.CountdownTitle, Ui.MakeFont(32, s, true), Ui.Red, inner, ContentAlignment.TopCenter), pad, y);
            y += S(15);
            y = Add(card, Ui.MakeLabel(NotificationText.Format(text.CountdownText, settings.MaxConfirmations), Ui.MakeFont(17, s, false), Ui.TextMid, inner, ContentAlignment.TopCenter), pad, y);
            y += S(20);
            y = Add(card, Ui.MakeLabel(text.CountdownLabel, Ui.MakeFont(24, s, true), Ui.TextDark, inner, ContentAlignment.TopCenter), pad, y);

            // volle Sekunden nach oben runden
            int total = Math.Max(0, (int)Math.Ceiling(settings.Countdown.TotalSeconds));
            // Same mm:ss format as UpdateCountdown; e.g. a Countdown of 90.4 s becomes 91 and
            // shows 01:31, while negative values clamp to 00:00.
            countdown = Ui.MakeLabel(string.Format("{0:00}:{1:00}", total / 60, total % 60),
                                     Ui.MakeFont(65, s, true), Ui.Red, inner, ContentAlignment.TopCenter);
            y = Add(card, countdown, pad, y);
            y += S(20);

            var button = Ui.MakeButton(text.RestartNowButton, Ui.MakeFont(18, s, true), Ui.Red, Color.White,
                                       Ui.Red, Color.FromArgb(184, 5, 16));
            // The button spans the inner width minus S(110) on each side, so it stays centred
            // under the countdown.
            button.Bounds = new Rectangle(pad + S(110), y, inner - S(220), S(55));
            if (runNow != null) button.Click += runNow;
            card.Controls.Add(button);
            y += button.Height + margin;

            // The card is offset by frame inside the red panel, and the panel is 2 × frame larger,
            // so red shows as a border S(4) wide on every side.
            card.Bounds = new Rectangle(frame, frame, inner + 2 * pad, y);
            panel.Controls.Add(card);
            panel.Size = new Size(card.Width + 2 * frame, card.Height + 2 * frame);
            return panel;
        }

        internal static Bitmap RenderPreview(Settings settings, NotificationText text, Image logo)
        {
            Label dummy;
            // The panel and its controls are disposed after rendering; only the bitmap is
            // returned, and the out label goes unused.
            using (Panel panel = CreateContent(settings, text, logo, 1f, null, out dummy))
                return Ui.Render(panel);
        }

        private void Build(float s)
        {
            Panel panel = CreateContent(_settings, _text, _logo, s, delegate { RunAction(); }, out _countdown);
            Controls.Add(panel);
            ClientSize = panel.Size;

            Ui.MakeDraggable(this, this);
            Ui.MakeDraggableTree(this, panel);

            Rectangle wa = Screen.FromControl(this).WorkingArea;
            // Centres the form on the working area of the screen that contains it.
            Location = new Point(wa.Left + (wa.Width - Width) / 2, wa.Top + (wa.Height - Height) / 2);
        }

        internal static int Add(Control parent, Control child, int x, int y)
        {
            child.Location = new Point(x, y);
            parent.Controls.Add(child);
            return y + child.Height;
        }

        private void UpdateCountdown()
        {
            // Example: a Countdown of 300 s with 10.2 s elapsed leaves 289.8 s, which rounds up to
            // 290 and shows 04:50.
            TimeSpan remaining = _settings.Countdown - _elapsed.Elapsed;
            if (remaining <= TimeSpan.Zero)
            {
                _countdown.Text = "00:00";
                // Reaching zero runs the action, and the _running guard in RunAction stops later
                // ticks or a button click from running it again.
                RunAction();
            }
            else
            {
                int seconds = (int)Math.Ceiling(remaining.TotalSeconds);
                _countdown.Text = string.Format("{0:00}:{1:00}", seconds / 60, seconds % 60);
            }
        }

        private void RunAction()
        {
            if (_running) return;
            _running = true;
            _tick.Stop();

            if (_settings.TestRun)
                MessageBox.Show(this, "Testlauf – jetzt würde ausgeführt:\n\n" +
                    (string.IsNullOrWhiteSpace(_settings.Command) ? "(kein Befehl hinterlegt)" : _settings.Command + " " + _settings.Arguments),
                    "AnwenderNachrichten", MessageBoxButtons.OK, MessageBoxIcon.Information);
            else
                Ui.RunCommand(_settings.Command, _settings.Arguments);

            // Close is allowed only after the command has been started or the test message
            // dismissed; AppController's FormClosed handler then exits the application.
            _allowClose = true;
            Close();
        }

        public void CloseSilently()
        {
            // Setting the running flag here means a pending tick or click cannot start the command
            // while the form closes.
            _running = true;
            _tick.Stop();
            _allowClose = true;
            Close();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only closes by the user, such as Alt+F4, are refused before the action; closes for
            // other reasons, such as Windows shutdown, pass through.
            if (!_allowClose && e.CloseReason == CloseReason.UserClosing) e.Cancel = true;
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { _tick.Dispose(); if (_logo != null) _logo.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
