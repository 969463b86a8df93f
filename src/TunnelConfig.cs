/*
 * Holds the game host and three ports for the tunnel and parses them from "host:auth,account,game"
 * text. Parse never sets Pin, so Pin must be filled in separately.
 */
using System;
using System.Net;

namespace Destiny.Launcher
{
    /// <summary>Конфигурация тоннеля: хост игры и три порта (--tunnel хост:auth,account,game).</summary>
    public sealed class TunnelConfig
    {
        public string Host = "game-server.example";
        public int AuthPort = 6014, AccountPort = 6010, GamePort = 5191;
        public string Pin; // пин TLS-сертификата (--tls-pin)

        public static TunnelConfig Parse(string spec)
        {
            // Splitting at the last colon lets the host itself contain colons: in "x:y:1,2,3" the
            // host is "x:y". A missing colon, or one at position 0, rejects the spec, so the host
            // is never empty.
            int colon = spec.LastIndexOf(':');
            if (colon <= 0) throw new ArgumentException("--tunnel хост:auth,account,game");
            string[] p = spec.Substring(colon + 1).Split(',');
            if (p.Length != 3) throw new ArgumentException("--tunnel хост:auth,account,game");
            return new TunnelConfig
            {
                Host = spec.Substring(0, colon),
                AuthPort = PortOf(p[0]),
                AccountPort = PortOf(p[1]),
                GamePort = PortOf(p[2])
            };
        }

        private static int PortOf(string s)
        {
            int v;
            if (!int.TryParse(s, out v) || v < 1 || v > 65535) throw new ArgumentException("неверный порт: " + s);
            return v;
        }

        public bool HostIsLoopback
        {
            get
            {
                IPAddress ip;
                // Only "localhost" in any letter case, or a loopback IP literal, counts. Other
                // names are not resolved and give false.
                return string.Equals(Host, "localhost", StringComparison.OrdinalIgnoreCase)
                       || (IPAddress.TryParse(Host, out ip) && IPAddress.IsLoopback(ip));
            }
        }
    }
}
