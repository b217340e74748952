using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace AnwenderNachrichten
{
    /// <summary>Zustand des Rechners: Laufzeit seit dem Systemstart und ausstehender Update-Neustart.</summary>
    internal static class SystemState
    {
        private const string RebootRequiredKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired";

        [DllImport("kernel32.dll")]
        private static extern ulong GetTickCount64();

        /// <summary>
        /// Time since the system started. Windows counts it in GetTickCount64; under Mono on Linux,
        /// where kernel32 cannot be called, the first number in /proc/uptime gives it in seconds.
        /// </summary>
        public static TimeSpan Uptime
        {
            get
            {
                if (File.Exists("/proc/uptime"))
                {
                    string seconds = File.ReadAllText("/proc/uptime").Split(' ')[0];
                    return TimeSpan.FromSeconds(double.Parse(seconds, CultureInfo.InvariantCulture));
                }
                return TimeSpan.FromMilliseconds(GetTickCount64());
            }
        }

        /// <summary>Windows wartet nach einem Update auf den Neustart, solange dieser Schlüssel besteht.</summary>
        public static bool UpdateRestartPending()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RebootRequiredKey))
                    return key != null;
            }
            catch
            {
                return false;
            }
        }
    }
}
