/*
 * Builds the launcher settings in three layers: field defaults, then the INI file next to the
 * executable, then command-line switches, which override the INI. After the switches, Root and
 * LogFile get defaults if unset. Cross-checks then reject risky or contradictory combinations by
 * throwing ArgumentException, which the caller turns into an error exit. Addresses taken from the
 * INI must be loopback, while the command line may also name https hosts.
 */
using System;
using System.IO;

namespace Destiny.Launcher
{
    /// <summary>
    /// Параметры командной строки и DestinyOnline.ini рядом с exe.
    /// </summary>
    public sealed class Options
    {
        /// <summary>Адрес обновления (--base): только https или http на 127.0.0.1.</summary>
        public Uri Base = new Uri(LauncherInfo.DefaultBase);

        /// <summary>Настройки тоннеля (--tunnel).</summary>
        public TunnelConfig Tunnel = new TunnelConfig();
        public string Root;
        public string LogFile;
        public string PublicKeyFile;          // ключ подписи для стенда (--pubkey)
        public bool UpdateOnly;               // --update-only: обновиться и сразу выйти (без окна)
        public bool NoUpdate;                 // --no-update: окно без обновления (разработка)
        public bool NoTunnel;                 // --no-tunnel: без тоннеля
        public bool TunnelOnly;               // --tunnel-only: только тоннель, без обновления

        public static Options Parse(string[] args)
        {
            var o = new Options();

            // DestinyOnline.ini рядом с exe; параметры командной строки его перекрывают
            ApplyIni(o, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DestinyOnline.ini"));

            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                // next consumes the following argument by advancing the shared loop index i, so
                // the value is not read as a switch. For "--root X", i goes from 0 to 1 here, and
                // the loop's i++ then moves it to 2. A switch given last with no value throws.
                Func<string> next = () =>
                {
                    if (i + 1 >= args.Length) throw new ArgumentException("нет значения для " + a);
                    return args[++i];
                };
                switch (a)
                {
                    // Exactly one trailing slash is kept: ".../upd" and ".../upd//" both become
                    // ".../upd/".
                    case "--base": o.Base = new Uri(next().TrimEnd('/') + "/"); break;
                    case "--root": o.Root = next(); break;
                    case "--log": o.LogFile = next(); break;
                    case "--pubkey": o.PublicKeyFile = next(); break;
                    case "--update-only": o.UpdateOnly = true; break;
                    case "--no-update": o.NoUpdate = true; break;
                    case "--tunnel":
                        {
                            // TunnelConfig.Parse returns a config without a Pin. The pin set
                            // earlier by --tls-pin or the INI is therefore carried over, so the
                            // order of --tunnel and --tls-pin does not matter.
                            string pin = o.Tunnel.Pin;
                            o.Tunnel = TunnelConfig.Parse(next());
                            o.Tunnel.Pin = pin;
                            break;
                        }
                    case "--tls-pin": o.Tunnel.Pin = next(); break;
                    case "--no-tunnel": o.NoTunnel = true; break;
                    case "--tunnel-only": o.TunnelOnly = true; break;
                    default: throw new ArgumentException("неизвестный параметр " + a);
                }
            }

            // Root is made absolute before LogFile is derived from it, so a relative --root still
            // yields an absolute log path.
            if (o.Root == null) o.Root = AppDomain.CurrentDomain.BaseDirectory;
            o.Root = Path.GetFullPath(o.Root);
            if (o.LogFile == null) o.LogFile = Path.Combine(o.Root, "launcher.log");

            // Plain http is allowed only for a loopback base. Any other scheme, or http to a
            // remote host, is rejected.
            bool baseLoopback = o.Base.IsLoopback;
            if (o.Base.Scheme != Uri.UriSchemeHttps
                && !(o.Base.Scheme == Uri.UriSchemeHttp && baseLoopback))
                throw new ArgumentException("обновление только по https (http — только 127.0.0.1): " + o.Base);
            // A custom signing key is accepted only with a loopback update base, just as a TLS pin
            // below is accepted only with a loopback tunnel host.
            if (o.PublicKeyFile != null && !baseLoopback)
                throw new ArgumentException("--pubkey только вместе с --base http://127.0.0.1:…");

            if (o.Tunnel.Pin != null && !o.Tunnel.HostIsLoopback)
                throw new ArgumentException("--tls-pin только вместе с --tunnel 127.0.0.1:…");

            if (o.TunnelOnly && o.NoTunnel)
                throw new ArgumentException("--tunnel-only и --no-tunnel вместе не бывают");
            return o;
        }

        private static void ApplyIni(Options o, string file)
        {
            // A missing INI is not an error; every setting then keeps its default.
            if (!File.Exists(file)) return;
            IniFile ini = new IniFile(file);
            // адреса из INI — только loopback
            string b = (ini.Get("Launcher", "Base", "") ?? "").Trim();
            string tun = (ini.Get("Launcher", "Tunnel", "") ?? "").Trim();
            string pin = (ini.Get("Launcher", "TlsPin", "") ?? "").Trim();
            if (b.Length > 0)
            {
                Uri u = new Uri(b.TrimEnd('/') + "/");
                if (!u.IsLoopback)
                    throw new ArgumentException("DestinyOnline.ini: Base — только 127.0.0.1 / localhost (это файл для стенда)");
                o.Base = u;
            }
            if (tun.Length > 0)
            {
                TunnelConfig tc = TunnelConfig.Parse(tun);
                if (!tc.HostIsLoopback)
                    throw new ArgumentException("DestinyOnline.ini: Tunnel — только 127.0.0.1 / localhost");
                o.Tunnel = tc;
            }
            // The pin is applied after Tunnel may have been replaced above, so it lands on the
            // final config.
            if (pin.Length > 0) o.Tunnel.Pin = pin;
            // Only the exact value 1 turns NoTunnel on. A 0, a missing key or unparseable text
            // leave it unchanged.
            if (ini.GetInt("Launcher", "NoTunnel", 0) == 1) o.NoTunnel = true;
        }
    }
}
