/*
 * Relays three local TCP endpoints to the remote server over TLS, one route each for login,
 * accounts and game. Start binds a loopback listener on an OS-chosen port per route and runs an
 * accept loop for it. Each accepted client gets its own Serve task, which connects out with a
 * timeout, negotiates TLS and pumps bytes both ways until either side stops. ServerListXml and
 * WriteServerList publish the chosen ports to the game client, so they are meaningful only after
 * Start. Every live socket and stream sits in one lock-guarded set that Dispose empties, and a
 * sniffer on non-login routes keeps the in-world count behind InWorld.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Destiny.Launcher
{
    /// <summary>
    /// Три локальных TCP-прослойки: клиент ходит на 127.0.0.1, к серверу — TLS.
    /// На каждый маршрут свой слушатель на эфемерном порту.
    /// </summary>
    public sealed class Tunnel : IDisposable
    {
        // без тайм-аута мёртвый хост ждал бы столько, сколько крутит ОС
        private const int ConnectTimeoutMs = 15000;

        private readonly TunnelConfig _cfg;
        private readonly List<Route> _routes = new List<Route>();
        private readonly object _lock = new object();
        /// <summary>
        /// Holds every TcpClient and SslStream that has not been closed yet, guarded by _lock;
        /// Dispose snapshots and disposes whatever is still here.
        /// </summary>
        private readonly HashSet<IDisposable> _open = new HashSet<IDisposable>();
        /// <summary>
        /// Normalized lowercase hex of the expected certificate SHA-256; null means normal chain
        /// validation is used instead.
        /// </summary>
        private readonly string _pin;
        /// <summary>
        /// Volatile because accept loops on pool threads read it; Dispose sets it before stopping
        /// listeners, so the resulting accept exception ends the loop instead of retrying.
        /// </summary>
        private volatile bool _closed;
        /// <summary>
        /// Only a running number that tags log lines of one connection.
        /// </summary>
        private int _connections;

        // сколько соединений, где герой вошёл в мир. Счётчик, а не флаг.
        private int _worldConnections;
        /// <summary>
        /// Greater than zero because several game connections may each have entered the world; each
        /// sniffer adds one and its Serve removes one.
        /// </summary>
        public bool InWorld { get { return Volatile.Read(ref _worldConnections) > 0; } }

        public Tunnel(TunnelConfig cfg)
        {
            _cfg = cfg;
            if (cfg.Pin != null)
            {
                if (!cfg.HostIsLoopback)
                    throw new ArgumentException("отпечаток сертификата — только для 127.0.0.1 (стенд)");
                // Separators are stripped and case lowered so a value such as "AB:CD ..." matches
                // the lowercase output of Updater.Hex.
                _pin = cfg.Pin.Replace(":", "").Replace(" ", "").ToLowerInvariant();
                if (_pin.Length != 64)
                    throw new ArgumentException("отпечаток — sha256 сертификата, 64 знака hex");
            }
            // сначала вход, потом аккаунты и игра
            _routes.Add(new Route { Name = "auth", RemotePort = cfg.AuthPort });
            _routes.Add(new Route { Name = "account", RemotePort = cfg.AccountPort });
            _routes.Add(new Route { Name = "game", RemotePort = cfg.GamePort });
        }

        /// <summary>
        /// Indices follow the order routes were added in the constructor; before Start every
        /// LocalPort is 0.
        /// </summary>
        public int AuthLocalPort { get { return _routes[0].LocalPort; } }
        public int AccountLocalPort { get { return _routes[1].LocalPort; } }
        public int GameLocalPort { get { return _routes[2].LocalPort; } }

        public void Start()
        {
            foreach (var r in _routes)
            {
                // Port 0 lets the OS pick a free port, and binding to loopback means only
                // processes on this machine can connect.
                r.Listener = new TcpListener(IPAddress.Loopback, 0);
                r.Listener.Server.ExclusiveAddressUse = true;
                // Backlog of 32 pending connections per route.
                r.Listener.Start(32);
                // The real port is only known after Start, so it is read back from the bound
                // endpoint.
                r.LocalPort = ((IPEndPoint)r.Listener.LocalEndpoint).Port;
                var route = r;
                // The accept loop runs on its own without being awaited, so Start returns as soon
                // as all three listeners are bound.
                Task.Run(() => AcceptLoop(route));
                Log.Write("Туннель " + r.Name + ": 127.0.0.1:" + r.LocalPort + " → " + _cfg.Host + ":" + r.RemotePort + " (TLS)");
            }
        }

        public string ServerListXml()
        {
            return
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
                "<!-- пишет лаунчер (туннель TLS); сервером не перезаписывается -->\r\n" +
                "<list>\r\n" +
                "    <systemHost value=\"127.0.0.1\" port=\"" + AuthLocalPort + "\"/>\r\n" +
                "    <port value=\"" + AccountLocalPort + "\"/>\r\n" + // аккаунты
                "    <port value=\"" + GameLocalPort + "\"/>\r\n" +    // клиент
                "</list>\r\n";
        }

        public void WriteServerList(string root)
        {
            var path = Path.Combine(root, "lib", "config", "server_list.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Writing to a .tmp file first means the real file is swapped in whole; File.Replace
            // needs an existing target, hence the Move branch for the first write.
            File.WriteAllText(path + ".tmp", ServerListXml(), new UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(path + ".tmp", path, null, true);
            else File.Move(path + ".tmp", path);
        }

        private async Task AcceptLoop(Route r)
        {
            while (!_closed)
            {
                TcpClient local;
                try { local = await r.Listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch { if (_closed) break; continue; }
                // Each connection runs separately so a slow connect or handshake does not hold up
                // the next accept.
                Task.Run(() => Serve(r, local));
            }
        }

        private async Task Serve(Route r, TcpClient local)
        {
            int id = Interlocked.Increment(ref _connections);
            var remote = new TcpClient();
            SslStream ssl = null;
            ModeSniffer mode = null;
            // Both clients are tracked before connecting, so Dispose can tear down a connection
            // even while it is still connecting.
            Track(local, true);
            Track(remote, true);
            try
            {
                local.NoDelay = true; remote.NoDelay = true;
                // без тайм-аута мёртвый хост ждал бы столько, сколько крутит ОС
                var connect = remote.ConnectAsync(_cfg.Host, r.RemotePort);
                // On timeout the connect task is left running; the finally block disposes remote,
                // which ends it.
                if (await Task.WhenAny(connect, Task.Delay(ConnectTimeoutMs)).ConfigureAwait(false) != connect)
                    throw new IOException("нет ответа за " + (ConnectTimeoutMs / 1000) + " с");
                // Awaited again so a failed connect rethrows its own exception here.
                await connect.ConfigureAwait(false);
                // leaveInnerStreamOpen is false, so disposing ssl also closes the remote network
                // stream.
                ssl = new SslStream(remote.GetStream(), false, Validate);
                Track(ssl, true);
                // SslProtocols.None leaves the version choice to the OS; revocation is not
                // checked.
                await ssl.AuthenticateAsClientAsync(_cfg.Host, null, SslProtocols.None, false).ConfigureAwait(false);
                // Enum values rise with version (Tls11 = 768, Tls12 = 3072, Tls13 = 12288), so
                // anything older than TLS 1.2 is refused after the handshake.
                if (ssl.SslProtocol < SslProtocols.Tls12)
                    throw new AuthenticationException("сервер согласился только на " + ssl.SslProtocol);
                Log.Write("Туннель #" + id + " " + r.Name + ": " + ssl.SslProtocol + " установлен");

                var localStream = local.GetStream();
                // вход в мир смотрим на всех маршрутах, кроме входа: кадр 0x39 с последним байтом 02
                mode = r.Name == "auth" ? null : new ModeSniffer { Owner = this, Id = id };
                var up = Pump(localStream, ssl, null, mode);         // клиент → сервер, тихо
                var down = Pump(ssl, localStream, r.Name + " #" + id, null);
                // When either direction ends, the finally block closes both sockets, which makes
                // the other pump's pending read fail and end quietly.
                await Task.WhenAny(up, down).ConfigureAwait(false);
            }
            catch (Exception e) { if (!_closed) Log.Write("Туннель #" + id + " " + r.Name + ": " + Short(e)); }
            finally
            {
                Close(ssl); Close(remote); Close(local);
                // счётчик гасится ровно один раз
                if (mode != null && mode.World)
                {
                    mode.World = false;
                    Interlocked.Decrement(ref _worldConnections);
                    Log.Write("Туннель #" + id + ": герой вышел из мира");
                }
            }
        }

        /// <summary>
        /// Copies chunks until the source reports end of stream; any exception just ends the pump.
        /// Each write is flushed so small packets are not held back. A non-null tag turns on
        /// per-second traffic logging, used only for server-to-client.
        /// </summary>
        private static async Task Pump(Stream from, Stream to, string tag, ModeSniffer sniff)
        {
            var buf = new byte[16384];
            try
            {
                int n;
                // раз в секунду пишем в лог, сколько пришло от сервера, если больше 16 КБ
                long second = 0, bytes = 0, reads = 0, biggest = 0;
                while ((n = await from.ReadAsync(buf, 0, buf.Length).ConfigureAwait(false)) > 0)
                {
                    if (sniff != null) sniff.Feed(buf, n);
                    await to.WriteAsync(buf, 0, n).ConfigureAwait(false);
                    await to.FlushAsync().ConfigureAwait(false);
                    if (tag != null)
                    {
                        // Whole seconds since DateTime's epoch, used as the bucket key.
                        long s = DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond;
                        if (s != second)
                        {
                            // Stats for a second are logged on the first read of a later second;
                            // the last busy second before an idle pause is never logged. Example:
                            // reads of 10000 and 9000 bytes give 19000 > 16384, logged as "18 КБ
                            // (2 чтений, самое большое 9 КБ)".
                            if (bytes > 16384)
                                Log.Write("Туннель " + tag + ": от сервера за 1 с " + (bytes / 1024) + " КБ (" + reads
                                          + " чтений, самое большое " + (biggest / 1024) + " КБ)");
                            second = s; bytes = 0; reads = 0; biggest = 0;
                        }
                        bytes += n; reads++;
                        if (n > biggest) biggest = n;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// With a pin, only an exact SHA-256 match of the raw certificate counts and chain or name
        /// errors are ignored; the constructor allows a pin only for a loopback host. Without a
        /// pin, any policy error rejects the server.
        /// </summary>
        private bool Validate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors)
        {
            if (_pin != null)
            {
                string h;
                using (var sha = SHA256.Create()) h = Updater.Hex(sha.ComputeHash(cert.GetRawCertData()));
                if (h == _pin) return true;
                Log.Write("Туннель: отпечаток сертификата " + h + " — не тот");
                return false;
            }
            if (errors == SslPolicyErrors.None) return true;
            Log.Write("Туннель: сертификат сервера не принят (" + errors + ")");
            return false;
        }

        private void Track(IDisposable d, bool add)
        {
            lock (_lock)
            {
                if (add) _open.Add(d); else _open.Remove(d);
            }
        }

        /// <summary>
        /// Removes the object from the tracked set before disposing it; null is ignored and
        /// exceptions from Dispose are swallowed.
        /// </summary>
        private void Close(IDisposable d)
        {
            if (d == null) return;
            Track(d, false);
            try { d.Dispose(); } catch { }
        }

        private static string Short(Exception e)
        {
            // Unwraps AggregateException and AuthenticationException layers so the log names the
            // inner cause, e.g. an AuthenticationException around an IOException logs as
            // "IOException: ...".
            while (e.InnerException != null && (e is AggregateException || e is AuthenticationException))
                e = e.InnerException;
            return e.GetType().Name + ": " + e.Message;
        }

        public void Dispose()
        {
            // Set first so Serve and AcceptLoop treat the exceptions caused below as shutdown and
            // do not log them.
            _closed = true;
            foreach (var r in _routes) try { if (r.Listener != null) r.Listener.Stop(); } catch { }
            List<IDisposable> all;
            // Disposal happens outside the lock on a snapshot; the Serve finally blocks that
            // follow then find their objects already gone from the set.
            lock (_lock) { all = new List<IDisposable>(_open); _open.Clear(); }
            foreach (var d in all) try { d.Dispose(); } catch { }
        }

        /// <summary>Ищет в начале потока клиента кадр 0x39; последний байт 02 — герой вошёл в мир.</summary>
        private sealed class ModeSniffer
        {
            private bool _done;
            public bool World;
            public Tunnel Owner;
            public int Id;
            /// <summary>
            /// First bytes the client sent, capped at 4096.
            /// </summary>
            private readonly MemoryStream _head = new MemoryStream();

            /// <summary>
            /// Rescans the buffered head from the start on every call. A frame is 0xFF, a 2-byte
            /// big-endian sub, a 4-byte big-endian size, then the payload. Example: FF 00 39 00 00
            /// 00 01 02 gives sub 0x39, size 1 and last payload byte 02, so World is set. Bytes
            /// other than 0xFF are skipped one at a time.
            /// </summary>
            public void Feed(byte[] buf, int n)
            {
                if (_done) return;
                // Once 4096 bytes are held, the count becomes 0 and nothing more is kept.
                _head.Write(buf, 0, Math.Min(n, 4096 - (int)_head.Length));
                // GetBuffer returns the backing array, which can be longer than the data, so len
                // bounds every read.
                var b = _head.GetBuffer();
                int len = (int)_head.Length, i = 0;
                while (i + 7 <= len)
                {
                    if (b[i] != 0xFF) { i++; continue; }
                    int sub = (b[i + 1] << 8) | b[i + 2];
                    int size = (b[i + 3] << 24) | (b[i + 4] << 16) | (b[i + 5] << 8) | b[i + 6];
                    // A first size byte of 0x80 or more yields a negative int; that and anything
                    // over 4096 cannot fit in the head, so sniffing stops.
                    if (size < 0 || size > 4096) { _done = true; return; }
                    // Incomplete frame: stop and rescan once more bytes arrive.
                    if (i + 7 + size > len) break;              // кадр не дошёл
                    // The first 0x39 frame with a payload decides, whether or not its last byte is
                    // 02.
                    if (sub == 0x39 && size >= 1)
                    {
                        _done = true;
                        if (b[i + 7 + size - 1] == 0x02 && Owner != null)
                        {
                            World = true;
                            Interlocked.Increment(ref Owner._worldConnections);
                            Log.Write("Туннель #" + Id + ": герой вошёл в мир");
                        }
                        return;
                    }
                    i += 7 + size;
                }
                // After 4096 bytes without a deciding frame the sniffer gives up.
                if (_head.Length >= 4096) _done = true;
            }
        }

        private sealed class Route
        {
            public string Name;
            public int RemotePort;
            public TcpListener Listener;
            public int LocalPort;
        }
    }
}
