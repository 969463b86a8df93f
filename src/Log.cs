/*
 * Keeps one process-wide log file. Open moves any previous file to a ".1" backup and starts a
 * fresh one, Write appends timestamped lines under a lock, and Close releases the writer. Lines
 * written before Open, or after an Open that failed, are dropped without error.
 */
using System;
using System.IO;
using System.Text;

namespace Destiny.Launcher
{
    public static class Log
    {
        // запись идёт из нескольких потоков
        private static readonly object Lock = new object();
        private static StreamWriter _w;

        public static void Open(string file)
        {
            try
            {
                if (File.Exists(file))
                {
                    string bak = file + ".1";
                    if (File.Exists(bak)) File.Delete(bak);
                    File.Move(file, bak);
                }
                // AutoFlush sends each line to disk at once, so the log stays complete if the
                // process dies. The encoding is UTF-8 without a BOM.
                _w = new StreamWriter(file, false, new UTF8Encoding(false)) { AutoFlush = true };
            }
            catch (Exception) { _w = null; }
        }

        public static void Write(string text)
        {
            lock (Lock)
            {
                if (_w == null) return;
                try { _w.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + text); }
                catch (Exception) { }
            }
        }

        public static void Close()
        {
            lock (Lock)
            {
                if (_w != null) _w.Dispose();
                _w = null;
            }
        }
    }
}
