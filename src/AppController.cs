/*
 * Drives the message flow as a WinForms application context that lives until ExitThread is called.
 * With an action configured, each cycle increments the stored counter and shows the notification.
 * A confirmed notification leads to a timer form, and the timer's expiry starts the next cycle.
 * Once the count exceeds MaxConfirmations, the countdown form takes over. Without an action, the
 * message is shown once and closing it ends the application. While the message is open, a
 * two-second poll rereads the counter so that increments from other launches refresh the card or
 * switch to the countdown.
 */
using System;
using System.Windows.Forms;

namespace AnwenderNachrichten
{
    /// <summary>
    /// Ablaufsteuerung: Meldung → Timer-Vorlauf → erneute Meldung; sind mehr als
    /// MaxConfirmations Anzeigen gezählt, erscheint der Countdown.
    /// </summary>
    internal sealed class AppController : ApplicationContext
    {
        private readonly Settings _settings;
        private readonly NotificationText _text;
        private readonly CounterStore _store;
        /// <summary>
        /// Starts only in ShowMessage when an action exists; it is stopped on message close, on the
        /// switch to the countdown and in ExitThreadCore.
        /// </summary>
        private readonly Timer _poll = new Timer { Interval = 2000 };

        private NotificationForm _message;
        private TimerForm _timer;
        private CountdownForm _countdown;
        /// <summary>
        /// The count the open message was built with; CheckCounter compares the reloaded count
        /// against it to decide whether the card needs refreshing.
        /// </summary>
        private int _shownCount;

        public AppController(Settings settings, NotificationText text, CounterStore store)
        {
            _settings = settings;
            _text = text;
            _store = store;
            _poll.Tick += (s, e) => CheckCounter();

            if (_settings.HasAction)
                NextDisplay();          // zählendes Programm: sofort zählen/anzeigen
            else
                ShowMessage();          // einfache Anzeige ohne Zählen
        }

        /// <summary>Ein Vorgang startet: den Zähler erhöhen und die passende Stufe zeigen.</summary>
        private void NextDisplay()
        {
            _store.Increment();
            // Example: with MaxConfirmations 3, counts 1 to 3 show the message and the fourth
            // increment gives 4 > 3, which goes straight to the countdown.
            if (_store.Count > _settings.MaxConfirmations)
                ShowCountdown();        // zu viele Anzeigen → Countdown
            else
                ShowMessage();
        }

        private void ShowMessage()
        {
            _store.SetPhase(CounterStore.PhaseMessage);
            _shownCount = _store.Count;
            _message = new NotificationForm(_settings, _text, _store);
            _message.FormClosed += OnMessageClosed;
            _message.Show();
            if (_settings.HasAction)
                _poll.Start();              // pollt nur bei hinterlegter Aktion
        }

        private void OnMessageClosed(object sender, FormClosedEventArgs e)
        {
            _poll.Stop();
            // The field is cleared before deciding, so CheckCounter's null check stops further
            // poll work on the closed form.
            var closed = _message;
            _message = null;

            if (closed != null && closed.Confirmed && _settings.HasAction)
                ShowTimer();                // bestätigt → Timer-Vorlauf, dann NextDisplay
            else
                ExitThread();               // Anzeige nur einfach gelesen
        }

        /// <summary>Im laufenden Anzeigefenster: wurde der Zähler durch eine Bestätigung erhöht?</summary>
        private void CheckCounter()
        {
            if (_message == null) return;
            _store.Reload();
            if (_store.Count > _settings.MaxConfirmations)
            {
                _poll.Stop();
                var message = _message;
                _message = null;
                // Unhooked before closing so that OnMessageClosed does not start a timer or exit
                // the application while the countdown replaces the message.
                message.FormClosed -= OnMessageClosed;
                message.CloseSilently();
                ShowCountdown();
            }
            else if (_store.Count != _shownCount)
            {
                _shownCount = _store.Count;
                _message.RefreshCard();
            }
        }

        private void ShowTimer()
        {
            _store.SetPhase(CounterStore.PhaseTimer);
            // The timer is flagged as last when the next increment will exceed the limit, e.g.
            // Count 3 with MaxConfirmations 3 leads to 4 and the countdown.
            bool last = _store.Count >= _settings.MaxConfirmations;
            _timer = new TimerForm(_settings, _text, last);
            _timer.Elapsed += OnTimerElapsed;
            _timer.FormClosed += OnTimerClosed;
            _timer.Show();
        }

        private void OnTimerElapsed(object sender, EventArgs e)
        {
            var timer = _timer;
            _timer = null;
            if (timer != null)
            {
                // Detached first so that closing the form here is not taken as a user cancel,
                // which would exit through OnTimerClosed.
                timer.FormClosed -= OnTimerClosed;
                timer.CloseSilently();
            }

            NextDisplay();      // Vorlauf abgelaufen: Zähler erhöhen, nächste Stufe
        }

        private void OnTimerClosed(object sender, FormClosedEventArgs e)
        {
            _timer = null;
            ExitThread();       // vom Benutzer abgebrochen
        }

        private void ShowCountdown()
        {
            _store.SetPhase(CounterStore.PhaseCountdown);
            _countdown = new CountdownForm(_settings, _text);
            _countdown.FormClosed += (s, e) => ExitThread();
            _countdown.Show();
        }

        /// <summary>
        /// Exits through ExitThread end here; the stored phase is removed so that
        /// CounterStore.GetPhase then reports no running instance.
        /// </summary>
        protected override void ExitThreadCore()
        {
            _poll.Stop();
            _store.SetPhase(null);
            base.ExitThreadCore();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _poll.Dispose();
            base.Dispose(disposing);
        }
    }
}
