/*
 * Wraps the Win32 private-profile functions so callers read and write one INI file by section and
 * key. The file path is fixed at construction, and GetInt builds on Get.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Destiny.Launcher
{
    /// <summary>
    /// Читает и пишет INI-файлы через функции kernel32.
    /// </summary>
    public sealed class IniFile
    {
        private readonly string _file;
        public IniFile(string file) { _file = file; }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetPrivateProfileStringW(string section, string key, string def,
            StringBuilder ret, int size, string file);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool WritePrivateProfileStringW(string section, string key, string value,
            string file);

        public string Get(string section, string key, string def)
        {
            // The buffer holds 512 characters including the terminator, so a value of up to 511
            // characters fits. A missing key yields def.
            var buf = new StringBuilder(512);
            GetPrivateProfileStringW(section, key, def, buf, buf.Capacity, _file);
            return buf.ToString();
        }

        public int GetInt(string section, string key, int def)
        {
            int v;
            // A missing key makes Get return def as text, which parses back to def. A present but
            // non-numeric value such as "yes" also falls back to def.
            return int.TryParse(Get(section, key, def.ToString()), out v) ? v : def;
        }

        public void Set(string section, string key, string value)
        {
            try { WritePrivateProfileStringW(section, key, value, _file); }
            catch (Exception) { /* настройки не должны ронять лаунчер */ }
        }
    }
}
