/*
 * Shows a small always-on-top window in the lower right corner that counts the configured
 * countdown down and raises Elapsed once it reaches zero. CreateContent builds the red-framed card
 * with its time label for both the live form and RenderPreview's bitmap. The live form builds it
 * on Load at its DPI scale and starts the stopwatch and the 250 ms timer only when shown.
 * CloseSilently ends the form without raising Elapsed.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace AnwenderNachrichten
{
    /// <summary>
    /// Vorlauf zwischen zwei Anzeigen: unten rechts läuft die Zeit bis zur nächsten Stufe ab.
    /// Schließt der Benutzer das Fenster, endet die Kette.
    /// </summary>
    internal sealed class TimerForm : Form
    {
        private readonly Settings _settings;
        private readonly NotificationText _text;
        private readonly bool _last;
        private Label _time;
        private bool _elapsedRaised;
        /// <summary>
        /// Remaining time comes from real elapsed time, so late or skipped timer ticks never add up
        /// to drift.
        /// </summary>
        private readonly Stopwatch _elapsed = new Stopwatch();
        private readonly Timer _tick = new Timer { Interval = 250 };

        /// <summary>Raised once when the time has run out.</summary>
        public event EventHandler Elapsed;

        public TimerForm(Settings settings, NotificationText text, bool last)
        {
            _settings = settings;
            _text = text;
            _last = last;

            Text = text.WindowTitle;
            Icon = Ui.LoadIcon();
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = true;
            TopMost = true;

            // Built on Load, when the form can be measured and placed on its screen.
            Load += (s, e) => Build(Ui.DpiScale(this));
            // As in the countdown, the time runs from the moment the form is shown.
            Shown += (s, e) => { _elapsed.Start(); _tick.Start(); UpdateTime(); };
            _tick.Tick += (s, e) => UpdateTime();
        }

        /// <summary>Shared by the live form and RenderPreview; s scales every base size.</summary>
        internal static Panel CreateContent(Settings settings, NotificationText text, bool last, float s, out Label time)
        {
            int S(float v) { return (int)Math.Round(v * s); }
            int frame = S(3);
            int pad = S(20);
            int inner = S(340);

            var panel = new Panel { BackColor = Ui.Red };
            var card = new Panel { BackColor = Color.White };
            int y = pad;
            y = CountdownForm.Add(card, Ui.MakeLabel(last ? text.TimerLastText : text.TimerText, Ui.MakeFont(15, s, last), Ui.TextDark, inner, ContentAlignment.TopCenter), pad, y);
            y += S(8);
            // Rounded up, so 90.2 seconds shows 01:31 and the display reaches 00:00 only at the
            // very end; a negative countdown shows 00:00.
            int total = Math.Max(0, (int)Math.Ceiling(settings.Countdown.TotalSeconds));
            time = Ui.MakeLabel(string.Format("{0:00}:{1:00}", total / 60, total % 60), Ui.MakeFont(40, s, true), Ui.Red, inner, ContentAlignment.TopCenter);
            y = CountdownForm.Add(card, time, pad, y);
            y += pad;

            // The card sits frame pixels inside the red panel, which is 2 × frame larger each way,
            // so a red border shows around it.
            card.Bounds = new Rectangle(frame, frame, inner + 2 * pad, y);
            panel.Controls.Add(card);
            panel.Size = new Size(card.Width + 2 * frame, card.Height + 2 * frame);
            return panel;
        }

        internal static Bitmap RenderPreview(Settings settings, NotificationText text, bool last)
        {
            Label dummy;
            // A still image needs no time label; the panel is disposed once it has been rendered.
            using (Panel panel = CreateContent(settings, text, last, 1f, out dummy))
                return Ui.Render(panel);
        }

        private void Build(float s)
        {
            Panel panel = CreateContent(_settings, _text, _last, s, out _time);
            Controls.Add(panel);
            ClientSize = panel.Size;

            // Unten rechts im Arbeitsbereich, mit etwas Abstand zum Rand und zur Taskleiste.
            int gap = (int)Math.Round(12 * s);
            // At scale 1.5 the gap is 18 pixels from the right and bottom of the working area,
            // which leaves out the taskbar.
            Rectangle wa = Screen.FromControl(this).WorkingArea;
            Location = new Point(wa.Right - Width - gap, wa.Bottom - Height - gap);
        }

        private void UpdateTime()
        {
            TimeSpan remaining = _settings.Countdown - _elapsed.Elapsed;
            int seconds = Math.Max(0, (int)Math.Ceiling(remaining.TotalSeconds));
            _time.Text = string.Format("{0:00}:{1:00}", seconds / 60, seconds % 60);
            // The label is refreshed on every tick; the event path runs only once, when the
            // remaining time is zero or below.
            if (remaining > TimeSpan.Zero || _elapsedRaised) return;
            _elapsedRaised = true;
            _tick.Stop();
            EventHandler handler = Elapsed;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public void CloseSilently()
        {
            // Setting the flag first keeps a tick that is still queued from raising Elapsed while
            // the form closes.
            _elapsedRaised = true;
            _tick.Stop();
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is not owned by a container, so the form disposes it itself.
            if (disposing) _tick.Dispose();
            base.Dispose(disposing);
        }
    }
}
