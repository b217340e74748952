/*
 * Turns the command line into one settings object and fills the message values from the
 * <Einstellungen> element of the message file. Parse reads the switches first and resolves the
 * file next to the program. It loads the file only if it exists, and only then applies /Max: and
 * /CountdownSekunden:, so those two switches win over the file.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml;

namespace AnwenderNachrichten
{
    /// <summary>
    /// Schalter der Befehlszeile und die Einstellungen aus dem Element &lt;Einstellungen&gt; der
    /// Nachrichtendatei. Die Schalter /Max: und /CountdownSekunden: gehen der Datei vor.
    /// </summary>
    internal sealed class Settings
    {
        public bool Editor;
        public bool MessageFromArgs;
        public string MessageFile;
        public string MessageId;
        public bool Reset;
        public bool Status;
        public bool TestRun;
        public bool UpdateTexts;

        // Werte einer neuen Nachricht im Editor; Max 0 heißt: nur informieren.
        public bool Fullscreen = true;
        public string Trigger = "Laufzeit";
        public TimeSpan Threshold = TimeSpan.Zero;
        public int MaxConfirmations;
        public TimeSpan Countdown = TimeSpan.FromMinutes(10);
        public string Command = "";
        public string Arguments = "";
        public bool ResetOnBoot = true;

        public string SettingsFilePath;
        /// <summary>
        /// False when the resolved message file does not exist; Load is then never called and every
        /// value keeps its default.
        /// </summary>
        public bool SettingsFileFound;

        /// <summary>Erinnern und ausführen nur mit mindestens einer Anzeige und einem Befehl.</summary>
        public bool HasAction
        {
            // Example: Max 3 with Befehl "x" gives true; Max 0, or a blank command, gives false.
            get { return MaxConfirmations > 0 && !string.IsNullOrWhiteSpace(Command); }
        }

        public static Settings Parse(string[] args)
        {
            // No arguments at all means the editor; any argument, even an unknown one, turns it
            // off unless /Editor is also given.
            var s = new Settings { Editor = args.Length == 0 };
            string file = "Nachricht.xml";
            int? max = null, seconds = null;
            foreach (string arg in args)
            {
                // Switches match case-insensitively by prefix, and unknown arguments are ignored;
                // int.Parse throws on a value that is not a whole number.
                if (Value(arg, "/Nachricht:") != null) { file = Value(arg, "/Nachricht:").Trim('"'); s.MessageFromArgs = true; }
                else if (Value(arg, "/Max:") != null) max = int.Parse(Value(arg, "/Max:"), CultureInfo.InvariantCulture);
                else if (Value(arg, "/CountdownSekunden:") != null) seconds = int.Parse(Value(arg, "/CountdownSekunden:"), CultureInfo.InvariantCulture);
                else if (Is(arg, "/Editor")) s.Editor = true;
                else if (Is(arg, "/Status")) s.Status = true;
                else if (Is(arg, "/Reset")) s.Reset = true;
                else if (Is(arg, "/Testlauf")) s.TestRun = true;
                else if (Is(arg, "/UpdateTexte")) s.UpdateTexts = true;
            }

            // Die Aufgabe läuft in einem anderen Ordner: ein relativer Name liegt neben dem Programm.
            s.MessageFile = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file));
            // An absolute /Nachricht: value passes through Path.Combine unchanged. The id is the
            // bare file name, for example "Schalter" for ...\Schalter.xml.
            s.MessageId = Path.GetFileNameWithoutExtension(s.MessageFile);
            s.SettingsFilePath = s.MessageFile;
            s.SettingsFileFound = File.Exists(s.MessageFile);
            if (s.SettingsFileFound) s.Load();

            // Applied after Load so that these two switches override the file.
            if (max.HasValue) s.MaxConfirmations = max.Value;
            if (seconds.HasValue) s.Countdown = TimeSpan.FromSeconds(seconds.Value);
            return s;
        }

        private static bool Is(string arg, string name)
        {
            return string.Equals(arg, name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Der Wert hinter einem Schalter wie /Max:, sonst null.</summary>
        private static string Value(string arg, string prefix)
        {
            // Returns the rest after the prefix, so "/Max:2" gives "2".
            return arg.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? arg.Substring(prefix.Length) : null;
        }

        private void Load()
        {
            XmlElement e;
            try
            {
                var doc = new XmlDocument();
                doc.Load(MessageFile);
                e = doc.DocumentElement == null ? null : doc.DocumentElement["Einstellungen"];
            }
            catch (Exception)
            {
                // Eine fehlerhafte Datei meldet NotificationText.Load; hier bleiben die Vorgaben.
                return;
            }
            if (e == null) return;

            // Only the text "Fenster", in any case, gives a window; a missing or other value keeps
            // full screen.
            Fullscreen = !string.Equals(Get(e, "Darstellung"), "Fenster", StringComparison.OrdinalIgnoreCase);
            Trigger = Get(e, "Ausloeser") ?? Trigger;
            // Missing or unparsable parts count as zero, so Tage 2 and Minuten 30 give 2 days 30
            // minutes, and neither element gives TimeSpan.Zero.
            Threshold = TimeSpan.FromDays(Number(e, "Tage")) + TimeSpan.FromMinutes(Number(e, "Minuten"));
            MaxConfirmations = Number(e, "Max");
            // The default ten minutes is replaced only when the element has text; unparsable text
            // then gives a zero countdown.
            if (Get(e, "CountdownMinuten") != null) Countdown = TimeSpan.FromMinutes(Number(e, "CountdownMinuten"));
            Command = Get(e, "Befehl") ?? "";
            Arguments = Get(e, "Argumente") ?? "";
            // Only "Nie" turns the boot reset off; anything else, or nothing, keeps it on.
            ResetOnBoot = !string.Equals(Get(e, "ZaehlerZuruecksetzen"), "Nie", StringComparison.OrdinalIgnoreCase);
        }

        private static string Get(XmlElement parent, string name)
        {
            XmlElement element = parent[name];
            return element == null || element.InnerText.Trim().Length == 0 ? null : element.InnerText.Trim();
        }

        private static int Number(XmlElement parent, string name)
        {
            int n;
            // TryParse of null fails, so an absent element yields 0 just like an unparsable one;
            // NumberStyles.Integer allows a sign and surrounding blanks.
            return int.TryParse(Get(parent, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : 0;
        }
    }
}
