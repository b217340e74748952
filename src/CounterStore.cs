/*
 * Persists a per-message display counter, the boot time it belongs to and the current process
 * phase under a per-message key in HKEY_CURRENT_USER. On construction the count is loaded. If
 * resetOnBoot is set and the stored boot time differs from the current one by two minutes or more,
 * the count is reset to 0 instead. Several launches share the key: Increment rereads the count
 * before writing, and the phase value lets a second launch see whether a message is being shown.
 * Registry errors are swallowed, so the in-memory Count keeps its last value, or 0 if construction
 * failed.
 */
using System;
using System.Globalization;
using Microsoft.Win32;

namespace AnwenderNachrichten
{
    /// <summary>
    /// Zählt die Bestätigungen unter HKEY_CURRENT_USER.
    /// Der Zähler wird nach einem Systemstart zurückgesetzt, außer resetOnBoot ist false –
    /// dann bleibt er erhalten.
    /// </summary>
    internal sealed class CounterStore
    {
        private const string BaseKeyPath = "Software\\AnwenderNachrichten";
        private const string ValueBoot = "Systemstart";
        private const string ValueCount = "Bestaetigungen";
        // Phase der Prozesskette:
        public const string PhaseMessage = "Meldung";
        public const string PhaseTimer = "Timer";
        public const string PhaseCountdown = "Countdown";
        private const string ValuePhase = "Phase";

        private readonly string _keyPath;
        private readonly DateTime _bootTimeUtc;

        /// <summary>
        /// The in-memory copy of the stored count, refreshed only by the constructor, Reload and
        /// Save.
        /// </summary>
        public int Count { get; private set; }

        public CounterStore(string messageId, DateTime bootTimeUtc, bool resetOnBoot)
        {
            _keyPath = KeyPathFor(messageId);
            _bootTimeUtc = bootTimeUtc;
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(_keyPath))
                {
                    // With resetOnBoot false, the stored count survives restarts; otherwise it is
                    // kept only when the stored boot time matches the current one.
                    if (!resetOnBoot || IsSameBoot(key.GetValue(ValueBoot) as string))
                        Count = Convert.ToInt32(key.GetValue(ValueCount, 0));
                    else
                        Save(0);        // erster Aufruf nach dem Systemstart
                }
            }
            catch
            {
                Count = 0;
            }
        }

        /// <summary>Zähler erhöhen und speichern.</summary>
        public void Increment()
        {
            Reload();   // evtl. hat ein anderer Start inzwischen gezählt
            // Save writes the boot time again together with the count, so the counter stays tied
            // to the current boot.
            Save(Count + 1);
        }

        /// <summary>Zählerstand erneut einlesen (z. B. während die Meldung angezeigt wird).</summary>
        public void Reload()
        {
            try
            {
                // OpenSubKey returns null when the key does not exist, and Count then keeps its
                // value.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(_keyPath))
                    if (key != null) Count = Convert.ToInt32(key.GetValue(ValueCount, 0));
            }
            catch
            {
                // Wert bleibt aus dem Start
            }
        }

        /// <summary>Phase der Prozesskette speichern (null löscht sie).</summary>
        public void SetPhase(string phase)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(_keyPath))
                {
                    // Null or empty clears the value; passing false to DeleteValue ignores a value
                    // that is already absent.
                    if (string.IsNullOrEmpty(phase))
                        key.DeleteValue(ValuePhase, false);
                    else
                        key.SetValue(ValuePhase, phase, RegistryValueKind.String);
                }
            }
            catch
            {
            }
        }

        /// <summary>Aktuelle Phase der Prozesskette lesen (null = keine/beendet).</summary>
        public static string GetPhase(string messageId)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyPathFor(messageId)))
                    return key == null ? null : key.GetValue(ValuePhase) as string;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Zähler dauerhaft löschen (Schlüssel entfernen).</summary>
        public static void Reset(string messageId)
        {
            // Deletes the whole per-message key, including count, boot time and phase; false
            // suppresses the exception for a missing key.
            try { Registry.CurrentUser.DeleteSubKeyTree(KeyPathFor(messageId), false); }
            catch { }
        }

        private static string KeyPathFor(string messageId)
        {
            // A null or empty message id maps to the subkey "Standard", so such launches share one
            // counter.
            return BaseKeyPath + "\\" + (string.IsNullOrEmpty(messageId) ? "Standard" : messageId);
        }

        private bool IsSameBoot(string stored)
        {
            DateTime boot;
            // Boot times are compared with a tolerance; e.g. a stored 08:00:30 against a computed
            // 08:01:50 differs by 1.33 minutes and counts as the same boot.
            if (string.IsNullOrEmpty(stored) ||
                !DateTime.TryParse(stored, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out boot))
                return false;
            // geringe Abweichungen der ermittelten Startzeit zulassen
            return Math.Abs((boot.ToUniversalTime() - _bootTimeUtc).TotalMinutes) < 2.0;
        }

        private void Save(int count)
        {
            // Count is assigned before writing, so the in-memory value changes even when the
            // registry write fails.
            Count = count;
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(_keyPath))
                {
                    // The round-trip "o" format keeps the UTC kind, and IsSameBoot parses it back
                    // with RoundtripKind.
                    key.SetValue(ValueBoot, _bootTimeUtc.ToString("o", CultureInfo.InvariantCulture), RegistryValueKind.String);
                    key.SetValue(ValueCount, count, RegistryValueKind.DWord);
                }
            }
            catch
            {
            }
        }
    }
}
