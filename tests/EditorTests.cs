/*
 * Drives EditorForm through its visible controls and private fields to check saving,
 * unsaved-change prompts, previews, the test run and the copyable call line. Controls are found by
 * type and exact caption, private fields are read through Harness.Field, and message boxes are
 * answered from a Harness.Watch callback. These tests therefore depend on the editor's captions
 * and field names.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace AnwenderNachrichten.Tests
{
    /// <summary>The editor's jobs, driven through its own controls.</summary>
    public class EditorTests
    {
        private static T Control<T>(Form editor, string text) where T : Control
        {
            // First throws when no control has that exact text, which fails the test.
            return Harness.All(editor).OfType<T>().First(c => c.Text == text);
        }

        /// <summary>
        /// Reads the editor's private _main dictionary of main text boxes by key, such as
        /// "MessageTop".
        /// </summary>
        private static TextBox Box(EditorForm editor, string key)
        {
            return Harness.Field<Dictionary<string, TextBox>>(editor, "_main")[key];
        }

        /// <summary>
        /// Encodes a bitmap as base64 PNG so that images can be compared by content with Distinct.
        /// </summary>
        private static string Png(Bitmap image)
        {
            using (var stream = new MemoryStream())
            {
                image.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        [Fact]
        public void EditorSavesStepsAndTextsAndAsksBeforeDiscarding()
        {
            string file = Harness.Message("Editor", "<Max>0</Max>");
            using (var editor = new EditorForm(file))
            {
                editor.Show();
                Control<RadioButton>(editor, "Eigenen Befehl ausführen").Checked = true;
                Harness.Field<TextBox>(editor, "_command").Text = "powershell.exe";
                Control<RadioButton>(editor, "Wenn der PC lange nicht neu gestartet wurde").Checked = true;
                Control<RadioButton>(editor, "Fenster").Checked = true;
                Box(editor, "MessageTop").Text = "Neu\r\nzweizeilig";

                string asked = null;
                // Cancel on the unsaved-changes question must keep the current file open, which
                // _path then shows.
                using (Harness.Watch(f => { if (Harness.MessageBoxText(f) != null) { asked = Harness.MessageBoxText(f); f.DialogResult = DialogResult.Cancel; } }))
                    Control<Button>(editor, "+ Neue Nachricht").PerformClick();
                Assert.Contains("speichern?", asked);
                Assert.Equal(file, Harness.Field<string>(editor, "_path"));

                // OnKeyDown is protected, so Ctrl+S is sent through reflection; afterwards the
                // title carries no unsaved-changes mark.
                editor.GetType().GetMethod("OnKeyDown", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Invoke(editor, new object[] { new KeyEventArgs(Keys.Control | Keys.S) });
                Assert.EndsWith("Nachrichten-Editor", editor.Text);
                Assert.DoesNotContain("*", editor.Text);
            }

            Settings s = Settings.Parse(new[] { "/Nachricht:" + file });
            // Max 10 and five days are asserted as the values the editor writes on switching from
            // info-only to a command; Fenster turns full screen off.
            Assert.Equal(new object[] { 10, "powershell.exe", TimeSpan.FromDays(5), "Laufzeit", false },
                         new object[] { s.MaxConfirmations, s.Command, s.Threshold, s.Trigger, s.Fullscreen });
            Assert.Equal("Neu\nzweizeilig", NotificationText.Load(file, false, out _).MessageTop);

            // A file that cannot be read is reported and leaves an empty message that saves.
            File.WriteAllText(file, "<Notification><MainTitle>Kaputt</Titel></Notification>");
            // The closing tag does not match the opening one, so the file cannot be parsed; the
            // warning box is answered with OK.
            string warned = null;
            using (Harness.Watch(f => { if (Harness.MessageBoxText(f) != null) { warned = Harness.MessageBoxText(f); f.DialogResult = DialogResult.OK; } }))
            using (var editor = new EditorForm(file))
            {
                Assert.Contains("nicht gelesen", warned);
                // After the warning the editor falls back to an info-only message, which can still
                // be saved to a new path.
                Assert.True(Control<RadioButton>(editor, "Nur informieren").Checked);
                Assert.True((bool)Harness.Call(editor, "SaveTo", file + ".neu"));
            }
        }

        [Fact]
        public void PreviewShowsEveryViewWithItsTextsAndOpensTheRealWindow()
        {
            // Window display, an either-or trigger, a command and an Update element that differs
            // from the main title, so each view must render differently.
            string file = Harness.Message("Vorschau", "<Darstellung>Fenster</Darstellung><Ausloeser>LaufzeitOderUpdate</Ausloeser><Max>3</Max><Befehl>x</Befehl>",
                "<MainTitle>Titel</MainTitle><MessageTop>Oben</MessageTop><Update><MainTitle>Ganz anderer Update-Titel</MainTitle></Update>");
            using (var editor = new EditorForm(file))
            {
                editor.Show();
                var picture = Harness.Field<PictureBox>(editor, "_picture");
                var images = new List<Bitmap>();
                foreach (string view in new[] { "Meldung", "Timer", "Letzte Runde", "Countdown", "Update-Texte" })
                {
                    Image before = picture.Image;
                    ButtonBase tab = Control<ButtonBase>(editor, view);
                    // Update-Texte is a check box beside the view tabs: Meldung is chosen first,
                    // then the check box adds the update texts.
                    if (tab is RadioButton) ((RadioButton)tab).Checked = true;
                    else { Control<RadioButton>(editor, "Meldung").Checked = true; ((CheckBox)tab).Checked = true; }
                    // Waits until the picture box shows a new image; the view's name is the
                    // failure message.
                    Assert.True(Harness.Pump(() => picture.Image != null && picture.Image != before), view);
                    images.Add(new Bitmap(picture.Image));
                }
                // Only text is drawn darker than the window's grey and the red frame: every view shows its labels.
                foreach (Bitmap image in images)
                    Assert.Contains(Enumerable.Range(0, image.Width * image.Height), i => image.GetPixel(i % image.Width, i / image.Width).GetBrightness() < 0.3f);
                // All five PNG encodings differ, so no two views rendered alike.
                Assert.Equal(images.Count, images.Select(Png).Distinct().Count());

                Control<RadioButton>(editor, "Countdown").Checked = true;
                // Groß anzeigen opens the real CountdownForm, which closing the editor must close
                // as well.
                Harness.All(editor).OfType<ToolStrip>().Single().Items.Cast<ToolStripItem>().Single(i => i.Text == "Groß anzeigen").PerformClick();
                Assert.Contains(Application.OpenForms.Cast<Form>(), f => f is CountdownForm && f.Visible);
                editor.Close();
                Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f is CountdownForm);
            }
        }

        [Fact]
        public void TestRunSavesTemporaryFileAndStartsProgramWithTestSwitches()
        {
            string file = Harness.Message("EditorTest", "<Max>5</Max><Befehl>shutdown.exe</Befehl><Argumente>/r</Argumente><Ausloeser>Update</Ausloeser>");
            // A display counted beforehand under the temporary file's id must be gone after the
            // test run.
            new CounterStore("AnwenderNachrichten-Test", DateTime.UtcNow, false).Increment();
            using (var editor = new EditorForm(file))
            {
                editor.Show();
                Control<CheckBox>(editor, "Update-Texte").Checked = true;
                // The started process is found by its command line; the test host it names here is ended at once.
                string started = null;
                // For up to 20 seconds, scans /proc for a process whose command line names the
                // temporary file and kills it; read errors from processes that end during the scan
                // are ignored.
                var watcher = new System.Threading.Thread(() =>
                {
                    var watch = System.Diagnostics.Stopwatch.StartNew();
                    while (started == null && watch.Elapsed.TotalSeconds < 20)
                        foreach (string dir in Directory.GetDirectories("/proc"))
                        {
                            try
                            {
                                // cmdline separates arguments with NUL bytes; replacing them with
                                // spaces gives one line to search.
                                string line = File.ReadAllText(Path.Combine(dir, "cmdline")).Replace('\0', ' ');
                                if (!line.Contains("AnwenderNachrichten-Test.xml")) continue;
                                started = line;
                                System.Diagnostics.Process.GetProcessById(int.Parse(Path.GetFileName(dir))).Kill();
                            }
                            catch (Exception) { }
                        }
                });
                watcher.Start();
                using (Harness.Watch(f => { if (Harness.MessageBoxText(f) != null) f.DialogResult = DialogResult.OK; }))
                    Harness.Call(editor, "TestRun");
                watcher.Join();
                Assert.NotNull(started);
                // The test run copies the message to the temp folder and starts the program with
                // /Testlauf, a 20-second countdown, /Max:2 and, since the check box is set,
                // /UpdateTexte.
                Assert.Contains("/Nachricht:" + Path.Combine(Path.GetTempPath(), "AnwenderNachrichten-Test.xml") + " /Testlauf /CountdownSekunden:20 /Max:2 /UpdateTexte", started);
            }
            Assert.Equal(0, new CounterStore("AnwenderNachrichten-Test", DateTime.UtcNow, false).Count);
            Assert.Equal("shutdown.exe", Settings.Parse(new[] { "/Nachricht:" + Path.Combine(Path.GetTempPath(), "AnwenderNachrichten-Test.xml") }).Command);
        }

        [Fact]
        public void CallLineNamesProgramAndFileAndIsCopied()
        {
            string file = Harness.Message("Aufruf", "<Max>0</Max>");
            using (var editor = new EditorForm(file))
            {
                editor.Show();
                string line = Harness.Field<TextBox>(editor, "_callLine").Text;
                // The line quotes the program path and the whole /Nachricht: switch with the full
                // file name.
                Assert.Equal("\"" + Application.ExecutablePath + "\" \"/Nachricht:" + file + "\"", line);
                Control<Button>(editor, "Kopieren").PerformClick();
                Assert.Equal(line, Clipboard.GetText());
            }
        }
    }
}
