/*
 * Builds a three-column Windows Forms editor that turns the settings and texts of one XML
 * notification file into form fields, previews the result and writes it back. OpenFile and
 * NewBlank fill the controls with the _loading flag raised, so the change handlers only adjust
 * visibility and do not mark the form dirty. Edits then flow through Changed, which sets _dirty
 * and restarts a short debounce timer that renders a still preview. Saving, the preview, "Groß
 * anzeigen" and the test run all start with ApplyToDocument, which writes the form into the loaded
 * XmlDocument while keeping elements the form does not know. The list on the left shows the
 * notification files in the program folder and asks before discarding unsaved edits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml;

namespace AnwenderNachrichten
{
    // Editor für die Nachrichten-Dateien. Die Aufgabenplanung wird nicht angefasst: sie
    // startet dieses Programm mit /Nachricht:<Datei>.
    internal sealed class EditorForm : Form, IMessageFilter
    {
        /// <summary>
        /// Counter identifier that TestRun resets through CounterStore before it starts the
        /// separate test process.
        /// </summary>
        private const string TestId = "AnwenderNachrichten-Test";
        /// <summary>
        /// Written as "Befehl" for the restart kind; OpenFile also matches loaded commands against
        /// the end of this name to recognise a restart file.
        /// </summary>
        private const string RestartCommand = "shutdown.exe";
        /// <summary>
        /// Default restart arguments for new files and for loaded files that are not recognised as
        /// a restart.
        /// </summary>
        private const string RestartArguments = "/r /f /t 0";

        /// <summary>
        /// Scale factor from the screen DPI to 96 DPI, used by S for every pixel size.
        /// </summary>
        private readonly float _s;
        /// <summary>
        /// Logo shared by the preview renderers; disposed in Dispose.
        /// </summary>
        private readonly Image _logo;

        // Die in der Nachricht sichtbaren Texte: Schlüssel, Beschriftung, Hinweis, Zeilenzahl des Feldes.
        private static readonly string[][] MainTexts = new[]
        {
            new[] { "WindowTitle",       "Fenstertitel",        "Titelleiste und Taskleiste",                          "1" },
            new[] { "DepartmentInfo",    "Absender",            "klein und grau, oben links",                          "1" },
            new[] { "MainTitle",         "Überschrift",         "groß und rot",                                        "1" },
            new[] { "MessageTop",        "Text oben",           "",                                                    "3" },
            new[] { "MessageHighlight",  "Hervorgehoben",       "groß und fett",                                       "2" },
            new[] { "MessageBottom",     "Text unten",          "",                                                    "3" },
            new[] { "ThanksMessage",     "Gruß",                "grau und fett",                                       "2" },
            new[] { "ButtonText",        "Button",              "Beschriftung des Bestätigungs-Buttons (leer = „OK, verstanden“)", "1" }
        };

        // Texte, die erst möglich sind, wenn eine Nachricht etwas ausführt.
        private static readonly string[][] ActionTexts = new[]
        {
            new[] { "RemainingText",          "Hinweis „noch X Mal“",        "{0} = verbleibende Anzeigen, {1} = höchstens",       "2" },
            new[] { "LastConfirmationText",   "Hinweis letzte Anzeige",      "",                                                   "2" },
            new[] { "TimerText",              "Timer",                       "Text über der Zeit bis zur nächsten Erinnerung",    "2" },
            new[] { "TimerLastText",          "Timer letzte Runde",          "nach der letzten Anzeige, vor dem Countdown",        "2" },
            new[] { "CountdownTitle",         "Countdown: Titel",            "",                                                   "1" },
            new[] { "CountdownText",          "Countdown: Text",             "{0} = Anzahl der Anzeigen",                          "3" },
            new[] { "CountdownLabel",         "Countdown: über der Zeit",    "",                                                   "1" },
            new[] { "RestartNowButton",       "Countdown: Button",           "führt den Befehl sofort aus",                        "1" }
        };

        /// <summary>
        /// Kind is the chosen action, When the chosen trigger, Preview the view shown in the
        /// preview panel.
        /// </summary>
        private enum Kind { Info, Restart, Command }
        private enum When { Always, Uptime, Update, Both }
        private enum Preview { Message, Timer, TimerLast, Countdown }

        // Oben nur die immer wichtigen Einstellungen, darunter die optionalen Bereiche.
        private ScrollHost _stepsHost;
        /// <summary>
        /// Its items run in step with _listFiles: item i shows the name of _listFiles[i] without
        /// extension.
        /// </summary>
        private ListBox _list;
        /// <summary>
        /// Raised while the code changes the list selection itself, so OnListSelected does not
        /// treat it as a user choice.
        /// </summary>
        private bool _listUpdating;

        /// <summary>
        /// Each group of radio buttons sits in its own Options panel, and that shared container is
        /// what makes the buttons of a group exclusive.
        /// </summary>
        private RadioButton _kindInfo, _kindRestart, _kindCommand;
        private TextBox _command, _arguments;
        private RadioButton _whenAlways, _whenUptime, _whenUpdate, _whenBoth;
        private NumericUpDown _uptimeValue;
        private ComboBox _uptimeUnit;
        private NumericUpDown _max, _interval;
        private CheckBox _resetOnBoot;
        private RadioButton _fullscreen, _window;
        /// <summary>
        /// Sections that UpdateVisibility hides or shows; their fields keep their values while
        /// hidden.
        /// </summary>
        private Control _uptimeRow, _repeatHeader, _repeatSection, _commandRows;
        private Control _actionTexts, _updateTexts, _moreTexts;
        private Button _moreButton;
        private Label _repeatSummary;
        /// <summary>
        /// Text boxes by XML element name: _main for texts directly under the root (the action
        /// texts are also stored here), _update for texts under the Update element.
        /// </summary>
        private readonly Dictionary<string, TextBox> _main = new Dictionary<string, TextBox>();
        private readonly Dictionary<string, TextBox> _update = new Dictionary<string, TextBox>();

        private RadioButton _pvMessage, _pvTimer, _pvTimerLast, _pvCountdown;
        private CheckBox _pvUpdate;
        private PictureBox _picture;
        private Label _previewError;
        /// <summary>
        /// Large preview windows that are open; each one removes itself when it closes, and
        /// ClosePreviews closes the rest.
        /// </summary>
        private readonly List<Form> _previews = new List<Form>();
        /// <summary>
        /// Debounce timer: every change restarts it, so a preview is only rendered after 400 ms
        /// without another change.
        /// </summary>
        private readonly Timer _previewTimer = new Timer { Interval = 400 };
        private TextBox _callLine;

        private readonly List<string> _listFiles = new List<string>();
        private ToolStripLabel _fileLabel;
        /// <summary>
        /// Arguments written for the restart kind; a loaded restart file keeps its own arguments
        /// here instead of the default.
        /// </summary>
        private string _restartArgs = RestartArguments;

        /// <summary>
        /// _doc is the loaded or new XML document that saving changes in place; _path is its file,
        /// or null while unsaved.
        /// </summary>
        private XmlDocument _doc;
        private string _path;
        /// <summary>
        /// _dirty marks unsaved edits; _loading mutes Changed and the default values set in the
        /// radio handlers while code fills the form.
        /// </summary>
        private bool _dirty;
        private bool _loading;

        public EditorForm(string path)
        {
            // A screen at 144 DPI gives _s = 1.5, so S(210) becomes 315 pixels.
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) { _s = g.DpiX / 96f; }
            _logo = Ui.LoadLogo();
            Text = "Nachrichten-Editor";
            Icon = Ui.LoadIcon();
            Font = new Font("Segoe UI", 9.5f);
            StartPosition = FormStartPosition.CenterScreen;
            // Ein größeres Fenster macht die Vorschau lesbar und gibt der Liste und den
            // Optionen Platz – es zählt nur, wenn es auf den Schirm passt.
            WindowState = FormWindowState.Maximized;
            // The preferred size is capped by the primary work area minus a margin: on a 1366 ×
            // 728 area at 96 DPI the width stays 1320 and the height becomes min(860, 688) = 688.
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            ClientSize = new Size(Math.Min(S(1320), area.Width - S(40)), Math.Min(S(860), area.Height - S(40)));
            MinimumSize = new Size(S(900), S(560));
            // The timer stops itself first, so each burst of changes renders exactly one preview.
            _previewTimer.Tick += delegate { _previewTimer.Stop(); UpdatePreview(); };

            KeyPreview = true;
            KeyDown += delegate(object sender, KeyEventArgs e)
            {
                // SuppressKeyPress keeps the key from also reaching the focused text box.
                if (e.Control && e.KeyCode == Keys.S) { e.SuppressKeyPress = true; Save(); }
            };

            // The controls must exist before RefreshList, which fills _list and calls
            // SelectInList.
            BuildUi();
            RefreshList();

            // Registers PreFilterMessage for the application's message loop; Dispose removes it
            // again.
            Application.AddMessageFilter(this);

            // An existing given path wins, then the first listed file, then an empty message. A
            // file that cannot be read also leaves an empty message, so there is always a document.
            if (!string.IsNullOrEmpty(path) && File.Exists(path)) OpenFile(path);
            else if (_listFiles.Count > 0) OpenFile(_listFiles[0]);
            // Also covers a failed OpenFile, which leaves _doc unset and returns without a
            // document.
            if (_doc == null) NewBlank();
        }

        /// <summary>
        /// Converts a size in 96-DPI pixels to screen pixels, rounding to the nearest whole pixel.
        /// </summary>
        private int S(float v)
        {
            return (int)Math.Round(v * _s);
        }

        // ---------------------------------------------------------------- Oberfläche

        private void BuildUi()
        {
            // Fixed-width list column, then settings and preview sharing the rest at 55 to 45
            // percent.
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1 };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(210)));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.Controls.Add(BuildListPanel(), 0, 0);
            root.Controls.Add(BuildStepsPanel(), 1, 0);
            root.Controls.Add(BuildPreviewPanel(), 2, 0);
            Controls.Add(root);

            ToolStrip toolbar = new ToolStrip
            {
                GripStyle = ToolStripGripStyle.Hidden,
                Padding = new Padding(S(6), S(3), S(6), S(3))
            };
            // All toolbar actions go through the same methods as the keyboard shortcut and the
            // preview double-click.
            toolbar.Items.Add(new ToolStripButton("Speichern", null, delegate { Save(); })
            { Font = new Font(Font, FontStyle.Bold) });
            toolbar.Items.Add(new ToolStripButton("Speichern unter …", null, delegate { SaveAs(); }));
            toolbar.Items.Add(new ToolStripSeparator());
            toolbar.Items.Add(new ToolStripButton("Groß anzeigen", null, delegate { ShowLarge(); }));
            toolbar.Items.Add(new ToolStripButton("Testlauf …", null, delegate { TestRun(); }));
            _fileLabel = new ToolStripLabel { Alignment = ToolStripItemAlignment.Right, ForeColor = Color.DimGray };
            toolbar.Items.Add(_fileLabel);
            Controls.Add(toolbar);
            // Brought to the front after the toolbar is added, so the filled table docks last and
            // takes the space left under the toolbar.
            root.BringToFront();
        }

        private Control BuildListPanel()
        {
            // Rows: heading, list filling the height, new button, link to open another file.
            TableLayoutPanel panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                Padding = new Padding(S(4)),
                RowStyles = {
                    new RowStyle(SizeType.AutoSize),
                    new RowStyle(SizeType.Percent, 100),
                    new RowStyle(SizeType.AutoSize),
                    new RowStyle(SizeType.AutoSize)
                }
            };
            panel.Controls.Add(new Label
            {
                Text = "Nachrichten",
                AutoSize = true,
                Font = new Font(Font, FontStyle.Bold),
                Margin = new Padding(S(3), S(6), S(3), S(4))
            });

            // Eigene Zeichnung: eingerückter Name, zu lange Namen enden mit Auslassungspunkten.
            _list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = S(26) };
            // Owner drawing is needed for the indent and the ellipsis on long names.
            _list.DrawItem += DrawListItem;
            _list.SelectedIndexChanged += OnListSelected;
            panel.Controls.Add(_list);

            Button newButton = new Button
            {
                Text = "+ Neue Nachricht",
                Dock = DockStyle.Fill,
                Height = S(32),
                Margin = new Padding(S(3), S(6), S(3), S(3))
            };
            // Discarding is confirmed first; a cancelled question or a failed save leaves the
            // current message open.
            newButton.Click += delegate { if (ConfirmDiscard()) NewBlank(); };
            panel.Controls.Add(newButton);

            LinkLabel other = new LinkLabel
            {
                Text = "Andere Datei öffnen …",
                AutoSize = true,
                Margin = new Padding(S(3), S(6), S(3), S(6))
            };
            // OpenWithDialog asks about unsaved changes itself before the dialog appears.
            other.LinkClicked += delegate { OpenWithDialog(); };
            panel.Controls.Add(other);
            return panel;
        }

        private void DrawListItem(object sender, DrawItemEventArgs e)
        {
            e.DrawBackground();
            // A negative index comes when there is no item to draw, so only the background is
            // painted.
            if (e.Index < 0) return;
            // The text rectangle starts six scaled pixels in from the left edge of the item.
            var rect = new Rectangle(e.Bounds.X + S(6), e.Bounds.Y, e.Bounds.Width - S(6), e.Bounds.Height);
            Color color = (e.State & DrawItemState.Selected) != 0 ? SystemColors.HighlightText : SystemColors.ControlText;
            TextRenderer.DrawText(e.Graphics, _list.Items[e.Index].ToString(), e.Font, rect, color,
                                  TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        }

        private Control BuildStepsPanel()
        {
            // One single-column stack holding all numbered steps; ScrollHost scrolls it as a
            // whole.
            TableLayoutPanel steps = NewStack();

            // 1. Aktion
            steps.Controls.Add(Header("1   Was soll passieren?"));
            _kindInfo = Radio("Nur informieren");
            _kindRestart = Radio("Neustart erzwingen");
            _kindCommand = Radio("Eigenen Befehl ausführen");
            steps.Controls.Add(Options(
                _kindInfo, "Die Meldung erscheint, der Button schließt sie. Es passiert nichts weiter.",
                _kindRestart, "Die Meldung erinnert mehrmals, danach startet der Computer nach einem Countdown neu.",
                _kindCommand, "Wie Neustart, aber am Ende wird ein eigener Befehl ausgeführt (z. B. ein Script)."));
            // Handlers are attached after the Options panel is built, so adding the buttons does
            // not trigger them.
            _kindInfo.CheckedChanged += OnKindChanged;
            _kindRestart.CheckedChanged += OnKindChanged;
            _kindCommand.CheckedChanged += OnKindChanged;

            _command = NewTextBox(1);
            _arguments = NewTextBox(1);
            TableLayoutPanel commandRows = NewStack();
            commandRows.Controls.Add(Row("Befehl", _command, "z. B. powershell.exe. Umgebungsvariablen wie %ProgramFiles% sind erlaubt."));
            commandRows.Controls.Add(Row("Argumente", _arguments, "z. B. -NoProfile -File \"%ProgramFiles%\\Firma\\Update.ps1\""));
            // Only shown for the custom command kind.
            _commandRows = commandRows;
            steps.Controls.Add(commandRows);

            // 2. Wann
            steps.Controls.Add(Header("2   Wann soll die Meldung erscheinen?"));
            _whenAlways = Radio("Bei jedem Aufruf");
            _whenUptime = Radio("Wenn der PC lange nicht neu gestartet wurde");
            _whenUpdate = Radio("Wenn Windows nach einem Update auf den Neustart wartet");
            _whenBoth = Radio("Lange Laufzeit oder Windows-Update");
            steps.Controls.Add(Options(
                _whenAlways, "Jeder Start durch die geplante Aufgabe zeigt die Meldung.",
                _whenUptime, null,
                _whenUpdate, null,
                _whenBoth, "Für den Neustart-Hinweis empfohlen. Bei einem Update gelten die Update-Texte (unten)."));
            _whenAlways.CheckedChanged += OnWhenChanged;
            _whenUptime.CheckedChanged += OnWhenChanged;
            _whenUpdate.CheckedChanged += OnWhenChanged;
            _whenBoth.CheckedChanged += OnWhenChanged;

            // Zero days or minutes means no uptime threshold; OnWhenChanged puts in 5 days when an
            // uptime trigger is chosen with 0.
            _uptimeValue = NewNumber(0, 100000);
            _uptimeUnit = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = S(100) };
            // Index 0 is days and index 1 minutes; ApplyToDocument and OpenFile rely on that
            // order.
            _uptimeUnit.Items.AddRange(new object[] { "Tage", "Minuten" });
            _uptimeUnit.SelectedIndexChanged += delegate { Changed(); };
            _uptimeRow = Row("PC läuft länger als", Inline(_uptimeValue, _uptimeUnit), null);
            steps.Controls.Add(_uptimeRow);

            // 3. Wie oft
            _repeatHeader = Header("3   Wie oft erinnern?");
            steps.Controls.Add(_repeatHeader);
            TableLayoutPanel repeat = NewStack();
            _max = NewNumber(1, 1000);
            // The interval range 1 to 1440 minutes covers up to one day and also sets the
            // countdown length.
            _interval = NewNumber(1, 1440);
            repeat.Controls.Add(Row("Erinnerungen", Inline(_max, new Label { Text = "Mal", AutoSize = true, Margin = new Padding(S(3), S(7), S(3), 0) }), null));
            repeat.Controls.Add(Row("Abstand", Inline(_interval, new Label { Text = "Minuten (auch Dauer des Countdowns)", AutoSize = true, Margin = new Padding(S(3), S(7), S(3), 0) }), null));
            _repeatSummary = new Label
            {
                AutoSize = true,
                ForeColor = Color.FromArgb(31, 95, 165),
                MaximumSize = new Size(S(560), 0),
                Margin = new Padding(S(3), S(4), S(3), S(4))
            };
            // An empty caption keeps the summary aligned with the field column.
            repeat.Controls.Add(Row("", _repeatSummary, null));
            _resetOnBoot = new CheckBox { Text = "Zähler nach jedem Neustart wieder bei 0 beginnen", AutoSize = true };
            _resetOnBoot.CheckedChanged += delegate { Changed(); };
            repeat.Controls.Add(Row("", _resetOnBoot, "Aus: Der Zähler läuft über Neustarts weiter (nur mit /Reset zurücksetzbar)."));
            _repeatSection = repeat;
            steps.Controls.Add(repeat);

            // 4. Darstellung
            steps.Controls.Add(Header("4   Wie soll die Meldung aussehen?"));
            _fullscreen = Radio("Vollbild");
            _window = Radio("Fenster");
            steps.Controls.Add(Options(
                _fullscreen, "Dunkler Hintergrund über dem ganzen Bildschirm, Meldung in der Mitte.",
                _window, "Kleineres Fenster, das sich verschieben lässt."));
            // Only one of the two buttons needs the handler, because switching always unchecks the
            // other one and raises the same event.
            _fullscreen.CheckedChanged += delegate { Changed(); };

            // 5. Texte
            steps.Controls.Add(Header("5   Texte"));
            steps.Controls.Add(Hint("Leere Felder werden nicht angezeigt. Ein Zeilenumbruch im Feld ist auch in der Meldung ein Zeilenumbruch."));
            TableLayoutPanel mainTexts = NewStack();
            // Fills _main with the boxes for the visible texts, keyed by XML element name.
            AddTextRows(mainTexts, MainTexts, _main);
            steps.Controls.Add(mainTexts);

            _moreButton = new Button
            {
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(232, 241, 251),
                ForeColor = Color.FromArgb(31, 95, 165),
                Font = new Font(Font.FontFamily, 10.5f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(S(10), 0, S(10), 0),
                Height = S(44),
                Cursor = Cursors.Hand,
                UseMnemonic = false,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                Margin = new Padding(S(3), S(14), S(3), S(8))
            };
            _moreButton.FlatAppearance.BorderColor = Color.FromArgb(31, 95, 165);
            _moreButton.FlatAppearance.BorderSize = 1;
            _moreButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(210, 228, 248);
            // Toggles the optional section; UpdateVisibility then rewrites the button caption
            // between expand and collapse.
            _moreButton.Click += delegate { _moreTexts.Visible = !_moreTexts.Visible; UpdateVisibility(); };
            steps.Controls.Add(_moreButton);
            TableLayoutPanel moreTexts = NewStack();
            TableLayoutPanel actionTexts = NewStack();
            actionTexts.Controls.Add(SubHeader("Hinweis, Timer und Countdown"));
            // With no target dictionary these boxes go into _main as well, so they are saved as
            // ordinary texts under the root.
            AddTextRows(actionTexts, ActionTexts, null);
            _actionTexts = actionTexts;
            moreTexts.Controls.Add(actionTexts);
            TableLayoutPanel updateTexts = NewStack();
            updateTexts.Controls.Add(SubHeader("Texte, wenn Windows auf einen Update-Neustart wartet"));
            updateTexts.Controls.Add(Hint("Leere Felder übernehmen den Text von oben."));
            // The same keys as the main texts, but stored in _update and written under the Update
            // element.
            AddTextRows(updateTexts, MainTexts, _update);
            _updateTexts = updateTexts;
            moreTexts.Controls.Add(updateTexts);
            moreTexts.Visible = false;
            _moreTexts = moreTexts;
            steps.Controls.Add(moreTexts);

            // Both the repeat values and the uptime value refresh the sentence under the repeat
            // fields.
            EventHandler refreshSummary = delegate { UpdateSummary(); };
            foreach (NumericUpDown n in new[] { _max, _interval, _uptimeValue })
                n.ValueChanged += refreshSummary;

            // The host wraps the stack with padding; RevealOnFocus and PreFilterMessage both use
            // it to scroll.
            _stepsHost = new ScrollHost(steps, S(16), S(12)) { Dock = DockStyle.Fill };
            RevealOnFocus(steps);
            return _stepsHost;
        }

        // Betritt der Eingabefokus ein Feld, wird es in den sichtbaren Bereich gescrollt.
        private void RevealOnFocus(Control parent)
        {
            // Walks all containers recursively and gives each input control an Enter handler;
            // other controls are searched for further inputs.
            foreach (Control c in parent.Controls)
            {
                if (c is TextBox || c is NumericUpDown || c is ComboBox ||
                    c is RadioButton || c is CheckBox)
                {
                    // Scrollt die einspaltige Seite so, dass der betretene Eintrag im Blick bleibt.
                    c.Enter += delegate { _stepsHost.Reveal(c); };
                }
                else RevealOnFocus(c);
            }
        }

        // Das Mausrad scrollt den Einstellungsbereich im Ganzen, auch wenn der Zeiger über einem Feld steht.
        public bool PreFilterMessage(ref Message m)
        {
            // Only handles the wheel message while this window is active and the host exists.
            if (m.Msg != 0x20A || Form.ActiveForm != this || _stepsHost == null) return false;
            // Nur wenn der Zeiger über dem Einstellungsbereich steht.
            if (!_stepsHost.RectangleToScreen(_stepsHost.ClientRectangle).Contains(Cursor.Position)) return false;
            // The signed wheel distance is the high word of WParam; casting to short keeps
            // negative values for scrolling down.
            int delta = (short)(((long)m.WParam >> 16) & 0xFFFF);
            _stepsHost.Wheel(delta);
            // Returning true consumes the message, so a field under the pointer does not also
            // react to the wheel.
            return true;
        }

        private Control BuildPreviewPanel()
        {
            // Rows: heading, view tabs, picture filling the height, footer with the call line.
            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                Padding = new Padding(S(8)),
                BackColor = Color.FromArgb(243, 243, 243),
                RowStyles = {
                    new RowStyle(SizeType.AutoSize),
                    new RowStyle(SizeType.AutoSize),
                    new RowStyle(SizeType.Percent, 100),
                    new RowStyle(SizeType.AutoSize)
                }
            };
            panel.Controls.Add(new Label
            {
                Text = "Vorschau",
                AutoSize = true,
                Font = new Font(Font, FontStyle.Bold),
                Margin = new Padding(S(3), S(6), S(3), S(4))
            });

            var tabs = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Dock = DockStyle.Fill, Margin = Padding.Empty };
            _pvMessage = PreviewTab("Meldung", tabs);
            _pvTimer = PreviewTab("Timer", tabs);
            _pvTimerLast = PreviewTab("Letzte Runde", tabs);
            _pvCountdown = PreviewTab("Countdown", tabs);
            _pvUpdate = new CheckBox { Text = "Update-Texte", AutoSize = true, Margin = new Padding(S(10), S(7), S(3), S(3)) };
            _pvUpdate.CheckedChanged += delegate { RequestPreview(); };
            tabs.Controls.Add(_pvUpdate);
            // Checking this tab raises its handler, but RequestPreview does nothing while _doc is
            // still null.
            _pvMessage.Checked = true;
            panel.Controls.Add(tabs);

            // Das Bild wird in einen Rahmen mit Seitenfarbe eingepasst.
            var stage = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(243, 243, 243) };
            _picture = new PictureBox
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = stage.BackColor,
                Cursor = Cursors.Hand
            };
            // The picture is zoomed to fit; a double click opens the real window through
            // ShowLarge.
            _picture.DoubleClick += delegate { ShowLarge(); };
            // Shown above the picture only when no preview image could be made, with the error
            // text.
            _previewError = new Label
            {
                Dock = DockStyle.Top,
                AutoSize = false,
                Height = S(60),
                ForeColor = Color.Firebrick,
                Visible = false
            };
            stage.Controls.Add(_picture);
            stage.Controls.Add(_previewError);
            panel.Controls.Add(stage);

            TableLayoutPanel footer = NewStack();
            footer.Dock = DockStyle.Fill;
            footer.Controls.Add(new Label
            {
                Text = "Doppelklick auf die Vorschau zeigt sie in Originalgröße.",
                AutoSize = true,
                ForeColor = Color.DimGray,
                Margin = new Padding(S(3), S(2), S(3), S(10))
            });

            footer.Controls.Add(new Label { Text = "Aufruf für die Aufgabenplanung", AutoSize = true, Font = new Font(Font, FontStyle.Bold) });
            _callLine = new TextBox { ReadOnly = true, Font = new Font("Consolas", 9f), BackColor = Color.White, Anchor = AnchorStyles.Left | AnchorStyles.Right };
            var copy = new Button { Text = "Kopieren", AutoSize = true };
            copy.Click += delegate
            {
                // The call line holds a file path only after saving, so copying needs a saved
                // file.
                if (_path == null) { MessageBox.Show(this, "Bitte die Nachricht zuerst speichern.", Text); return; }
                // Clipboard errors are ignored; the text can still be copied from the read-only
                // box.
                try { Clipboard.SetText(_callLine.Text); }
                catch { }
            };
            TableLayoutPanel callRow = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Anchor = AnchorStyles.Left | AnchorStyles.Right, Margin = Padding.Empty };
            callRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            callRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            callRow.Controls.Add(_callLine, 0, 0);
            callRow.Controls.Add(copy, 1, 0);
            footer.Controls.Add(callRow);
            panel.Controls.Add(footer);
            return panel;
        }

        private RadioButton PreviewTab(string text, FlowLayoutPanel parent)
        {
            var rb = new RadioButton
            {
                Text = text,
                Appearance = Appearance.Button,
                AutoSize = true,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                Padding = new Padding(S(6), S(1), S(6), S(1)),
                Margin = new Padding(S(3))
            };
            rb.FlatAppearance.CheckedBackColor = Color.FromArgb(214, 232, 250);
            rb.FlatAppearance.BorderColor = Color.Silver;
            // Only the newly checked tab requests a preview; the unchecked one raises the same
            // event and is skipped.
            rb.CheckedChanged += delegate { if (rb.Checked) RequestPreview(); };
            parent.Controls.Add(rb);
            return rb;
        }

        private TableLayoutPanel NewStack()
        {
            // Auto-sizing single-column stack that adds rows as controls are added and stretches
            // across its parent.
            return new TableLayoutPanel
            {
                ColumnCount = 1,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                Margin = Padding.Empty,
                GrowStyle = TableLayoutPanelGrowStyle.AddRows,
                ColumnStyles = { new ColumnStyle(SizeType.Percent, 100) }
            };
        }

        private Label Header(string text)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                Font = new Font(Font.FontFamily, 12f, FontStyle.Bold),
                ForeColor = Color.FromArgb(34, 34, 34),
                Margin = new Padding(0, S(16), S(3), S(6))
            };
        }

        private Label SubHeader(string text)
        {
            return new Label { Text = text, AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(0, S(12), S(3), S(4)) };
        }

        private Label Hint(string text)
        {
            return new Label { Text = text, AutoSize = true, ForeColor = Color.DimGray, MaximumSize = new Size(S(620), 0), Margin = new Padding(0, 0, S(3), S(6)) };
        }

        private RadioButton Radio(string text)
        {
            return new RadioButton { Text = text, AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(S(3), S(6), S(3), 0) };
        }

        // Optionsgruppe: Auswahlknopf mit kurzem Hinweis darunter.
        private Control Options(params object[] pairs)
        {
            TableLayoutPanel panel = NewStack();
            for (int i = 0; i < pairs.Length; i += 2)
            {
                // The casts require exactly that order, with an even number of arguments.
                panel.Controls.Add((RadioButton)pairs[i]);
                var hint = (string)pairs[i + 1];
                if (!string.IsNullOrEmpty(hint))
                    panel.Controls.Add(new Label { Text = hint, AutoSize = true, ForeColor = Color.DimGray, MaximumSize = new Size(S(600), 0), Margin = new Padding(S(22), 0, S(3), S(4)) });
            }
            return panel;
        }

        private Control Row(string caption, Control field, string hint)
        {
            TableLayoutPanel row = new TableLayoutPanel
            {
                ColumnCount = 2,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                Margin = Padding.Empty
            };
            // Caption column of 175 scaled pixels; field and hint share the second column, the
            // hint in the row under the field.
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(175)));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            row.Controls.Add(new Label { Text = caption, AutoSize = true, Margin = new Padding(S(3), S(7), S(3), 0) }, 0, 0);
            // Textfelder fallen sonst hoch und zentriert in die Zeile.
            field.Anchor = field is TextBox ? (AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right) : (AnchorStyles.Top | AnchorStyles.Left);
            // A field without a hint gets its bottom gap itself, otherwise the hint label below
            // provides it.
            field.Margin = new Padding(S(3), S(3), S(3), string.IsNullOrEmpty(hint) ? S(6) : 0);
            row.Controls.Add(field, 1, 0);
            if (!string.IsNullOrEmpty(hint))
                row.Controls.Add(new Label { Text = hint, AutoSize = true, ForeColor = Color.DimGray, MaximumSize = new Size(S(520), 0), Margin = new Padding(S(3), S(1), S(3), S(6)) }, 1, 1);
            return row;
        }

        private Control Inline(params Control[] controls)
        {
            FlowLayoutPanel panel = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
            foreach (Control c in controls) panel.Controls.Add(c);
            return panel;
        }

        private void AddTextRows(TableLayoutPanel stack, string[][] fields, Dictionary<string, TextBox> target)
        {
            foreach (string[] field in fields)
            {
                // The fourth entry of each row is the line count, for example "3" for a three-line
                // box.
                TextBox box = NewTextBox(int.Parse(field[3]));
                (target ?? _main)[field[0]] = box;
                stack.Controls.Add(Row(field[1], box, field[2]));
            }
        }

        private NumericUpDown NewNumber(int min, int max)
        {
            NumericUpDown n = new NumericUpDown { Minimum = min, Maximum = max, Width = S(90) };
            n.ValueChanged += delegate { Changed(); };
            return n;
        }

        private TextBox NewTextBox(int lines)
        {
            // Only boxes of more than one line accept Enter as a new line; single-line boxes keep
            // it for the form.
            TextBox box = new TextBox { Multiline = lines > 1, AcceptsReturn = lines > 1, WordWrap = true };
            if (lines > 1)
            {
                box.ScrollBars = ScrollBars.Vertical;
                // Height grows with the line count: three lines at 96 DPI give 3 × 18 + 8 = 62
                // pixels.
                box.Height = lines * S(18) + S(8);
            }
            box.TextChanged += delegate { Changed(); };
            return box;
        }

        // ------------------------------------------------------------------ Formular

        private Kind CurrentKind { get { return _kindRestart.Checked ? Kind.Restart : (_kindCommand.Checked ? Kind.Command : Kind.Info); } }
        /// <summary>
        /// With no trigger button checked the form counts as "Always".
        /// </summary>
        private When CurrentWhen
        {
            get
            {
                if (_whenUptime.Checked) return When.Uptime;
                if (_whenUpdate.Checked) return When.Update;
                if (_whenBoth.Checked) return When.Both;
                return When.Always;
            }
        }

        private void OnKindChanged(object sender, EventArgs e)
        {
            // Each switch raises the event on two buttons; only the newly checked one is handled.
            if (!((RadioButton)sender).Checked) return;
            if (!_loading)
            {
                // Defaults are skipped while loading, so loaded values stay as they are.
                if (CurrentKind != Kind.Info && _max.Value < 1) _max.Value = 10;
                // Choosing the command kind with an empty command moves the focus into the command
                // box.
                if (CurrentKind == Kind.Command && _command.Text.Trim().Length == 0) _command.Focus();
            }
            UpdateVisibility();
            Changed();
        }

        private void OnWhenChanged(object sender, EventArgs e)
        {
            if (!((RadioButton)sender).Checked) return;
            // When an uptime trigger is chosen with no threshold, 5 days are put in so the trigger
            // has an effect.
            if (!_loading && (CurrentWhen == When.Uptime || CurrentWhen == When.Both))
            {
                if (_uptimeValue.Value == 0) { _uptimeValue.Value = 5; _uptimeUnit.SelectedIndex = 0; }
            }
            UpdateVisibility();
            Changed();
        }

        // Ausblenden statt löschen: die Einstellung bleibt im Formular erhalten.
        private void UpdateVisibility()
        {
            // Every dependent section, the caption of the expand button and the preview tabs are
            // derived from the current kind and trigger.
            bool action = CurrentKind != Kind.Info;
            When w = CurrentWhen;
            bool updateTrigger = w == When.Update || w == When.Both;
            _commandRows.Visible = CurrentKind == Kind.Command;
            _uptimeRow.Visible = w == When.Uptime || w == When.Both;
            _repeatHeader.Visible = action;
            _repeatSection.Visible = action;
            _actionTexts.Visible = action;
            _updateTexts.Visible = updateTrigger;

            // Die weiteren Texte sind ein optionaler, aufklappbarer Abschnitt – der Knopf ist der Schalter.
            bool any = action || updateTrigger;
            _moreButton.Visible = any;
            // With neither actions nor update trigger there is nothing to expand, so the section
            // is closed as well.
            if (!any) _moreTexts.Visible = false;
            string det = (action && updateTrigger) ? "Hinweis, Timer, Countdown und Windows-Update"
                       : (action ? "Hinweis, Timer und Countdown" : "Texte bei Windows-Update");
            _moreButton.Text = (_moreTexts.Visible ? "▲   Weitere Texte ausblenden" : "▼   Weitere Texte bearbeiten:  " + det);

            _pvTimer.Visible = action;
            _pvTimerLast.Visible = action;
            _pvCountdown.Visible = action;
            // Hidden tabs would otherwise stay checked; CurrentPreview falls back to the message
            // view too.
            if (!action && !_pvMessage.Checked) _pvMessage.Checked = true;
            _pvUpdate.Visible = updateTrigger;
            // Unchecking the update box makes the preview use the main texts again.
            if (!updateTrigger) _pvUpdate.Checked = false;
            UpdateSummary();
        }

        // Fasst den ganzen Ablauf bis zur Ausführung in einem Satz zusammen.
        private void UpdateSummary()
        {
            // Returns early if the summary label has not been created yet.
            if (_repeatSummary == null) return;
            // Example: 10 reminders every 10 minutes give a countdown of 10 minutes and at most 10
            // × 10 + 10 = 110 minutes in total.
            int n = (int)_max.Value, m = (int)_interval.Value;
            // Any kind other than restart gets the command wording, including the info kind, whose
            // repeat section is hidden.
            string final = CurrentKind == Kind.Restart ? "startet der Computer neu" : "wird der Befehl ausgeführt";
            _repeatSummary.Text = string.Format(
                "Wer immer bestätigt, sieht die Meldung {0}-mal im Abstand von {1} Minuten. Danach folgt ein Countdown von {1} Minuten, dann {2} – spätestens nach etwa {3} Minuten.",
                n, m, final, n * m + m);
        }

        private void Changed()
        {
            // Changes made by code while loading neither mark the form dirty nor request a
            // preview.
            if (_loading) return;
            // Only the first change after loading or saving updates the title, because the title
            // just shows a dirty marker.
            if (!_dirty) { _dirty = true; UpdateTitle(); }
            RequestPreview();
        }

        // ------------------------------------------------------------------ Liste

        private void RefreshList()
        {
            // Set for the whole rebuild, so clearing and filling the list raise no file switches.
            _listUpdating = true;
            _list.Items.Clear();
            _listFiles.Clear();
            // Only the folder of the running program is searched, not subfolders.
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            try
            {
                string[] files = Directory.GetFiles(folder, "*.xml");
                // Sorted without regard to case, so the list order does not depend on the file
                // system.
                Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                foreach (string file in files)
                {
                    if (!IsNotificationFile(file)) continue;
                    _listFiles.Add(file);
                    _list.Items.Add(Path.GetFileNameWithoutExtension(file));
                }
            }
            catch { }
            SelectInList();
            _listUpdating = false;
        }

        /// <summary>
        /// A file counts as a notification when its root element is named "Notification" in any
        /// letter case; unreadable files count as not.
        /// </summary>
        private static bool IsNotificationFile(string path)
        {
            try
            {
                // The DTD is ignored, so only the first element is read and a DOCTYPE does not
                // cause an error.
                var readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore };
                using (XmlReader reader = XmlReader.Create(path, readerSettings))
                {
                    reader.MoveToContent();
                    return reader.NodeType == XmlNodeType.Element &&
                           string.Equals(reader.LocalName, "Notification", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch { return false; }
        }

        private void SelectInList()
        {
            // Keeps the outer flag, so a call from RefreshList leaves it raised until RefreshList
            // ends.
            bool old = _listUpdating;
            _listUpdating = true;
            // An unsaved message or a file outside the list gives -1, which clears the selection.
            int i = _path == null ? -1 : _listFiles.FindIndex(f => string.Equals(f, _path, StringComparison.OrdinalIgnoreCase));
            _list.SelectedIndex = i;
            _listUpdating = old;
        }

        private void OnListSelected(object sender, EventArgs e)
        {
            if (_listUpdating || _list.SelectedIndex < 0) return;
            string path = _listFiles[_list.SelectedIndex];
            // Clicking the file that is already open does nothing.
            if (string.Equals(path, _path, StringComparison.OrdinalIgnoreCase)) return;
            if (ConfirmDiscard()) OpenFile(path);
            else SelectInList();
        }

        private void NewBlank()
        {
            var doc = new XmlDocument { PreserveWhitespace = true };
            // Starts from a minimal document with an empty settings element; PreserveWhitespace
            // keeps the indentation that Append and Insert continue.
            doc.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<Notification>\n    <Einstellungen>\n    </Einstellungen>\n</Notification>\n");
            _loading = true;
            _doc = doc;
            _path = null;
            // A new message uses the default restart arguments until a restart file is loaded.
            _restartArgs = RestartArguments;
            _kindInfo.Checked = true;
            _whenAlways.Checked = true;
            _uptimeValue.Value = 0;
            _uptimeUnit.SelectedIndex = 0;
            _max.Value = 10;
            _interval.Value = 10;
            _resetOnBoot.Checked = true;
            _command.Text = "";
            _arguments.Text = "";
            _fullscreen.Checked = true;
            foreach (TextBox b in _main.Values) b.Text = "";
            foreach (TextBox b in _update.Values) b.Text = "";
            // The visible default for the button text, also saved as the element value unless it
            // is cleared.
            _main["ButtonText"].Text = "OK, verstanden";
            _loading = false;
            // A new message starts clean, so closing it at once asks nothing.
            AfterLoad(false);
            _main["MainTitle"].Focus();
        }

        private void OpenWithDialog()
        {
            if (!ConfirmDiscard()) return;
            using (var dialog = new OpenFileDialog { Filter = "Nachrichten (*.xml)|*.xml" })
            {
                // Starts in the folder of the open file, or in the program folder for an unsaved
                // message.
                dialog.InitialDirectory = _path != null ? Path.GetDirectoryName(_path) : AppDomain.CurrentDomain.BaseDirectory;
                if (dialog.ShowDialog(this) == DialogResult.OK) OpenFile(dialog.FileName);
            }
        }

        private void OpenFile(string path)
        {
            // The new document replaces _doc only after it has loaded, so a read failure keeps the
            // open message.
            var doc = new XmlDocument { PreserveWhitespace = true };
            try
            {
                doc.Load(path);
                // A file that loads but has no root element is reported like a read error.
                if (doc.DocumentElement == null) throw new XmlException("Die Datei enthält kein Hauptelement.");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Die Datei konnte nicht gelesen werden:\n" + path + "\n\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Restores the list selection to the file that is still open.
                SelectInList();
                return;
            }
            // Settings.Parse reads the file with the same argument form that the task scheduler
            // passes.
            Settings settings = Settings.Parse(new[] { "/Nachricht:" + path });
            _loading = true;
            _doc = doc;
            _path = path;

            // Surrounding spaces and quotes are removed before the command name is compared.
            string command = (settings.Command ?? "").Trim().Trim('"');
            // Restart means an action whose command ends with the restart program name or is
            // exactly "shutdown", with "/r" in its arguments; other actions are custom commands.
            bool isRestart = settings.HasAction &&
                (command.EndsWith(RestartCommand, StringComparison.OrdinalIgnoreCase) ||
                 command.Equals("shutdown", StringComparison.OrdinalIgnoreCase)) &&
                (settings.Arguments ?? "").IndexOf("/r", StringComparison.OrdinalIgnoreCase) >= 0;
            // A recognised restart keeps its own arguments, for example "/r /f /t 60", which are
            // written back unchanged.
            _restartArgs = isRestart ? settings.Arguments : RestartArguments;
            if (!settings.HasAction) _kindInfo.Checked = true;
            else if (isRestart) _kindRestart.Checked = true;
            else _kindCommand.Checked = true;
            // For a restart the command fields stay empty, because the command and arguments are
            // written from the constants.
            _command.Text = isRestart ? "" : settings.Command ?? "";
            _arguments.Text = isRestart ? "" : settings.Arguments ?? "";

            // A positive threshold is what tells the uptime trigger apart from "Always", because
            // both are saved with the same trigger value.
            bool uptime = settings.Threshold > TimeSpan.Zero;
            if (settings.Trigger == "Update") _whenUpdate.Checked = true;
            else if (settings.Trigger == "LaufzeitOderUpdate") _whenBoth.Checked = true;
            else if (uptime) _whenUptime.Checked = true;
            else _whenAlways.Checked = true;
            // Whole days are shown in days, anything else in minutes: 90 minutes stay 90 minutes,
            // 2880 minutes become 2 days.
            if (uptime && settings.Threshold.TotalMinutes % (24 * 60) != 0)
            {
                _uptimeUnit.SelectedIndex = 1;
                // Clamping keeps values outside the field range from throwing when they are
                // assigned.
                _uptimeValue.Value = Clamp(_uptimeValue, (decimal)settings.Threshold.TotalMinutes);
            }
            else
            {
                _uptimeUnit.SelectedIndex = 0;
                _uptimeValue.Value = Clamp(_uptimeValue, (decimal)settings.Threshold.TotalDays);
            }
            // A missing or zero maximum shows the default of 10, clamped to 1 to 1000.
            _max.Value = Clamp(_max, settings.MaxConfirmations > 0 ? settings.MaxConfirmations : 10);
            // The countdown is rounded to whole minutes and at least 1, since the field starts at
            // 1.
            _interval.Value = Clamp(_interval, (decimal)Math.Max(1, Math.Round(settings.Countdown.TotalMinutes)));
            _resetOnBoot.Checked = settings.ResetOnBoot;
            _fullscreen.Checked = settings.Fullscreen;
            // Both buttons are set explicitly, so the form matches the file even if it shows no
            // change.
            _window.Checked = !settings.Fullscreen;

            XmlElement root = doc.DocumentElement;
            // Null when the file has no Update element; ReadText then gives empty texts.
            XmlElement update = root["Update"];
            // Covers both the main texts and the action texts, since both are keyed in _main.
            foreach (KeyValuePair<string, TextBox> t in _main) t.Value.Text = ReadText(root, t.Key);
            foreach (KeyValuePair<string, TextBox> t in _update) t.Value.Text = ReadText(update, t.Key);

            // Cleared before AfterLoad, so its preview request is no longer suppressed.
            _loading = false;
            AfterLoad(false);
        }

        /// <summary>
        /// Common end of loading and starting new: sets the dirty state, collapses the optional
        /// texts, scrolls to the top and refreshes visibility, title, selection and preview.
        /// </summary>
        private void AfterLoad(bool dirty)
        {
            _dirty = dirty;
            _moreTexts.Visible = false;
            _stepsHost.ScrollToTop();
            UpdateVisibility();
            UpdateTitle();
            SelectInList();
            RequestPreview();
        }

        private static decimal Clamp(NumericUpDown n, decimal v)
        {
            // Limits v to the range of the given field, for example 5000 becomes 1000 for the
            // reminder count.
            return Math.Max(n.Minimum, Math.Min(n.Maximum, v));
        }

        // ------------------------------------------------------------------ Speichern

        private bool Save()
        {
            // An unsaved message goes through the dialog; the result tells ConfirmDiscard whether
            // saving worked.
            if (_path != null) return SaveTo(_path);
            return SaveAs();
        }

        private bool SaveAs()
        {
            // Eine neue Nachricht bekommt die Überschrift als Dateinamen vorgeschlagen; eine
            // gespeicherte behält ihren Namen.
            string name = _main["MainTitle"].Text.Trim();
            // Removes characters not allowed in file names, so the title can be offered as a file
            // name.
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c.ToString(), "");
            using (var dialog = new SaveFileDialog { Filter = "Nachrichten (*.xml)|*.xml", DefaultExt = "xml" })
            {
                dialog.InitialDirectory = _path != null ? Path.GetDirectoryName(_path) : AppDomain.CurrentDomain.BaseDirectory;
                // With an empty title the name "Neue Nachricht.xml" is offered.
                dialog.FileName = _path != null ? Path.GetFileName(_path) : (name.Length > 0 ? name : "Neue Nachricht") + ".xml";
                // Cancelling the dialog counts as not saved.
                if (dialog.ShowDialog(this) != DialogResult.OK) return false;
                return SaveTo(dialog.FileName);
            }
        }

        private bool SaveTo(string path)
        {
            try
            {
                // Writes the form into _doc right before saving, so the file always holds the
                // current fields.
                ApplyToDocument();
                _doc.Save(path);
                _path = path;
                _dirty = false;
                // The list is rebuilt, so a file saved into the program folder appears and is
                // selected.
                RefreshList();
                UpdateTitle();
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                // Missing write access gets its own hint; other failures show the exception
                // message.
                MessageBox.Show(this, "Keine Schreibrechte für:\n" + path +
                                "\n\nIm Programmordner (z. B. unter C:\\Program Files) braucht das Speichern Administratorrechte. " +
                                "Speichern Sie an einem anderen Ort oder starten Sie den Editor als Administrator.",
                                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Speichern fehlgeschlagen:\n" + path + "\n\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }

        private void UpdateTitle()
        {
            // The window title shows the file name and a star for unsaved edits.
            string name = _path != null ? Path.GetFileNameWithoutExtension(_path) : "Neue Nachricht";
            Text = name + (_dirty ? " *" : "") + " – Nachrichten-Editor";
            _fileLabel.Text = (_path ?? "noch nicht gespeichert") + (_dirty ? "  •  ungespeicherte Änderungen" : "");
            // Without a file there is no call line yet, only a notice.
            if (_path == null) _callLine.Text = "(erst speichern)";
            else
            {
                string self = Application.ExecutablePath;
                // Liegt die Datei neben dem Programm, genügt der Dateiname.
                string arg = string.Equals(Path.GetDirectoryName(_path), Path.GetDirectoryName(self), StringComparison.OrdinalIgnoreCase)
                    ? Path.GetFileName(_path) : _path;
                // Program and argument are both quoted, so spaces in paths stay in one argument.
                _callLine.Text = "\"" + self + "\" \"/Nachricht:" + arg + "\"";
            }
        }

        private bool ConfirmDiscard()
        {
            // Clean forms are never asked about.
            if (!_dirty) return true;
            string name = _path != null ? Path.GetFileName(_path) : "Neue Nachricht";
            DialogResult r = MessageBox.Show(this, "Die Änderungen an „" + name + "“ speichern?", Text,
                                             MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (r == DialogResult.Cancel) return false;
            // Yes continues only if saving succeeded; a cancelled save dialog also stops the
            // action.
            if (r == DialogResult.Yes) return Save();
            return true;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a close by the user can be cancelled; once closing proceeds, the open preview
            // windows are closed first.
            if (e.CloseReason == CloseReason.UserClosing && !ConfirmDiscard()) e.Cancel = true;
            else ClosePreviews();
            base.OnFormClosing(e);
        }

        // Der Nachrichtenfilter muss beim Schließen wieder entfernt werden.
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Without this the message loop would keep passing messages to the disposed form.
                Application.RemoveMessageFilter(this);
                // The timer is created in a field initializer and owned by the form, so it is
                // disposed here.
                _previewTimer.Dispose();
                // Das Vorschaubild gibt die PictureBox nicht selbst frei.
                if (_picture != null && _picture.Image != null) _picture.Image.Dispose();
                if (_logo != null) _logo.Dispose();
            }
            base.Dispose(disposing);
        }

        // ------------------------------------------------------------------ XML schreiben

        // Überträgt das Formular in das geladene Dokument; übrige Elemente bleiben erhalten.
        private void ApplyToDocument()
        {
            XmlElement root = _doc.DocumentElement;
            // The settings element is created if missing: before the first element if the root has
            // one, otherwise at its end.
            XmlElement settings = root["Einstellungen"];
            if (settings == null)
            {
                XmlElement first = FirstElement(root);
                settings = first != null ? Insert(root, "Einstellungen", first, "\n    ") : Append(root, "Einstellungen", "\n    ", "\n");
            }

            Kind kind = CurrentKind;
            When when = CurrentWhen;
            bool uptime = when == When.Uptime || when == When.Both;
            // Only index 1 means minutes; everything else counts as days.
            bool useDays = _uptimeUnit.SelectedIndex != 1;
            // Triggers without uptime save 0, which OpenFile reads back as no threshold.
            int amount = uptime ? (int)_uptimeValue.Value : 0;

            SetSetting(settings, "Darstellung", _window.Checked ? "Fenster" : "Vollbild");
            // "Always" and the uptime trigger are both saved as "Laufzeit"; only the amount tells
            // them apart.
            SetSetting(settings, "Ausloeser", when == When.Both ? "LaufzeitOderUpdate" : when == When.Update ? "Update" : "Laufzeit");
            SetSetting(settings, "Tage", useDays ? amount.ToString() : "0");
            SetSetting(settings, "Minuten", useDays ? "0" : amount.ToString());
            // The info kind saves a maximum of 0.
            SetSetting(settings, "Max", kind == Kind.Info ? "0" : _max.Value.ToString("0"));
            SetSetting(settings, "CountdownMinuten", _interval.Value.ToString("0"));
            // Restart writes the fixed command and the kept arguments; the info kind writes empty
            // values.
            SetSetting(settings, "Befehl", kind == Kind.Command ? _command.Text.Trim() : kind == Kind.Restart ? RestartCommand : "");
            SetSetting(settings, "Argumente", kind == Kind.Command ? _arguments.Text.Trim() : kind == Kind.Restart ? _restartArgs : "");
            SetSetting(settings, "ZaehlerZuruecksetzen", _resetOnBoot.Checked ? "Systemstart" : "Nie");

            // Texte: Umbrüche aus den Feldern werden zu <br>, leere Felder fallen weg.
            foreach (KeyValuePair<string, TextBox> t in _main)
                SetText(root, t.Key, t.Value.Text, "\n    ", "\n", root["Update"]);

            bool anyUpdate = false;
            foreach (TextBox b in _update.Values) if (b.Text.Trim().Length > 0) anyUpdate = true;
            // All update fields empty removes the Update element with its indentation and ends
            // here.
            if (!anyUpdate) { Remove(root, "Update"); return; }

            XmlElement update = root["Update"] ?? Append(root, "Update", "\n    ", "\n");
            foreach (KeyValuePair<string, TextBox> t in _update)
                SetText(update, t.Key, t.Value.Text, "\n        ", "\n    ", null);
        }

        private void SetSetting(XmlElement parent, string name, string value)
        {
            // A missing setting is added at the end of the parent with one level more indentation.
            XmlElement element = parent[name] ?? Append(parent, name, "\n        ", "\n    ");
            element.InnerText = value ?? "";
        }

        private void SetText(XmlElement parent, string name, string value, string indent, string closing, XmlElement before)
        {
            // Line breaks become "<br>" and surrounding space is trimmed; an empty or blank field
            // removes the element.
            string encoded = Encode(value);
            if (encoded.Length == 0) { Remove(parent, name); return; }
            XmlElement element = parent[name];
            if (element == null)
                element = before != null ? Insert(parent, name, before, indent) : Append(parent, name, indent, closing);
            // Assigning InnerText escapes the "<br>" marks in the XML; ReadText turns them back
            // into line breaks.
            element.InnerText = encoded;
        }

        /// <summary>
        /// Puts the new element before the given node, followed by the indent whitespace so the
        /// given node keeps its own line.
        /// </summary>
        private XmlElement Insert(XmlElement parent, string name, XmlNode before, string indent)
        {
            XmlElement element = _doc.CreateElement(name);
            parent.InsertBefore(element, before);
            parent.InsertBefore(_doc.CreateWhitespace(indent), before);
            return element;
        }

        private XmlElement Append(XmlElement parent, string name, string indent, string closing)
        {
            XmlElement element = _doc.CreateElement(name);
            // Usually the last child is the whitespace before the closing tag; the new element
            // goes in front of it, so the closing tag keeps its position.
            XmlNode last = parent.LastChild;
            if (last != null && IsWhitespace(last))
            {
                parent.InsertBefore(_doc.CreateWhitespace(indent), last);
                parent.InsertBefore(element, last);
            }
            else
            {
                // Without trailing whitespace, indent, element and closing whitespace are appended
                // in that order.
                parent.AppendChild(_doc.CreateWhitespace(indent));
                parent.AppendChild(element);
                parent.AppendChild(_doc.CreateWhitespace(closing));
            }
            return element;
        }

        private static void Remove(XmlElement parent, string name)
        {
            XmlElement element = parent[name];
            if (element == null) return;
            XmlNode prev = element.PreviousSibling;
            // The whitespace in front is removed together with the element, so removing and adding
            // again does not pile up empty lines.
            if (prev != null && IsWhitespace(prev)) parent.RemoveChild(prev);
            parent.RemoveChild(element);
        }

        private static bool IsWhitespace(XmlNode node)
        {
            return node.NodeType == XmlNodeType.Whitespace || node.NodeType == XmlNodeType.SignificantWhitespace;
        }

        private static XmlElement FirstElement(XmlElement parent)
        {
            // Only elements count; whitespace and comments before them are skipped.
            foreach (XmlNode node in parent.ChildNodes)
                if (node.NodeType == XmlNodeType.Element) return (XmlElement)node;
            return null;
        }

        private static string ReadText(XmlElement parent, string name)
        {
            // A null parent, such as a missing Update element, gives an empty text.
            XmlElement element = parent == null ? null : parent[name];
            if (element == null) return "";
            // Accepts all three <br> spellings. InnerText has already unescaped the stored
            // "&lt;br&gt;", so it compares plain text.
            return element.InnerText.Trim().Replace("<br />", "\r\n").Replace("<br/>", "\r\n").Replace("<br>", "\r\n");
        }

        private static string Encode(string text)
        {
            // Windows line breaks are replaced first, so "\r\n" becomes one "<br>" and not two.
            return (text ?? "").Trim().Replace("\r\n", "<br>").Replace("\n", "<br>");
        }

        // ------------------------------------------------------------------ Vorschau

        private Preview CurrentPreview
        {
            get
            {
                // A checked tab that is hidden counts as the message view.
                if (_pvTimer.Checked && _pvTimer.Visible) return Preview.Timer;
                if (_pvTimerLast.Checked && _pvTimerLast.Visible) return Preview.TimerLast;
                if (_pvCountdown.Checked && _pvCountdown.Visible) return Preview.Countdown;
                return Preview.Message;
            }
        }

        private void RequestPreview()
        {
            // No preview is requested while loading or before any document exists.
            if (_loading || _doc == null) return;
            // Stopping and starting again resets the waiting time to the full interval.
            _previewTimer.Stop();
            _previewTimer.Start();
        }

        /// <summary>
        /// Writes the form into _doc, saves it to a fixed temporary file and reads settings and
        /// texts back through the same code paths as a real run.
        /// </summary>
        private bool LoadCurrent(bool updateTexts, out Settings settings, out NotificationText text, out string error)
        {
            settings = null; text = null;
            string temp = Path.Combine(Path.GetTempPath(), "AnwenderNachrichten-Vorschau.xml");
            // ApplyToDocument also changes the open document, even though nothing is saved to the
            // message file.
            try { ApplyToDocument(); _doc.Save(temp); }
            catch (Exception ex) { error = "Vorschau nicht möglich: " + ex.Message; return false; }
            // The preview passes the test run switch to Settings.Parse.
            settings = Settings.Parse(new[] { "/Nachricht:" + temp, "/Testlauf" });
            // Reading the texts can fail with an error text; the method then returns false.
            text = NotificationText.Load(temp, updateTexts, out error);
            return text != null;
        }

        // Die Vorschau ist ein Standbild der gewählten Ansicht.
        private void UpdatePreview()
        {
            string error;
            Bitmap preview = null;
            Settings settings;
            NotificationText text;
            // updateTexts is the checkbox, so the preview shows the update texts only when it is
            // checked.
            if (LoadCurrent(_pvUpdate.Checked, out settings, out text, out error))
            {
                try
                {
                    switch (CurrentPreview)
                    {
                        case Preview.Timer: preview = TimerForm.RenderPreview(settings, text, false); break;
                        case Preview.TimerLast: preview = TimerForm.RenderPreview(settings, text, true); break;
                        case Preview.Countdown: preview = CountdownForm.RenderPreview(settings, text, _logo); break;
                        default: preview = NotificationForm.RenderPreview(settings, text, _logo); break;
                    }
                }
                catch (Exception ex) { error = "Vorschau nicht möglich: " + ex.Message; }
            }

            // The old image is released only after the new one is in place, so the picture never
            // points to a disposed image.
            Image old = _picture.Image;
            _picture.Image = preview;
            if (old != null) old.Dispose();
            _previewError.Text = error ?? "";
            // Without a new image the error text is shown; with one it is hidden.
            _previewError.Visible = preview == null;
        }

        // Zeigt die gewählte Ansicht als echtes Fenster.
        private void ShowLarge()
        {
            Settings settings;
            NotificationText text;
            string error;
            // Uses the same temporary file and reading steps as the still preview.
            if (!LoadCurrent(_pvUpdate.Checked, out settings, out text, out error))
            {
                MessageBox.Show(this, error, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Only one large preview is open at a time.
            ClosePreviews();
            Form form;
            switch (CurrentPreview)
            {
                case Preview.Timer:
                case Preview.TimerLast:
                    var timer = new TimerForm(settings, text, CurrentPreview == Preview.TimerLast);
                    // The timer window closes itself when its time has run out.
                    timer.Elapsed += delegate { timer.CloseSilently(); };
                    form = timer;
                    MessageBox.Show(this, "Der Timer erscheint unten rechts. Er schließt sich nach Ablauf der Zeit, " +
                                    "beim erneuten Klick auf „Groß anzeigen“ oder beim Schließen des Editors.",
                                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    break;
                case Preview.Countdown:
                    form = new CountdownForm(settings, text);
                    break;
                default:
                    form = new NotificationForm(settings, text, null);
                    break;
            }
            _previews.Add(form);
            // Removes itself from the list when closed, in any way.
            form.FormClosed += delegate { _previews.Remove(form); };
            form.Show();
        }

        private void ClosePreviews()
        {
            // Works on a copy, because closing a window runs its FormClosed handler, which removes
            // it from _previews.
            foreach (Form f in _previews.ToArray())
            {
                if (f is TimerForm) ((TimerForm)f).CloseSilently();
                else if (f is CountdownForm) ((CountdownForm)f).CloseSilently();
                else if (f is NotificationForm) ((NotificationForm)f).CloseSilently();
            }
            // Clears anything left, such as windows of other types.
            _previews.Clear();
        }

        // ------------------------------------------------------------------ Testlauf

        private void TestRun()
        {
            bool action = CurrentKind != Kind.Info;
            int max = (int)_max.Value;
            // The text announces at most two displays for action messages.
            string what = action
                ? "Der Testlauf zeigt den echten Ablauf mit " + Math.Min(max, 2) + " Anzeigen und je 20 Sekunden Timer und Countdown.\n\nDer Befehl wird NICHT ausgeführt, am Ende erscheint nur ein Hinweis."
                : "Bei „Nur informieren“ zeigt der Testlauf nur die Meldung.";
            if (MessageBox.Show(this, what, "Testlauf", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) return;

            // A separate temporary file, so a test run and the preview do not share the same file.
            string temp = Path.Combine(Path.GetTempPath(), "AnwenderNachrichten-Test.xml");
            try
            {
                ApplyToDocument();
                _doc.Save(temp);
                // Resets the counter before starting, so each test starts from the first display.
                CounterStore.Reset(TestId);
                // The test file runs with a 20-second countdown; a maximum above 2 is lowered to 2
                // with /Max, and the update texts follow the preview checkbox.
                string args = "\"/Nachricht:" + temp + "\" /Testlauf /CountdownSekunden:20" +
                              (max > 2 ? " /Max:2" : "") + (_pvUpdate.Checked ? " /UpdateTexte" : "");
                // Starts the same program as a separate process with these arguments; the editor
                // stays usable in the meantime.
                Process.Start(Application.ExecutablePath, args);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Testlauf nicht möglich:\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
