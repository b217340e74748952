/*
 * Shows a message card in a borderless, topmost window that the user cannot close except through
 * the card's button, while CloseSilently and non-user close reasons still get through. In
 * full-screen mode the window covers the primary screen and centres the card on a dark background,
 * and a 15-second timer keeps pulling focus back. Otherwise the window is the card plus a
 * one-pixel frame and can be dragged. The card comes from a static builder that is also used for
 * the editor preview bitmap, and BuildCard shrinks the card's scale until it fits. Confirmed tells
 * the caller whether the button closed the window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace AnwenderNachrichten
{
    internal sealed class NotificationForm : Form
    {
        private readonly Settings _settings;
        private readonly NotificationText _text;
        private readonly CounterStore _store;
        private readonly Image _logo;
        private Panel _card;
        /// <summary>
        /// Set just before Close by the button handler and by CloseSilently; while it is false,
        /// OnFormClosing rejects every close the user starts.
        /// </summary>
        private bool _allowClose;

        /// <summary>
        /// Started only in full-screen mode. On each tick it re-activates the window if focus has
        /// left it, and it is disposed together with the form.
        /// </summary>
        private readonly Timer _focusTimer = new Timer { Interval = 15000 };

        public NotificationForm(Settings settings, NotificationText text, CounterStore store)
        {
            _settings = settings;
            _text = text;
            _store = store;
            _logo = Ui.LoadLogo();

            Text = text.WindowTitle;
            Icon = Ui.LoadIcon();
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            KeyPreview = true;
            DoubleBuffered = true;

            if (settings.Fullscreen)
            {
                Bounds = Screen.PrimaryScreen.Bounds;
                BackColor = Ui.DarkBackground;
                ShowInTaskbar = false;
                // Keeps the card centred when the window size changes; CenterCard ignores calls
                // that come before the first build.
                Resize += delegate { CenterCard(); };
                _focusTimer.Tick += delegate { EnforceAttention(); };
                _focusTimer.Start();
            }
            else
            {
                BackColor = Color.FromArgb(0x99, 0x99, 0x99);
                ShowInTaskbar = true;
            }

            // The card is built on Load rather than in the constructor, and RefreshCard likewise
            // rebuilds only once a handle exists; Shown then pulls focus once.
            Load += delegate { BuildCard(); };
            Shown += delegate { EnforceAttention(); };
        }

        /// <summary>Baut die Meldung so groß wie nötig - im Fenster mit den Bildschirmmaßen als Obergrenze.</summary>
        private void BuildCard()
        {
            float scale = Ui.DpiScale(this);
            // In full screen the card must fit 95 percent of the window itself; in windowed mode
            // it must fit 90 percent of the primary screen's working area.
            Rectangle area = _settings.Fullscreen ? Bounds : Screen.PrimaryScreen.WorkingArea;
            float budget = _settings.Fullscreen ? 0.95f : 0.90f;

            // Each pass builds a card, measures how far it overshoots and multiplies the scale by
            // that factor. Example: a working-area height of 1040 times 0.90 gives 936, and a card
            // 1170 high gives fit 0.8, so scale 1.0 becomes 0.8. Rounding can leave a rebuilt card
            // slightly too large, so further passes follow; the fourth card is kept even if it
            // still overflows.
            for (int attempt = 0; attempt < 4; attempt++)
            {
                Panel card = CreateCard(scale);
                float fit = Math.Min(area.Width * budget / card.Width, area.Height * budget / card.Height);
                if (fit >= 1 || attempt == 3)
                {
                    // On a rebuild the old card is removed and disposed, and the window keeps its
                    // position; only the first build centres the window on the working area.
                    bool firstBuild = _card == null;
                    if (_card != null)
                    {
                        Controls.Remove(_card);
                        _card.Dispose();
                    }
                    _card = card;
                    Controls.Add(_card);

                    if (_settings.Fullscreen)
                    {
                        CenterCard();
                    }
                    else
                    {
                        // Rahmenlinie am Fensterrand
                        _card.Location = new Point(1, 1);
                        // Two extra pixels per axis leave the grey form background visible as a
                        // one-pixel frame around the white card.
                        ClientSize = new Size(_card.Width + 2, _card.Height + 2);
                        if (firstBuild)
                        {
                            Location = new Point(area.Left + (area.Width - Width) / 2, area.Top + (area.Height - Height) / 2);
                        }

                        // Dragging is attached to the card and to each of its direct children
                        // except buttons, so clicking the button still confirms.
                        Ui.MakeDraggable(this, _card);
                        foreach (Control child in _card.Controls)
                        {
                            if (!(child is Button))
                            {
                                Ui.MakeDraggable(this, child);
                            }
                        }
                    }
                    return;
                }
                // A card that overflows is disposed before the next, smaller attempt.
                card.Dispose();
                scale *= fit;
            }
        }

        private Panel CreateCard(float s)
        {
            // Without a counter store, the card is built as for a first showing, with a count of
            // 1.
            return CreateCardPanel(_settings, _text, _store != null ? _store.Count : 1, _logo, s, OnConfirm);
        }

        /// <summary>Die Meldungskarte für den Anzeigestand s - geteilt mit der Vorschau im Editor.</summary>
        internal static Panel CreateCardPanel(Settings settings, NotificationText text, int count, Image logo, float s, EventHandler onConfirm)
        {
            // R turns a design size into pixels for display scale s, rounded to the nearest
            // integer.
            Func<float, int> R = v => (int)Math.Round(v * s);
            int inset = R(settings.Fullscreen ? 60 : 40);
            int topInset = R(settings.Fullscreen ? 50 : 35);
            int width = R(settings.Fullscreen ? 880 : 640);
            // u reduces font, logo and button heights to three quarters in windowed mode; the
            // insets and text width have their own windowed values instead.
            float u = settings.Fullscreen ? 1f : 0.75f;

            Panel card = new Panel { BackColor = Color.White };
            if (settings.Fullscreen)
            {
                card.Paint += delegate(object o, PaintEventArgs e)
                {
                    using (Pen border = new Pen(Color.FromArgb(0x99, 0x99, 0x99)))
                    {
                        e.Graphics.DrawRectangle(border, 0, 0, card.Width - 1, card.Height - 1);
                    }
                };
            }

            int y = topInset;

            if (logo != null)
            {
                int logoH = R(110 * u);
                // The logo's width follows its aspect ratio at the chosen height, and Zoom mode
                // keeps the image undistorted.
                int logoW = (int)(logo.Width * ((float)logoH / logo.Height));
                card.Controls.Add(new PictureBox
                {
                    Image = logo,
                    SizeMode = PictureBoxSizeMode.Zoom,
                    Bounds = new Rectangle(inset, y, logoW, logoH),
                });
                y += logoH + R(10);
            }

            // Absender, Titel, Hinweis, Hervorhebung, Zusatz, Dank, Hinweis, Button
            y = AddText(card, text.DepartmentInfo, 22 * u, s, true, Ui.TextGrey, width, ContentAlignment.TopLeft, inset, y, R(25));
            y = AddText(card, text.MainTitle, 50 * u, s, true, Ui.Red, width, ContentAlignment.TopCenter, inset, y, R(25));
            y = AddText(card, text.MessageTop, 25 * u, s, false, Ui.TextDark, width, ContentAlignment.TopCenter, inset, y, R(15));
            y = AddText(card, text.MessageHighlight, 32 * u, s, true, Color.Black, width, ContentAlignment.TopCenter, inset, y, R(25));
            y = AddText(card, text.MessageBottom, 21 * u, s, false, Ui.TextMid, width, ContentAlignment.TopCenter, inset, y, R(15));
            y = AddText(card, text.ThanksMessage, 21 * u, s, true, Ui.TextGrey, width, ContentAlignment.TopCenter, inset, y, R(25));

            if (settings.HasAction)
            {
                // The remaining count includes the current showing. With MaxConfirmations 5, count
                // 1 gives 5 and count 5 gives 1. At 1 or below, which includes counts beyond the
                // maximum, the last-showing text replaces the formatted one.
                int remaining = settings.MaxConfirmations - count + 1;
                string info = remaining <= 1
                    ? text.LastConfirmationText
                    : NotificationText.Format(text.RemainingText, remaining, settings.MaxConfirmations);
                y = AddText(card, info, 30 * u, s, true, Ui.Red, width, ContentAlignment.TopCenter, inset, y, R(25));
            }

            Button button = Ui.MakeButton(text.ButtonText, Ui.MakeFont(22 * u, s, false), Color.FromArgb(0xE1, 0xE1, 0xE1), Color.Black,
                Color.FromArgb(0xAD, 0xAD, 0xAD), Color.FromArgb(0xE5, 0xF1, 0xFB));
            button.Bounds = new Rectangle(inset, y, width, R(70 * u));
            // Preview cards pass no handler, so their button does nothing.
            if (onConfirm != null)
            {
                button.Click += onConfirm;
            }
            card.Controls.Add(button);
            y += button.Height + topInset;

            // The height ends at the last y, which already includes the button and a bottom margin
            // equal to the top inset. The width is the text column plus both insets: 880 + 2 * 60
            // = 1000 in full screen at scale 1.
            card.Size = new Size(width + 2 * inset, y);
            return card;
        }

        /// <summary>Bild der Vorschau - so wie die Meldung erscheint, samt Vollbild-Hintergrund.</summary>
        internal static Bitmap RenderPreview(Settings settings, NotificationText text, Image logo)
        {
            // The preview card is built at scale 1 with count 1, so it shows the first-showing
            // remaining text and skips screen fitting.
            using (Panel card = CreateCardPanel(settings, text, 1, logo, 1f, null))
            using (Bitmap shot = Ui.Render(card))
            {
                Rectangle screen = Screen.PrimaryScreen.Bounds;
                int w, h;
                Color back;
                if (settings.Fullscreen)
                {
                    // In full screen the card takes about 70 percent of the image width, with at
                    // least 40 pixels on each side, and the height follows the screen's aspect
                    // ratio. Example: a 1000-wide card on a 1920x1080 screen gives w 1428 and h
                    // 803, unless the card height plus 80 is larger.
                    w = Math.Max((int)(card.Width / 0.70f), card.Width + 80);
                    h = Math.Max(w * screen.Height / Math.Max(1, screen.Width), card.Height + 80);
                    back = Ui.DarkBackground;
                }
                else
                {
                    // The windowed preview mirrors the real window: the card plus a one-pixel grey
                    // frame.
                    w = card.Width + 2;
                    h = card.Height + 2;
                    back = Color.FromArgb(0x99, 0x99, 0x99);
                }

                Bitmap bmp = new Bitmap(w, h);
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(back);
                    g.DrawImage(shot, (w - card.Width) / 2, (h - card.Height) / 2, card.Width, card.Height);
                }
                return bmp;
            }
        }

        private static int AddText(Control parent, string text, float px, float scale, bool bold, Color color,
                                   int width, ContentAlignment align, int x, int y, int gapAfter)
        {
            // Blank or whitespace-only text adds no label and no gap, and y is returned unchanged.
            if (string.IsNullOrWhiteSpace(text))
            {
                return y;
            }
            Label label = Ui.MakeLabel(text, Ui.MakeFont(px, scale, bold), color, width, align);
            label.Location = new Point(x, y);
            parent.Controls.Add(label);
            return y + label.Height + gapAfter;
        }

        private void CenterCard()
        {
            if (_card == null)
            {
                return;
            }
            // If the card is larger than the client area, the offsets turn negative and the card
            // is clipped on both sides.
            _card.Location = new Point((ClientSize.Width - _card.Width) / 2, (ClientSize.Height - _card.Height) / 2);
        }

        public bool Confirmed { get; private set; }

        /// <summary>
        /// Wired to the card's button through CreateCard. Confirmed is set before Close, so it is
        /// already true when closing handlers run.
        /// </summary>
        private void OnConfirm(object sender, EventArgs e)
        {
            Confirmed = true;
            _allowClose = true;
            Close();
        }

        /// <summary>
        /// Closes the window without setting Confirmed and gets past the block on user closes.
        /// </summary>
        public void CloseSilently()
        {
            _allowClose = true;
            Close();
        }

        /// <summary>
        /// Rebuilds the card with the current text and counter. Before the handle exists nothing
        /// happens, because Load will build the card anyway.
        /// </summary>
        public void RefreshCard()
        {
            if (IsHandleCreated)
            {
                BuildCard();
            }
        }

        /// <summary>
        /// Any exception from the focus check or from Activate is ignored; in full screen the timer
        /// tries again on its next tick.
        /// </summary>
        private void EnforceAttention()
        {
            try
            {
                if (!ContainsFocus)
                {
                    Activate();
                }
            }
            catch
            {
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only closes the user starts, such as the system menu or Alt+F4, are cancelled until
            // _allowClose is set; closes for other reasons pass through.
            if (!_allowClose && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
            }
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The form owns the logo it loaded in its constructor and disposes it along with
                // the timer.
                _focusTimer.Dispose();
                if (_logo != null)
                {
                    _logo.Dispose();
                }
            }
            base.Dispose(disposing);
        }
    }
}
