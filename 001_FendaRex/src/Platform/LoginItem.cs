using System;
using Microsoft.Win32;

namespace FendaRex
{
    // ---------------------------------------------------- Launch at login
    // On Windows, "launch at login" means an entry in HKCU\...\Run — no
    // signing, no system service. The value launches this exact binary with
    // the silent flag so a login start doesn't pop a window.
    internal static class LoginItem
    {
        /// <summary>
        /// Getter and setter share this key and the value name below; changing either orphans
        /// entries already written.
        /// </summary>
        private const string Key = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string Name = "FendaRex";

        public static bool Enabled
        {
            get
            {
                try
                {
                    using var k = Registry.CurrentUser.OpenSubKey(Key);
                    var v = k?.GetValue(Name) as string;
                    // A missing or empty value counts as disabled.
                    return !string.IsNullOrEmpty(v);
                }
                catch (Exception e) when (e is System.Security.SecurityException or System.IO.IOException)
                {
                    // An unreadable key reports disabled instead of throwing.
                    return false;
                }
            }
            set
            {
                try
                {
                    using var k = Registry.CurrentUser.CreateSubKey(Key);
                    if (value)
                        k.SetValue(Name, "\"" + Environment.ProcessPath + "\" --quiet");
                    else
                        k.DeleteValue(Name, false);
                }
                catch (Exception e) when (e is System.Security.SecurityException
                    or System.IO.IOException or UnauthorizedAccessException) { }
            }
        }
    }
}
