/*
 * Runs the launcher's tunnel end to end and checks its command-line and INI rules, tunnel config
 * parsing and log rotation. Tunnel tests put a local TLS echo server (TlsEcho) behind the tunnel,
 * send bytes to the tunnel's local ports and expect them echoed back. Log lines and the InWorld
 * flag show whether the game route noticed the World frame. Tests that call Log.Open in-process
 * close it at the end, and the next Open keeps the previous file as ".1".
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;

namespace Destiny.Launcher.Tests
{
    /// <summary>Туннель, параметры и лог.</summary>
    public class TunnelTests
    {
        // кадр 0x39 с последним байтом 02 — герой вошёл в мир
        internal static readonly byte[] World = { 0xFF, 0x00, 0x39, 0x00, 0x00, 0x00, 0x01, 0x02 };

        /// <summary>Шлёт байты на локальный порт и ждёт их эха; соединение остаётся открытым.</summary>
        internal static TcpClient Talk(int port, byte[] data)
        {
            var c = new TcpClient("127.0.0.1", port);
            var s = c.GetStream();
            s.ReadTimeout = 10000;
            s.Write(data, 0, data.Length);
            var back = new byte[data.Length];
            // The loop reads until all echoed bytes arrive or Read returns 0 at end of stream.
            // With ReadTimeout at 10000 ms, a silent peer raises IOException instead of hanging.
            int n = 0, r;
            while (n < back.Length && (r = s.Read(back, n, back.Length - n)) > 0) n += r;
            Assert.Equal(data, back);
            return c;
        }

        /// <summary>
        /// Returns every quoted run of digits in the written server_list.xml, so any attribute
        /// value such as "5" counts as a port, not only port attributes.
        /// </summary>
        internal static int[] LocalPorts(string root)
        {
            string xml = File.ReadAllText(Path.Combine(root, "lib", "config", "server_list.xml"));
            return Regex.Matches(xml, "\"(\\d+)\"").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).ToArray();
        }

        [Fact]
        public void TunnelOnly_WritesServerListAndCarriesEachRouteThroughTls()
        {
            using (var tls = new TlsEcho())
            {
                string dir = Bench.Dir(), root = Path.Combine(dir, "R"), log = Path.Combine(root, "launcher.log");
                string exe = Bench.Launcher(dir);
                // The launcher is started with this root, and its log only appears once the
                // directory exists.
                Directory.CreateDirectory(root); // лог пишется только в существующую папку
                // Kill in finally stops the launcher even when an assertion throws.
                using (var p = Bench.Start("mono", "\"" + exe + "\" --tunnel-only --root \"" + root + "\" --tunnel " + tls.Spec + " --tls-pin " + tls.Pin))
                    try
                    {
                        // Bench.Until's result is asserted, so a log line that never appears fails
                        // the test rather than passing silently.
                        Assert.True(Bench.Until(() => Bench.Read(log).Contains("Туннель готов")));
                        int[] ports = LocalPorts(root);
                        Assert.Equal(3, ports.Length);
                        // Three bytes are sent to each route and must come back through the TLS
                        // echo. Each connection is disposed at once.
                        foreach (int port in ports) Talk(port, new byte[] { 1, 2, 3 }).Dispose();
                        // Only the third port receives the World frame. The "entered" line must
                        // appear while the connection is open, and the "left" line after the using
                        // block disposes it.
                        using (Talk(ports[2], World))
                            Assert.True(Bench.Until(() => Bench.Read(log).Contains("герой вошёл в мир")));
                        Assert.True(Bench.Until(() => Bench.Read(log).Contains("герой вышел из мира")));
                    }
                    finally { p.Kill(); }
            }
        }

        [Fact]
        public void InWorld_IsACounterOverGameConnections()
        {
            string log = Path.Combine(Bench.Dir(), "launcher.log");
            Log.Open(log);
            using (var tls = new TlsEcho())
            using (var t = new Tunnel(tls.Config(tls.Pin)))
            {
                t.Start();
                // The auth port gets the same frame, but InWorld must stay false.
                using (Talk(t.AuthLocalPort, World)) Assert.False(t.InWorld); // на входе кадр не смотрится
                var a = Talk(t.GameLocalPort, World);
                var b = Talk(t.GameLocalPort, World);
                // Two game connections each log an entry, so the count must reach exactly 2.
                Assert.True(Bench.Until(() => Regex.Matches(Bench.Read(log), "вошёл в мир").Count == 2));
                a.Dispose();
                // After a closes, a "left" line appears, yet InWorld stays true because b is still
                // open. The counter goes 2 → 1.
                Assert.True(Bench.Until(() => Bench.Read(log).Contains("вышел из мира")));
                Assert.True(t.InWorld);
                b.Dispose();
                // Closing b takes the counter to 0, and InWorld turns false, after a delay, so it
                // is polled.
                Assert.True(Bench.Until(() => !t.InWorld));
            }
            Log.Close();
        }

        [Fact]
        public void Tls_RefusesWrongPinAndSelfSignedWithoutPin()
        {
            string log = Path.Combine(Bench.Dir(), "launcher.log");
            Log.Open(log);
            using (var tls = new TlsEcho())
                foreach (string pin in new[] { new string('0', 64), null })
                    using (var t = new Tunnel(tls.Config(pin)))
                    {
                        t.Start();
                        using (var c = new TcpClient("127.0.0.1", t.GameLocalPort))
                        {
                            var s = c.GetStream();
                            s.ReadTimeout = 10000;
                            s.Write(World, 0, World.Length);
                            int n;
                            // The tunnel must send back nothing. Either end of stream (0) or an
                            // IOException from a reset or timeout counts as refusal.
                            try { n = s.Read(new byte[8], 0, 8); }
                            catch (IOException) { n = 0; }
                            Assert.Equal(0, n);
                        }
                    }
            Log.Close();
            // Log.Close comes first so the checks read the finished log, which must hold both
            // refusal messages, one for each pin case.
            string text = Bench.Read(log);
            Assert.Contains("не тот", text);
            Assert.Contains("сертификат сервера не принят", text);
        }

        [Fact]
        public void TunnelConfig_RejectsBadSpecsAndPins()
        {
            // Rejected specs are: no colon, empty host, two ports, a non-numeric port, port 0, and
            // port 65536.
            foreach (string bad in new[] { "host", ":1,2,3", "h:1,2", "h:1,2,x", "h:0,2,3", "h:1,2,65536" })
                Assert.Throws<ArgumentException>(() => TunnelConfig.Parse(bad));
            // The host is split at the last colon, so "::1:5,6,7" gives host "::1" with ports 5, 6
            // and 7, and it counts as loopback.
            TunnelConfig c = TunnelConfig.Parse("::1:5,6,7");
            Assert.Equal(new object[] { "::1", 5, 6, 7, true }, new object[] { c.Host, c.AuthPort, c.AccountPort, c.GamePort, c.HostIsLoopback });
            // A pin without a host is refused, and so is a pin that contains a colon even with a
            // loopback host.
            Assert.Throws<ArgumentException>(() => new Tunnel(new TunnelConfig { Pin = new string('a', 64) }));
            Assert.Throws<ArgumentException>(() => new Tunnel(new TunnelConfig { Host = "127.0.0.1", Pin = "ab:cd" }));
        }

        [Fact]
        public void Options_CommandLineRules()
        {
            // --base, --pubkey and --tls-pin are each refused when given alone, and --root is
            // refused without a value.
            Assert.Throws<ArgumentException>(() => Options.Parse(new[] { "--base", "http://example.com" }));
            Assert.Throws<ArgumentException>(() => Options.Parse(new[] { "--pubkey", "k.xml" }));
            Assert.Throws<ArgumentException>(() => Options.Parse(new[] { "--tls-pin", "ab" }));
            Assert.Throws<ArgumentException>(() => Options.Parse(new[] { "--root" }));
            Options o = Options.Parse(new[] { "--tls-pin", "ab", "--tunnel", "127.0.0.1:1,2,3", "--root", "R" });
            Assert.Equal("ab", o.Tunnel.Pin);
            // LogFile is the root made absolute, with launcher.log appended.
            Assert.Equal(Path.Combine(Path.GetFullPath("R"), "launcher.log"), o.LogFile);
        }

        [Fact]
        public void Options_IniBesideExeIsObeyedOnlyForLoopback()
        {
            string dir = Bench.Dir(), root = Path.Combine(dir, "R"), exe = Bench.Launcher(dir);
            Bench.Put(dir, "srv/readme.txt", "файл");
            using (var server = new UpdateServer(Path.Combine(dir, "srv"), 0, Path.Combine(dir, "keys")))
            {
                string args = "--update-only --root \"" + root + "\" --pubkey \"" + server.PublicKeyFile + "\"";
                // The INI sits in dir beside the launcher. Its Base points at the loopback update
                // server, so the update succeeds and readme.txt lands in root.
                Bench.Put(dir, "DestinyOnline.ini", "[Launcher]\r\nBase = " + server.Base + "\r\nNoTunnel=1\r\n");
                Assert.Equal(0, Bench.Mono(exe, args));
                Assert.True(File.Exists(Path.Combine(root, "readme.txt")));
                // NoTunnel=1 from the INI makes --tunnel-only fail with exit code 1.
                Assert.Equal(1, Bench.Mono(exe, "--tunnel-only")); // NoTunnel из INI
                Assert.Equal(1, Bench.Mono(exe, args + " --bogus"));
                Bench.Put(dir, "DestinyOnline.ini", "[launcher]\r\nbase=https://example.com/\r\n");
                Assert.Equal(1, Bench.Mono(exe, args));
                // An INI tunnel to a non-loopback host is also refused.
                Bench.Put(dir, "DestinyOnline.ini", "[Launcher]\r\nTunnel=example.com:1,2,3\r\n");
                Assert.Equal(1, Bench.Mono(exe, args));
            }
        }

        [Fact]
        public void Log_KeepsPreviousRunAsDotOne()
        {
            string f = Path.Combine(Bench.Dir(), "launcher.log");
            Log.Open(f);
            Log.Write("первый запуск");
            Log.Close();
            // Opening the same path again moves the first run's log to launcher.log.1, and the new
            // file starts empty.
            Log.Open(f);
            Log.Write("второй запуск");
            Log.Close();
            Assert.Contains("первый запуск", File.ReadAllText(f + ".1"));
            Assert.DoesNotContain("первый запуск", File.ReadAllText(f));
        }
    }
}
