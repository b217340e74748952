/*
 * Holds the texts shown to the user, each with a built-in default, and loads overrides from an XML
 * file. Load applies the root's child elements first, then optionally the children of an Update
 * element on top, so later values win while blank elements keep the earlier value. Failures come
 * back as a null result plus an error message instead of an exception.
 */
using System;
using System.IO;
using System.Xml;

namespace AnwenderNachrichten
{
    internal sealed class NotificationText
    {
        public string WindowTitle = "Mitteilung";
        public string DepartmentInfo = "";
        public string MainTitle = "";
        public string MessageTop = "";
        public string MessageHighlight = "";
        public string MessageBottom = "";
        public string ThanksMessage = "";
        public string ButtonText = "OK, verstanden";
        /// <summary>
        /// {0} receives the remaining count and {1} the maximum, as CreateCardPanel passes them,
        /// and \n breaks the line in the label.
        /// </summary>
        public string RemainingText = "Diese Meldung erscheint noch {0} von {1} Mal.\nDanach wird die Aktion automatisch ausgeführt.";
        public string LastConfirmationText = "Dies ist die letzte Meldung.\nBeim nächsten Mal wird die Aktion automatisch ausgeführt.";
        public string CountdownTitle = "Automatische Aktion";
        public string CountdownText = "Diese Meldung wurde bereits {0} Mal angezeigt.\nBitte speichern Sie jetzt Ihre Arbeit.";
        public string CountdownLabel = "Ausführung in:";
        public string RestartNowButton = "Jetzt sofort ausführen";
        public string TimerText = "Bitte speichern Sie Ihre Arbeit.\nNächste Erinnerung in:";
        public string TimerLastText = "Bitte speichern Sie jetzt Ihre Arbeit und schließen Sie alle Programme.\nDie Aktion wird automatisch ausgeführt in:";

        public static NotificationText Load(string path, bool updatePending, out string error)
        {
            error = null;
            // A missing file, a document without a root element, and any load or parse exception
            // each produce null plus an error message naming the path.
            if (!File.Exists(path))
            {
                error = "Nachrichtendatei nicht gefunden: " + path;
                return null;
            }

            NotificationText text = new NotificationText();
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(path);
                XmlElement root = doc.DocumentElement;
                if (root == null)
                {
                    error = "Nachrichtendatei ist leer: " + path;
                    return null;
                }

                text.Apply(root);

                XmlElement update = root.SelectSingleNode("Update") as XmlElement;
                // Update is looked up as a direct child of the root and applied only when the
                // caller reports a pending update; fields it lacks keep the root's value.
                if (updatePending && update != null)
                {
                    text.Apply(update);
                }
                return text;
            }
            catch (Exception ex)
            {
                error = "Nachrichtendatei fehlerhaft (" + path + "): " + ex.Message;
                return null;
            }
        }

        private void Apply(XmlElement root)
        {
            WindowTitle = Get(root, "WindowTitle", WindowTitle);
            DepartmentInfo = Get(root, "DepartmentInfo", DepartmentInfo);
            MainTitle = Get(root, "MainTitle", MainTitle);
            MessageTop = Get(root, "MessageTop", MessageTop);
            MessageHighlight = Get(root, "MessageHighlight", MessageHighlight);
            MessageBottom = Get(root, "MessageBottom", MessageBottom);
            ThanksMessage = Get(root, "ThanksMessage", ThanksMessage);
            ButtonText = Get(root, "ButtonText", ButtonText);
            RemainingText = Get(root, "RemainingText", RemainingText);
            LastConfirmationText = Get(root, "LastConfirmationText", LastConfirmationText);
            CountdownTitle = Get(root, "CountdownTitle", CountdownTitle);
            CountdownText = Get(root, "CountdownText", CountdownText);
            CountdownLabel = Get(root, "CountdownLabel", CountdownLabel);
            RestartNowButton = Get(root, "RestartNowButton", RestartNowButton);
            TimerText = Get(root, "TimerText", TimerText);
            TimerLastText = Get(root, "TimerLastText", TimerLastText);
        }

        private static string Get(XmlElement root, string name, string fallback)
        {
            XmlNode node = root.SelectSingleNode(name);
            // An absent, empty or whitespace-only element keeps the fallback, so the file cannot
            // blank out a field.
            if (node == null || string.IsNullOrWhiteSpace(node.InnerText))
            {
                return fallback;
            }
            string value = node.InnerText.Trim();
            // InnerText contains br markup only when it was escaped or written in CDATA, because a
            // real br child element adds no text; these replacements turn such markup into line
            // breaks.
            value = value.Replace("<br />", "\n").Replace("<br/>", "\n").Replace("<br>", "\n");
            return value;
        }

        public static string Format(string template, params object[] values)
        {
            try
            {
                // A template whose placeholders don't match the values, such as {2} with two
                // values or a stray brace, is returned unformatted instead of throwing.
                return string.Format(template, values);
            }
            catch (FormatException)
            {
                return template;
            }
        }
    }
}
