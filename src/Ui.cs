using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace AnwenderNachrichten
{
    /// <summary>Gemeinsame Farben, Schriften und Bausteine der Meldung, des Timers und des Countdowns.</summary>
    internal static class Ui
    {
        public static readonly Color Red = Color.FromArgb(227, 6, 19);
        public static readonly Color DarkBackground = Color.FromArgb(32, 32, 32);
        public static readonly Color TextGrey = Color.FromArgb(128, 128, 128);
        public static readonly Color TextDark = Color.FromArgb(51, 51, 51);
        public static readonly Color TextMid = Color.FromArgb(85, 85, 85);

        /// <summary>Logo.png neben dem Programm, oder null. Der Aufrufer gibt das Bild frei.</summary>
        public static Image LoadLogo()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logo.png");
            if (!File.Exists(path)) return null;
            try
            {
                // Copied, so the file is not locked while the form shows it.
                using (Image file = Image.FromFile(path)) return new Bitmap(file);
            }
            catch
            {
                return null;
            }
        }

        public static Icon LoadIcon()
        {
            try { return Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { return null; }
        }

        public static float DpiScale(Control control)
        {
            using (Graphics g = control.CreateGraphics()) return g.DpiX / 96f;
        }

        public static Font MakeFont(float px, float scale, bool bold)
        {
            return new Font("Segoe UI", px * scale, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
        }

        /// <summary>Label of the given width, as high as the wrapped text needs.</summary>
        public static Label MakeLabel(string text, Font font, Color color, int width, ContentAlignment align)
        {
            Size size = TextRenderer.MeasureText(text, font, new Size(width, int.MaxValue), TextFormatFlags.WordBreak);
            return new Label
            {
                Text = text,
                Font = font,
                ForeColor = color,
                TextAlign = align,
                AutoSize = false,
                Size = new Size(width, size.Height)
            };
        }

        public static Button MakeButton(string text, Font font, Color back, Color fore, Color border, Color hover)
        {
            var button = new Button
            {
                Text = text,
                Font = font,
                BackColor = back,
                ForeColor = fore,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            button.FlatAppearance.BorderColor = border;
            button.FlatAppearance.MouseOverBackColor = hover;
            return button;
        }

        /// <summary>
        /// The control and all its children as one picture. Each control paints itself through its
        /// own paint handlers, so this also works where DrawToBitmap leaves the children out.
        /// </summary>
        public static Bitmap Render(Control control)
        {
            var bitmap = new Bitmap(Math.Max(1, control.Width), Math.Max(1, control.Height));
            using (Graphics g = Graphics.FromImage(bitmap))
            using (var painter = new Painter())
                painter.PaintTree(control, g);
            return bitmap;
        }

        private sealed class Painter : Control
        {
            public void PaintTree(Control control, Graphics g)
            {
                var e = new PaintEventArgs(g, control.ClientRectangle);
                InvokePaintBackground(control, e);
                InvokePaint(control, e);
                // The first child lies on top, so the children are painted from the last to the first.
                for (int i = control.Controls.Count - 1; i >= 0; i--)
                {
                    Control child = control.Controls[i];
                    if (!child.Visible) continue;
                    var state = g.Save();
                    g.TranslateTransform(child.Left, child.Top);
                    g.IntersectClip(new Rectangle(0, 0, child.Width, child.Height));
                    PaintTree(child, g);
                    g.Restore(state);
                }
            }
        }

        /// <summary>Dragging the handle with the left button moves the borderless form.</summary>
        public static void MakeDraggable(Form form, Control handle)
        {
            Point grip = Point.Empty;
            handle.MouseDown += delegate(object sender, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left) grip = new Point(Cursor.Position.X - form.Left, Cursor.Position.Y - form.Top);
            };
            handle.MouseMove += delegate(object sender, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left) form.Location = new Point(Cursor.Position.X - grip.X, Cursor.Position.Y - grip.Y);
            };
        }

        /// <summary>Every control in the tree but the buttons, which keep their clicks, moves the form.</summary>
        public static void MakeDraggableTree(Form form, Control root)
        {
            MakeDraggable(form, root);
            foreach (Control child in root.Controls)
                if (!(child is Button)) MakeDraggableTree(form, child);
        }

        /// <summary>Startet den Befehl; einer, der nicht startet, wird gemeldet statt das Programm zu beenden.</summary>
        public static void RunCommand(string command, string arguments)
        {
            try
            {
                Process.Start(Environment.ExpandEnvironmentVariables(command ?? ""),
                              Environment.ExpandEnvironmentVariables(arguments ?? ""));
            }
            catch (Exception ex)
            {
                MessageBox.Show("Der Befehl konnte nicht ausgeführt werden:\n" + command + " " + arguments + "\n\n" + ex.Message,
                                "AnwenderNachrichten", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
