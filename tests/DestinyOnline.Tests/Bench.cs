using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// лог, мьютекс и окна у лаунчера общие на процесс — тесты идут по одному
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Destiny.Launcher.Tests
{
    /// <summary>Стенд для тестов: папки, лаунчер в своей папке, запуск под mono, TLS-эхо socat.</summary>
    public static class Bench
    {
        public static string Dir()
        {
            // Eight hex digits of a new GUID keep test folders apart. Nothing here deletes them
            // afterwards.
            string d = Path.Combine(Path.GetTempPath(), "destiny-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        public static string Put(string root, string path, string text)
        {
            string f = Path.Combine(root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            File.WriteAllText(f, text);
            return f;
        }

        /// <summary>Копия собранного лаунчера (exe, config со стендом win32) в отдельную папку.</summary>
        public static string Launcher(string dir)
        {
            foreach (string f in new[] { "DestinyOnline.exe", "DestinyOnline.exe.config", "libwin32.so" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, f), Path.Combine(dir, f), true);
            return Path.Combine(dir, "DestinyOnline.exe");
        }

        public static Process Start(string file, string args, string dir = null)
        {
            // Standard output is redirected so TlsEcho can read the fingerprint. The working
            // directory matters because openssl and socat use the relative names cert.pem and
            // key.pem.
            var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = dir ?? "" };
            return Process.Start(psi);
        }

        public static int Mono(string exe, string args)
        {
            using (var p = Start("mono", "\"" + exe + "\" " + args))
            {
                // Fails the test if mono has not exited within 60 seconds, then returns the
                // launcher's exit code.
                Assert.True(p.WaitForExit(60000), "лаунчер не завершился");
                return p.ExitCode;
            }
        }

        public static string Read(string file)
        {
            // A missing file reads as empty, so a log that has not been written yet counts zero
            // matches.
            if (!File.Exists(file)) return "";
            // Sharing ReadWrite and Delete allows reading the log while the launcher still holds
            // it open for writing.
            using (var s = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var r = new StreamReader(s)) return r.ReadToEnd();
        }

        /// <summary>Ждёт условия, прокачивая очередь окон этого потока.</summary>
        public static bool Until(Func<bool> ok, int ms = 15000)
        {
            var sw = Stopwatch.StartNew();
            while (!ok())
            {
                // Polls every 20 ms and gives up after ms, 15 seconds by default.
                if (sw.ElapsedMilliseconds > ms) return false;
                // DoEvents runs the pending window messages of the test thread, so form timers and
                // BeginInvoke callbacks keep working while the test waits.
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            // Port 0 makes the system pick a free port. The listener is stopped so socat can bind
            // that port next.
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>Нажатие клавиши так, как его видит окно (WM_KEYDOWN через PreProcessMessage).</summary>
        public static void Key(Control c, Keys key)
        {
            var m = Message.Create(c.Handle, 0x100, (IntPtr)key, IntPtr.Zero);
            // PreProcessMessage passes the key through ProcessCmdKey, so MainForm's hotkey action
            // runs synchronously inside this call.
            c.PreProcessMessage(ref m);
        }
    }

    /// <summary>Игровой сервер-стенд: три TLS-эхо socat на 127.0.0.1 с самоподписанным сертификатом.</summary>
    public sealed class TlsEcho : IDisposable
    {
        public readonly int[] Ports = new int[3];
        public readonly string Pin;
        private readonly List<Process> _socat = new List<Process>();

        public TlsEcho()
        {
            string d = Bench.Dir();
            Bench.Start("openssl", "req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=127.0.0.1 -keyout key.pem -out cert.pem", d).WaitForExit();
            using (var p = Bench.Start("openssl", "x509 -in cert.pem -noout -fingerprint -sha256", d))
                Pin = p.StandardOutput.ReadToEnd().Trim().Split('=')[1];
            for (int i = 0; i < 3; i++)
            {
                Ports[i] = Bench.FreePort();
                // fork serves every connection in its own child process. EXEC:cat sends each byte
                // back. verify=0 means no client certificate is required.
                _socat.Add(Bench.Start("socat", "OPENSSL-LISTEN:" + Ports[i] + ",bind=127.0.0.1,reuseaddr,fork,cert=cert.pem,key=key.pem,verify=0 EXEC:cat", d));
            }
            foreach (int port in Ports)
                Assert.True(Bench.Until(() =>
                {
                    // A plain TCP connect is enough to show that socat is listening. The TLS
                    // handshake is not attempted here.
                    try { using (new TcpClient("127.0.0.1", port)) return true; }
                    catch (SocketException) { return false; }
                }), "socat не слушает " + port);
        }

        public string Spec { get { return "127.0.0.1:" + string.Join(",", Ports); } }

        public TunnelConfig Config(string pin)
        {
            TunnelConfig c = TunnelConfig.Parse(Spec);
            c.Pin = pin;
            return c;
        }

        public void Dispose()
        {
            // Kills the listeners and ignores processes that have already exited. The certificate
            // folder is left in place.
            foreach (var p in _socat) try { p.Kill(); } catch (Exception) { }
        }
    }
}
