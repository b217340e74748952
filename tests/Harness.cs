using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Every test drives windows on its own thread; two at once would share the display and the registry.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AnwenderNachrichten.Tests
{
    /// <summary>Starts the program as the scheduled task does and plays the user's part on its windows.</summary>
    internal static class Harness
    {
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "AnwenderNachrichten-Tests");

        /// <summary>Writes a message file with these settings and texts and clears its counter.</summary>
        public static string Message(string name, string settings, string texts = "<MainTitle>Titel</MainTitle>")
        {
            Directory.CreateDirectory(Dir);
            string path = Path.Combine(Dir, name + ".xml");
            File.WriteAllText(path, "<Notification><Einstellungen>" + settings + "</Einstellungen>" + texts + "</Notification>");
            CounterStore.Reset(name);
            return path;
        }

        public static int Main(params string[] args)
        {
            return (int)typeof(Settings).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        /// <summary>
        /// Every 100 ms, in whatever message loop runs, act sees each open window; a window is
        /// seen again on later ticks. A run that hangs is ended after a minute.
        /// </summary>
        public static System.Windows.Forms.Timer Watch(Action<Form> act)
        {
            var watch = Stopwatch.StartNew();
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate
            {
                if (watch.Elapsed > TimeSpan.FromMinutes(1)) { Application.Exit(); return; }
                foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                    if (!f.IsDisposed && f.Visible) act(f);
            };
            timer.Start();
            return timer;
        }

        public static int Run(Action<Form> act, params string[] args)
        {
            using (Watch(act)) return Main(args);
        }

        /// <summary>Runs the program, confirms every card and reports whether anything was shown.</summary>
        public static bool Shows(params string[] args)
        {
            bool shown = false;
            Assert.Equal(0, Run(f => { shown = true; Click(f); }, args));
            return shown;
        }

        public static IEnumerable<Control> All(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (Control d in All(c)) yield return d;
            }
        }

        public static string[] Labels(Form f)
        {
            return All(f).OfType<Label>().Select(l => l.Text).ToArray();
        }

        public static void Click(Form f)
        {
            Button button = All(f).OfType<Button>().FirstOrDefault();
            // Clicked after the tick returns, so a message box that the click opens sees further ticks.
            if (button != null) button.BeginInvoke((Action)button.PerformClick);
        }

        /// <summary>Mono's message box is a form of its own; its text lies in a private field.</summary>
        public static string MessageBoxText(Form f)
        {
            FieldInfo field = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            return field == null ? null : (string)field.GetValue(f);
        }

        public static bool Pump(Func<bool> until, int seconds = 10)
        {
            var watch = Stopwatch.StartNew();
            while (!until() && watch.Elapsed.TotalSeconds < seconds)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return until();
        }

        public static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        public static object Call(object o, string name, params object[] args)
        {
            return o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args);
        }

        /// <summary>Arguments for sh that write text into the file output.</summary>
        public static string Echo(string text, string output)
        {
            File.Delete(output);
            return "-c \"echo " + text + " > '" + output + "'\"";
        }
    }
}
