/*
 * Parses the arguments, then opens the editor, deletes the stored counter, shows a status box, or
 * decides whether to display the message. Display happens only when the message file loaded and
 * the trigger matches or a test run is requested. A mutex named per message id lets only the first
 * launch run the AppController. A later launch whose predecessor is in the message phase just
 * increments the shared counter, which the running instance's poll picks up. Exit code 2 signals
 * an unloadable message file; every other path returns 0.
 */
using System;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace AnwenderNachrichten
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            Settings settings = Settings.Parse(args);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            if (settings.Editor)
            {
                Application.Run(new EditorForm(settings.MessageFromArgs ? settings.MessageFile : null));
                return 0;
            }

            TimeSpan uptime = SystemState.Uptime;
            // Boot time is estimated from uptime, which is why CounterStore tolerates small
            // differences when comparing it with the stored one.
            DateTime bootTime = DateTime.UtcNow - uptime;

            // Reset returns before a CounterStore is built, so the deleted key is not recreated by
            // the constructor's CreateSubKey.
            if (settings.Reset)
            {
                CounterStore.Reset(settings.MessageId);
                return 0;
            }

            // The UpdateTexts switch treats an update restart as pending even when none is
            // reported, which affects both the texts loaded and the trigger decision.
            bool updatePending = settings.UpdateTexts || SystemState.UpdateRestartPending();

            CounterStore store = new CounterStore(settings.MessageId, bootTime, settings.ResetOnBoot);

            string error;
            NotificationText text = NotificationText.Load(settings.MessageFile, updatePending, out error);

            // Status is shown even when the message file failed to load; the error text then
            // appears in the box.
            if (settings.Status)
            {
                ShowStatus(settings, store, uptime, updatePending, error);
                return 0;
            }

            if (text == null)
            {
                return 2;
            }

            bool shouldTrigger = settings.TestRun || IsTriggered(settings, uptime, updatePending);
            if (!shouldTrigger)
            {
                return 0;
            }

            bool createdNew;
            string mutexName = @"Local\AnwenderNachrichten_" + settings.MessageId;
            // The mutex is requested as owned; createdNew is false when another launch in the same
            // session already holds the name, and the using keeps it held until Application.Run
            // returns.
            using (new Mutex(true, mutexName, out createdNew))
            {
                if (!createdNew)
                {
                    // Counting here is what raises the count seen by the running instance's
                    // CheckCounter; in the timer or countdown phase the launch ends without
                    // counting.
                    if (settings.HasAction && CounterStore.GetPhase(settings.MessageId) == CounterStore.PhaseMessage)
                    {
                        store.Increment();
                    }
                    return 0;
                }

                Application.Run(new AppController(settings, text, store));
            }
            return 0;
        }

        private static bool IsTriggered(Settings s, TimeSpan uptime, bool updatePending)
        {
            bool uptimeReached = uptime >= s.Threshold;

            // "Update" ignores uptime, and "LaufzeitOderUpdate" needs a nonzero threshold for its
            // uptime part. Any other trigger uses uptime alone, so with a zero threshold every
            // launch triggers.
            if (s.Trigger == "Update")
            {
                return updatePending;
            }
            if (s.Trigger == "LaufzeitOderUpdate")
            {
                return updatePending || (s.Threshold > TimeSpan.Zero && uptimeReached);
            }
            return uptimeReached;
        }

        private static void ShowStatus(Settings s, CounterStore store, TimeSpan uptime, bool updatePending, string error)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Nachricht: " + s.MessageFile);
            sb.AppendLine(error ?? "Nachrichtendatei: OK");
            sb.AppendLine();
            sb.AppendLine("Darstellung: " + (s.Fullscreen ? "Vollbild" : "Fenster"));
            sb.AppendLine("Systemlaufzeit: " + uptime.Days + " Tage, " + uptime.Hours + " Std., " + uptime.Minutes + " Min.");
            sb.AppendLine("Mindestlaufzeit: " + (s.Threshold == TimeSpan.Zero ? "keine" : s.Threshold.ToString()));
            sb.AppendLine("Auslöser: " + s.Trigger + " (würde jetzt " + (IsTriggered(s, uptime, updatePending) ? "angezeigt" : "nicht angezeigt") + ")");
            sb.AppendLine("Windows-Update-Neustart ausstehend: " + (updatePending ? "ja" : "nein"));
            if (s.HasAction)
            {
                sb.AppendLine("Anzeigen: " + store.Count + " von " + s.MaxConfirmations);
                string phase = CounterStore.GetPhase(s.MessageId);
                sb.AppendLine("Laufende Instanz: " + (string.IsNullOrEmpty(phase) ? "keine" : phase));
                sb.AppendLine("Countdown: " + s.Countdown);
                sb.AppendLine("Befehl: " + s.Command + " " + s.Arguments);
                sb.AppendLine("Zähler zurücksetzen: " + (s.ResetOnBoot ? "bei Systemstart" : "nie (nur mit /Reset)"));
            }
            else
            {
                sb.AppendLine("Aktion: keine (Max = 0 oder kein Befehl)");
            }
            sb.AppendLine();
            sb.AppendLine("Einstellungsdatei: " + s.SettingsFilePath + (s.SettingsFileFound ? "" : " (nicht gefunden)"));
            MessageBox.Show(sb.ToString(), "AnwenderNachrichten - Status");
        }
    }
}
