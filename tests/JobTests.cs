/*
 * Runs each job of the program end to end through Harness.Run or Harness.Main, with the switches a
 * scheduled task or the editor passes, and answers each opened form from a callback. The callback
 * can be handed the same form more than once, so the tests record forms in sets or skip ones
 * already seen. Commands are real processes, such as sh writing to a file under Harness.Dir, and
 * Harness.Pump waits for their output.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace AnwenderNachrichten.Tests
{
    /// <summary>One test a job, each started as the scheduled task or the editor's user starts it.</summary>
    public class JobTests
    {
        /// <summary>
        /// Expected texts come from a fresh NotificationText, so they follow its defaults rather
        /// than fixed strings.
        /// </summary>
        private static readonly NotificationText Defaults = new NotificationText();

        [Fact]
        public void InfoMessageOpensAsWindowAndItsButtonClosesIt()
        {
            string file = Harness.Message("Info", "<Max>0</Max><Darstellung>Fenster</Darstellung>");
            var seen = new HashSet<Form>();
            Assert.Equal(0, Harness.Run(f => { seen.Add(f); Harness.Click(f); }, "/Nachricht:" + file));
            Form card = Assert.IsType<NotificationForm>(Assert.Single(seen));
            // Being narrower than the screen shows that Fenster gave a window, not full screen.
            Assert.True(card.Width < Screen.PrimaryScreen.Bounds.Width);
        }

        [Fact]
        public void ReminderChainCountsDisplaysThenRunsCommandAfterCountdown()
        {
            string output = Path.Combine(Harness.Dir, "Kette.out");
            // Two displays and a command, so the chain runs card, timer, last card, last timer,
            // countdown.
            string file = Harness.Message("Kette", "<Max>2</Max><Befehl>sh</Befehl><Argumente>" + Harness.Echo("ran", output) + "</Argumente>");
            var steps = new List<string>();
            var seen = new HashSet<Form>();
            int code = Harness.Run(f =>
            {
                if (!seen.Add(f)) return;
                // Records the card's last label and marks it when the card does not cover the
                // whole primary screen.
                if (f is NotificationForm) { steps.Add(Harness.Labels(f).Last() + (f.Bounds == Screen.PrimaryScreen.Bounds ? "" : " (kein Vollbild)")); Harness.Click(f); }
                else
                {
                    Rectangle area = Screen.PrimaryScreen.WorkingArea;
                    // Within 50 pixels of the working area's lower right corner counts as placed
                    // in the corner.
                    bool corner = area.Right - f.Right < 50 && area.Bottom - f.Bottom < 50;
                    steps.Add(f.GetType().Name + ": " + Harness.Labels(f).First() + (f is TimerForm && !corner ? " (nicht unten rechts)" : ""));
                    // The countdown refuses the user's close and still runs the command.
                    if (f is CountdownForm) f.Close();
                }
            }, "/Nachricht:" + file, "/CountdownSekunden:1");

            Assert.Equal(0, code);
            Assert.Equal(new[]
            {
                string.Format(Defaults.RemainingText, 2, 2),
                "TimerForm: " + Defaults.TimerText,
                Defaults.LastConfirmationText,
                "TimerForm: " + Defaults.TimerLastText,
                "CountdownForm: " + Defaults.CountdownTitle
            }, steps);
            // The output file appears only once the command has run.
            Assert.True(Harness.Pump(() => File.Exists(output)));
        }

        [Fact]
        public void CardRefusesUserCloseAndClosingTheTimerEndsTheChain()
        {
            string output = Path.Combine(Harness.Dir, "Abbruch.out");
            string file = Harness.Message("Abbruch", "<Max>2</Max><Befehl>sh</Befehl><Argumente>" + Harness.Echo("ran", output) + "</Argumente>");
            var seen = new List<Form>();
            int code = Harness.Run(f =>
            {
                seen.Add(f);
                // Every form is asked to close; one that stays visible has refused and is
                // confirmed by a click instead.
                f.Close();
                if (f.Visible) Harness.Click(f);
            }, "/Nachricht:" + file, "/CountdownSekunden:30");

            Assert.Equal(0, code);
            // The card refused and was confirmed, and the timer closed and ended the chain, so no
            // countdown follows, no phase is stored and the command never ran.
            Assert.Equal(new[] { typeof(NotificationForm), typeof(TimerForm) }, seen.Select(f => f.GetType()));
            Assert.Null(CounterStore.GetPhase("Abbruch"));
            Assert.False(File.Exists(output));
        }

        [Fact]
        public void RestartMessageFromTheEditorEndsInShutdownWithItsArguments()
        {
            string bin = Path.Combine(Harness.Dir, "bin");
            string output = Path.Combine(Harness.Dir, "shutdown.out");
            Directory.CreateDirectory(bin);
            // A shell script named shutdown.exe writes its arguments to the output file; it is
            // found first because its folder is put in front of PATH.
            File.WriteAllText(Path.Combine(bin, "shutdown.exe"), "#!/bin/sh\necho \"$*\" > '" + output + "'\n");
            System.Diagnostics.Process.Start("chmod", "+x '" + Path.Combine(bin, "shutdown.exe") + "'").WaitForExit();
            string file = Harness.Message("Neustart", "<Max>0</Max>");
            using (var editor = new EditorForm(file))
            {
                editor.Show();
                // Choosing the restart option in the editor and saving must yield the shutdown
                // command.
                Harness.All(editor).OfType<RadioButton>().Single(r => r.Text == "Neustart erzwingen").Checked = true;
                Assert.True((bool)Harness.Call(editor, "Save"));
            }

            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            try
            {
                // Every form except the timer is clicked, so the timer's one-second countdown runs
                // out by itself.
                Assert.Equal(0, Harness.Run(f => { if (!(f is TimerForm)) Harness.Click(f); },
                    "/Nachricht:" + file, "/Max:1", "/CountdownSekunden:1"));
                Assert.True(Harness.Pump(() => File.Exists(output) && File.ReadAllText(output).Length > 0));
                // The saved restart option runs shutdown with these arguments.
                Assert.Equal("/r /f /t 0", File.ReadAllText(output).Trim());
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
        }

        [Fact]
        public void CountdownButtonRunsCustomCommandWithEnvironmentExpanded()
        {
            string output = Path.Combine(Harness.Dir, "Befehl.out");
            // Both variables are expanded in Befehl and Argumente before the command runs.
            Environment.SetEnvironmentVariable("AN_WORT", "erweitert");
            Environment.SetEnvironmentVariable("AN_SHELL", "sh");
            // Nie keeps the display counted below from being cleared by a boot reset.
            string file = Harness.Message("Befehl", "<Max>1</Max><CountdownMinuten>5</CountdownMinuten><ZaehlerZuruecksetzen>Nie</ZaehlerZuruecksetzen>" +
                "<Befehl>%AN_SHELL%</Befehl><Argumente>" + Harness.Echo("%AN_WORT%", output) + "</Argumente>");
            // One display is already counted: this start passes Max and opens the countdown at once.
            new CounterStore("Befehl", DateTime.UtcNow, false).Increment();
            var seen = new List<Form>();
            Assert.Equal(0, Harness.Run(f => { seen.Add(f); Harness.Click(f); }, "/Nachricht:" + file));
            // Only the countdown appeared, and its button was clicked rather than waiting five
            // minutes.
            Assert.IsType<CountdownForm>(seen.Distinct().Single());
            Assert.True(Harness.Pump(() => File.Exists(output) && File.ReadAllText(output).Length > 0));
            // The file holds the expanded word, not %AN_WORT%.
            Assert.Equal("erweitert", File.ReadAllText(output).Trim());
        }

        [Fact]
        public void UpdateTriggerShowsOnlyWhileWindowsWaitsForRestart()
        {
            const string key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired";
            string file = Harness.Message("Update", "<Ausloeser>Update</Ausloeser>");
            // Without the pending-restart key the Update trigger shows nothing.
            Assert.False(Harness.Shows("/Nachricht:" + file));
            // The key is created under HKLM and removed in finally, so later tests see no pending
            // restart.
            Registry.LocalMachine.CreateSubKey(key).Dispose();
            try { Assert.True(Harness.Shows("/Nachricht:" + file)); }
            finally { Registry.LocalMachine.DeleteSubKeyTree(key, false); }

            // A threshold of 100000 days is never reached by the uptime.
            string uptime = Harness.Message("Laufzeit", "<Ausloeser>Laufzeit</Ausloeser><Tage>100000</Tage>");
            Assert.False(Harness.Shows("/Nachricht:" + uptime));
        }

        [Fact]
        public void UpdateTextsReplaceRootTextsWithSwitch()
        {
            string file = Harness.Message("UpdateTexte", "<Max>0</Max>",
                "<MainTitle>Titel</MainTitle><MessageTop>Oben</MessageTop><Update><MainTitle>Update-Titel</MainTitle></Update>");
            string[] texts = null;
            // /UpdateTexte takes MainTitle from the Update element; MessageTop is not set there
            // and stays the root's.
            Harness.Run(f => { texts = Harness.Labels(f); Harness.Click(f); }, "/Nachricht:" + file, "/UpdateTexte");
            Assert.Contains("Update-Titel", texts);
            Assert.Contains("Oben", texts);
            // The root title no longer appears among the labels.
            Assert.DoesNotContain("Titel", texts);
        }

        [Fact]
        public void StatusShowsFileUptimeTriggerCounterAndCommand()
        {
            string file = Harness.Message("Status", "<Max>3</Max><Befehl>cmd.exe</Befehl><Argumente>/c echo</Argumente>");
            string text = null;
            // The status is shown in a message box, which the callback reads and closes.
            Assert.Equal(0, Harness.Run(f => { text = Harness.MessageBoxText(f); f.Close(); }, "/Nachricht:" + file, "/Status"));

            // The expected uptime is the first number in /proc/uptime, in seconds.
            TimeSpan uptime = TimeSpan.FromSeconds(double.Parse(File.ReadAllText("/proc/uptime").Split(' ')[0], System.Globalization.CultureInfo.InvariantCulture));
            Assert.Contains("Nachrichtendatei: OK", text);
            Assert.Contains("Systemlaufzeit: " + uptime.Days + " Tage, " + uptime.Hours + " Std.", text);
            // The default Laufzeit trigger with a zero threshold would show now.
            Assert.Contains("Auslöser: Laufzeit (würde jetzt angezeigt)", text);
            Assert.Contains("Anzeigen: 0 von 3", text);
            Assert.Contains("Befehl: cmd.exe /c echo", text);
        }

        [Fact]
        public void ResetSwitchDeletesTheCounter()
        {
            // Nie keeps the boot reset away, so only /Reset can clear the display counted below.
            string file = Harness.Message("Reset", "<Max>3</Max><ZaehlerZuruecksetzen>Nie</ZaehlerZuruecksetzen>");
            new CounterStore("Reset", DateTime.UtcNow, false).Increment();
            Assert.Equal(0, Harness.Main("/Nachricht:" + file, "/Reset"));
            Assert.Equal(0, new CounterStore("Reset", DateTime.UtcNow, false).Count);
        }

        [Fact]
        public void SecondStartCountsADisplayAndTheOpenCardRedrawsThenGivesWay()
        {
            string output = Path.Combine(Harness.Dir, "Zweit.out");
            string file = Harness.Message("Zweit", "<Max>2</Max><Befehl>sh</Befehl><Argumente>" + Harness.Echo("ran", output) + "</Argumente>");
            var starts = new List<int>();
            var seen = new List<string>();
            int code = Harness.Run(f =>
            {
                // A card is keyed by its last label and other forms by type name, so a redrawn
                // card with new text counts as a new step.
                string last = f is NotificationForm ? Harness.Labels(f).Last() : f.GetType().Name;
                if (!seen.Contains(last)) seen.Add(last);
                // The card is left open: every further start of the task counts one more display.
                if (f is NotificationForm && starts.Count < seen.Count)
                    starts.Add(Harness.Main("/Nachricht:" + file, "/CountdownSekunden:1"));
            }, "/Nachricht:" + file, "/CountdownSekunden:1");

            Assert.Equal(0, code);
            // Each extra start made while the card stayed open returned 0: one for the first card
            // text and one for the last.
            Assert.Equal(new[] { 0, 0 }, starts);
            // The open card went from the remaining-count text to the last text, then gave way to
            // the countdown.
            Assert.Equal(string.Format(Defaults.RemainingText, 2, 2), seen[0]);
            Assert.Equal(Defaults.LastConfirmationText, seen[1]);
            Assert.Equal("CountdownForm", seen[2]);
            Assert.True(Harness.Pump(() => File.Exists(output)));
        }

        [Fact]
        public void TestRunSkipsTriggerAndOnlyShowsTheCommand()
        {
            string output = Path.Combine(Harness.Dir, "Testlauf.out");
            // The trigger could never fire, so the card that is shown proves /Testlauf skipped it.
            string file = Harness.Message("Testlauf", "<Tage>100000</Tage><Max>5</Max><Befehl>sh</Befehl><Argumente>" + Harness.Echo("ran", output) + "</Argumente>");
            var cards = new HashSet<Form>();
            string shown = null;
            Assert.Equal(0, Harness.Run(f =>
            {
                if (Harness.MessageBoxText(f) != null) { shown = Harness.MessageBoxText(f); f.Close(); }
                else if (f is NotificationForm) { cards.Add(f); Harness.Click(f); }
            }, "/Nachricht:" + file, "/Testlauf", "/Max:1", "/CountdownSekunden:1"));

            Assert.Single(cards);
            // The message box names the command instead of running it, so no output file appears.
            Assert.Contains("jetzt würde ausgeführt:\n\nsh -c", shown);
            Assert.False(File.Exists(output));
        }

        [Fact]
        public void MissingOrBrokenMessageFileExitsWithTwo()
        {
            // Exit code 2 both for a file that does not exist and for one whose XML is broken by
            // trailing text.
            Assert.Equal(2, Harness.Main("/Nachricht:" + Path.Combine(Harness.Dir, "fehlt.xml")));
            string broken = Harness.Message("Kaputt", "<Max>0</Max>");
            File.AppendAllText(broken, "<kaputt");
            Assert.Equal(2, Harness.Main("/Nachricht:" + broken));
        }
    }
}
