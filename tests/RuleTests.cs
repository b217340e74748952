/*
 * Checks the rules the jobs depend on: trigger choice at zero threshold, card wording, counter
 * survival across a boot, update-text overrides, switches over the file and the editor's rewrites
 * on save. Results are read back through Settings, NotificationText or the saved XML.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using Xunit;

namespace AnwenderNachrichten.Tests
{
    /// <summary>The rules the jobs rest on, each with the cases that take another branch.</summary>
    public class RuleTests
    {
        [Fact]
        public void ZeroThresholdAlwaysTriggersUptimeButNotUptimeOrUpdate()
        {
            // With zero days the uptime trigger always fires; the either-or trigger does not, here
            // without a pending restart.
            Assert.True(Harness.Shows("/Nachricht:" + Harness.Message("Null", "<Ausloeser>Laufzeit</Ausloeser><Tage>0</Tage><Max>0</Max>")));
            Assert.False(Harness.Shows("/Nachricht:" + Harness.Message("NullOder", "<Ausloeser>LaufzeitOderUpdate</Ausloeser><Tage>0</Tage><Max>0</Max>")));
        }

        [Fact]
        public void CardCountsRemainingDisplaysAndShowsLastTextAtMax()
        {
            var text = new NotificationText();
            Settings settings = Settings.Parse(new[] { "/Nachricht:" + Harness.Message("Karte", "<Max>3</Max><Befehl>x</Befehl>") });
            Func<int, string> last = count =>
            {
                using (Panel card = NotificationForm.CreateCardPanel(settings, text, count, null, 1f, null))
                    return card.Controls.OfType<Label>().Last().Text;
            };
            // With Max 3 the first display formats the remaining text with 3 and 3; the third gets
            // the last-confirmation text.
            Assert.Equal(string.Format(text.RemainingText, 3, 3), last(1));
            Assert.Equal(text.LastConfirmationText, last(3));
        }

        [Fact]
        public void CounterStartsAtZeroAfterRebootUnlessResetIsNie()
        {
            DateTime boot = DateTime.UtcNow.AddHours(-1);
            CounterStore.Reset("Boot");
            new CounterStore("Boot", boot, true).Increment();
            // A boot time 30 seconds off still counts as the same boot and keeps the count of 1.
            Assert.Equal(1, new CounterStore("Boot", boot.AddSeconds(30), true).Count);
            Assert.Equal(1, new CounterStore("Boot", boot.AddMinutes(30), false).Count);
            // Thirty minutes off counts as a new boot: the count is kept only when the reset flag
            // is false.
            Assert.Equal(0, new CounterStore("Boot", boot.AddMinutes(30), true).Count);
        }

        [Fact]
        public void UpdateElementOverridesOnlyItsFilledTextsAndBadTemplateStaysUnformatted()
        {
            string file = Harness.Message("Texte", "",
                "<MainTitle>Titel</MainTitle><MessageTop>Oben&lt;br&gt;zwei</MessageTop><Update><MainTitle>Update</MainTitle><MessageTop> </MessageTop></Update>");
            string error;
            NotificationText plain = NotificationText.Load(file, false, out error);
            NotificationText update = NotificationText.Load(file, true, out error);
            Assert.Equal(new[] { "Titel", "Update" }, new[] { plain.MainTitle, update.MainTitle });
            // &lt;br&gt; in a text becomes a line break, and the blank MessageTop inside Update
            // does not override the root's.
            Assert.Equal("Oben\nzwei", update.MessageTop);
            // A template whose placeholder has no matching argument comes back unformatted instead
            // of throwing.
            Assert.Equal("noch {2}", NotificationText.Format("noch {2}", 1, 2));
        }

        [Fact]
        public void SettingsTakeSwitchesOverFileResolveRelativeNamesAndDefault()
        {
            string file = Harness.Message("Schalter", "<Darstellung>Fenster</Darstellung><Max>5</Max><CountdownMinuten>3</CountdownMinuten><Minuten>90</Minuten>" +
                "<Befehl>x</Befehl><ZaehlerZuruecksetzen>Nie</ZaehlerZuruecksetzen>");
            // Switch names are matched in any case; /max and /countdownsekunden override Max 5 and
            // CountdownMinuten 3 from the file.
            Settings s = Settings.Parse(new[] { "/NACHRICHT:" + file, "/max:2", "/countdownsekunden:20", "/testlauf" });
            Assert.Equal(new object[] { false, 2, TimeSpan.FromSeconds(20), TimeSpan.FromMinutes(90), false, true, true, "Schalter" },
                         new object[] { s.Fullscreen, s.MaxConfirmations, s.Countdown, s.Threshold, s.ResetOnBoot, s.TestRun, s.HasAction, s.MessageId });

            // A relative name resolves against the program folder; the file is absent, so every
            // value keeps its default.
            Settings relative = Settings.Parse(new[] { "/Nachricht:Fehlt.xml" });
            Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Fehlt.xml"), relative.MessageFile);
            Assert.Equal(new object[] { false, true, "Laufzeit", TimeSpan.Zero, 0, TimeSpan.FromMinutes(10), true, false },
                         new object[] { relative.SettingsFileFound, relative.Fullscreen, relative.Trigger, relative.Threshold, relative.MaxConfirmations, relative.Countdown, relative.ResetOnBoot, relative.Editor });

            // No arguments at all opens the editor on Nachricht.xml beside the program.
            Settings none = Settings.Parse(new string[0]);
            Assert.True(none.Editor);
            Assert.False(none.MessageFromArgs);
            Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Nachricht.xml"), none.MessageFile);
        }

        /// <summary>
        /// Opens the file in the editor, applies the edit, requires Save to succeed and returns the
        /// saved XML's root.
        /// </summary>
        private static XmlElement SaveAndReload(string file, Action<EditorForm> edit)
        {
            using (var editor = new EditorForm(file))
            {
                editor.Show();
                edit(editor);
                Assert.True((bool)Harness.Call(editor, "Save"));
            }
            var doc = new XmlDocument();
            doc.Load(file);
            return doc.DocumentElement;
        }

        [Fact]
        public void EditorKeepsRestartArgumentsAndMinutesAndDropsEmptiedTexts()
        {
            string file = Harness.Message("Runde", "<Ausloeser>Laufzeit</Ausloeser><Minuten>90</Minuten><Max>3</Max><Befehl>\"C:\\Windows\\System32\\shutdown.exe\"</Befehl><Argumente>/r /t 60</Argumente>",
                "<MessageTop>Oben</MessageTop><Update><MainTitle>Update</MainTitle></Update>");
            XmlElement root = SaveAndReload(file, editor =>
            {
                // A quoted full path to shutdown.exe is still recognised as the restart option,
                // and 90 minutes keep the Minuten unit.
                Assert.True(Harness.Field<RadioButton>(editor, "_kindRestart").Checked);
                Assert.Equal("Minuten", Harness.Field<ComboBox>(editor, "_uptimeUnit").Text);
                Harness.Field<System.Collections.Generic.Dictionary<string, TextBox>>(editor, "_main")["MessageTop"].Text = " ";
                Harness.Field<System.Collections.Generic.Dictionary<string, TextBox>>(editor, "_update")["MainTitle"].Text = "";
            });
            XmlElement s = root["Einstellungen"];
            // Saving writes the bare shutdown.exe with its arguments kept and the uptime split
            // into 0 days and 90 minutes.
            Assert.Equal(new[] { "shutdown.exe", "/r /t 60", "0", "90" }, new[] { s["Befehl"].InnerText, s["Argumente"].InnerText, s["Tage"].InnerText, s["Minuten"].InnerText });
            // A text emptied or left blank is dropped, and Update disappears once its only text is
            // empty.
            Assert.Null(root["MessageTop"]);
            Assert.Null(root["Update"]);

            string days = Harness.Message("Tage", "<Minuten>2880</Minuten><Max>3</Max><Befehl>shutdown.exe</Befehl><Argumente>/s</Argumente>");
            s = SaveAndReload(days, editor =>
            {
                // Arguments /s are not the restart's, so the custom command option is chosen, and
                // 2880 minutes are a whole 2 days.
                Assert.True(Harness.Field<RadioButton>(editor, "_kindCommand").Checked);
                Assert.Equal("Tage", Harness.Field<ComboBox>(editor, "_uptimeUnit").Text);
            })["Einstellungen"];
            Assert.Equal(new[] { "shutdown.exe", "/s", "2", "0" }, new[] { s["Befehl"].InnerText, s["Argumente"].InnerText, s["Tage"].InnerText, s["Minuten"].InnerText });
        }
    }
}
