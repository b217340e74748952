/*
 * Provides a vertical scroll area whose content always takes the area's width, driven by a wide,
 * self-drawn scroll bar. ScrollHost docks the content at the top of an inner panel, shifts that
 * panel up by the bar's Value, and recomputes sizes whenever the host or the content resizes. The
 * bar works in pixels: Maximum is the inner panel's height, LargeChange the visible height, and
 * Value runs from zero to their difference. Wheel, Reveal and ScrollToTop all work by setting
 * Value, whose change event moves the panel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AnwenderNachrichten
{
    /// <summary>
    /// Breite, selbst gezeichnete Bildlaufleiste.
    /// </summary>
    internal sealed class ThickScrollBar : Control
    {
        private static readonly Color Track = Color.FromArgb(0xE4, 0xE4, 0xE4);
        private static readonly Color Thumb = Color.FromArgb(0x8C, 0x8C, 0x8C);
        private static readonly Color ThumbActive = Color.FromArgb(0x55, 0x55, 0x55);

        public event EventHandler ValueChanged;

        private int _maximum = 1;
        private int _largeChange = 1;
        private int _value;
        private bool _dragging;
        private bool _hover;
        private int _dragOffset;

        public ThickScrollBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Cursor = Cursors.Hand;
        }

        public int Maximum
        {
            get { return _maximum; }
            // Reassigning Value clamps the current position into the new range, and ValueChanged
            // fires only if the clamp actually moves it; LargeChange does the same.
            set { _maximum = Math.Max(1, value); Value = _value; Invalidate(); }
        }

        public int LargeChange
        {
            get { return _largeChange; }
            set { _largeChange = Math.Max(1, value); Value = _value; Invalidate(); }
        }

        /// <summary>
        /// The largest reachable Value; zero means the content fits entirely and no thumb is drawn.
        /// </summary>
        private int MaxValue { get { return Math.Max(0, _maximum - _largeChange); } }

        public int Value
        {
            get { return _value; }
            set
            {
                // Values are clamped into 0..MaxValue, and an unchanged result raises no event.
                int v = Math.Max(0, Math.Min(MaxValue, value));
                if (v == _value)
                {
                    return;
                }
                _value = v;
                Invalidate();
                EventHandler handler = ValueChanged;
                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
            }
        }

        private Rectangle ThumbRect
        {
            get
            {
                if (MaxValue == 0)
                {
                    return Rectangle.Empty;
                }
                // The thumb's length is proportional to the visible share but at least twice the
                // bar width. Example: Height 400, LargeChange 400, Maximum 1000 and Width 20 give
                // 160, so y runs from 0 to 240 as Value goes from 0 to 600; the pad of 3 insets
                // the drawn thumb on every side.
                int thumbHeight = Math.Max(Width * 2, Height * _largeChange / _maximum);
                int y = (Height - thumbHeight) * _value / MaxValue;
                int pad = Math.Max(2, Width / 6);
                return new Rectangle(pad, y + pad, Width - 2 * pad, thumbHeight - 2 * pad);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Track);
            Rectangle thumb = ThumbRect;
            if (thumb.IsEmpty)
            {
                return;
            }
            using (SolidBrush brush = new SolidBrush(_dragging || _hover ? ThumbActive : Thumb))
            {
                e.Graphics.FillRectangle(brush, thumb);
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left)
            {
                return;
            }
            Rectangle thumb = ThumbRect;
            if (thumb.IsEmpty)
            {
                return;
            }
            if (e.Y >= thumb.Top && e.Y <= thumb.Bottom)
            {
                _dragging = true;
                _dragOffset = e.Y - thumb.Top;
                Capture = true;
            }
            else
            {
                // A click beside the thumb pages by one LargeChange toward the click.
                Value += e.Y < thumb.Top ? -_largeChange : _largeChange;
            }
            Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Rectangle thumb = ThumbRect;
            bool hover = !thumb.IsEmpty && e.Y >= thumb.Top && e.Y <= thumb.Bottom;
            if (hover != _hover)
            {
                _hover = hover;
                Invalidate();
            }
            if (!_dragging)
            {
                return;
            }
            // Travel equals Height minus the full thumb length, the same span ThumbRect maps Value
            // onto. This line inverts that mapping and keeps the grabbed point under the cursor.
            int travel = Height - (thumb.Height + 2 * Math.Max(2, Width / 6));
            if (travel <= 0)
            {
                return;
            }
            Value = (e.Y - _dragOffset - Math.Max(2, Width / 6)) * MaxValue / travel;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Any button release ends the drag. Capture, taken on mouse-down, has delivered mouse
            // moves even outside the bar until now.
            _dragging = false;
            Capture = false;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _hover = false;
            Invalidate();
        }
    }

    /// <summary>Scrollbereich, der seinen Inhalt zwingend an die Breite des Bereichs zieht.</summary>
    internal sealed class ScrollHost : Panel
    {
        private readonly Control _content;
        private readonly ThickScrollBar _bar;
        private readonly int _pad;
        private readonly Panel _inner = new Panel();

        public ScrollHost(Control content, int barWidth, int padding)
        {
            _content = content;
            _pad = padding;
            DoubleBuffered = true;

            _bar = new ThickScrollBar { Dock = DockStyle.Right, Width = barWidth };
            // Scrolling moves the whole inner panel up by Value pixels, and the host clips it.
            _bar.ValueChanged += delegate { _inner.Top = -_bar.Value; };

            content.Dock = DockStyle.Top;
            // Vertical padding inside the inner panel gives margins above and below the content;
            // the side margins come from the panel's position in UpdateLayout.
            _inner.Padding = new Padding(0, padding, 0, padding);
            _inner.Controls.Add(content);

            Controls.Add(_inner);
            Controls.Add(_bar);

            content.SizeChanged += delegate { UpdateLayout(); };
            Resize += delegate { UpdateLayout(); };
        }

        private void UpdateLayout()
        {
            // The width is the host minus the bar and both side margins, never below 10. The bar's
            // range then comes from the inner height and the visible height, and Top is set again
            // at the end so the panel matches the final Value after both range changes.
            int width = Math.Max(10, ClientSize.Width - _bar.Width - 2 * _pad);
            _inner.Bounds = new Rectangle(_pad, _inner.Top, width, _content.Height + 2 * _pad);
            _bar.Maximum = _inner.Height;
            _bar.LargeChange = ClientSize.Height;
            _inner.Top = -_bar.Value;
        }

        /// <summary>
        /// delta uses 120 units per notch and is positive for scrolling up; one notch up with a
        /// 15-pixel font lowers Value by 45 pixels.
        /// </summary>
        public void Wheel(int delta)
        {
            // Pro Rastung drei Zeilen in Schrifthöhe weiterschalten.
            _bar.Value -= delta * 3 * Font.Height / 120;
        }

        /// <summary>Scrollt so, dass das Steuerelement sichtbar wird.</summary>
        public void Reveal(Control c)
        {
            // The control's position is translated through screen coordinates into the inner
            // panel. Those coordinates match scroll positions, because Value is the panel's upward
            // offset.
            Point p = _inner.PointToClient(c.Parent.PointToScreen(c.Location));
            if (p.Y < _bar.Value)
            {
                // A control above the view is scrolled to sit one padding below the top edge, and
                // one below the view so its bottom sits one padding above the bottom edge; Value
                // clamps both results.
                _bar.Value = p.Y - _pad;
            }
            else if (p.Y + c.Height > _bar.Value + ClientSize.Height)
            {
                _bar.Value = p.Y + c.Height - ClientSize.Height + _pad;
            }
        }

        public void ScrollToTop()
        {
            // Moves the content back to its start, raising ValueChanged only if it was scrolled.
            _bar.Value = 0;
        }
    }
}
