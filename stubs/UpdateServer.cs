// Стенд: сервер обновлений игрового портала (настоящего здесь нет). Отдаёт папку, как её ждёт Updater:
// manifest.json (считается по файлам папки при каждом запросе), manifest.json.sig (подпись RSA
// PKCS#1 v1.5 SHA-256, base64) и files/<путь>. Слушает только 127.0.0.1.
// Ключ подписи создаётся при первом запуске (sign.key.xml), открытый пишется в sign.pub.xml — для --pubkey.
// Сборка и запуск: mcs -r:System.Web.Extensions UpdateServer.cs; mono UpdateServer.exe <папка> <порт> <папка ключей>
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Destiny.Launcher
{
    public sealed class UpdateServer : IDisposable
    {
        public readonly Uri Base;
        public readonly string PublicKeyFile;
        private readonly string _folder;
        private readonly RSA _key = new RSACryptoServiceProvider(2048);
        private readonly HttpListener _http = new HttpListener();

        /// <summary>port 0 — любой свободный.</summary>
        public UpdateServer(string folder, int port, string keyDir)
        {
            _folder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
            Directory.CreateDirectory(keyDir);
            string priv = Path.Combine(keyDir, "sign.key.xml");
            PublicKeyFile = Path.Combine(keyDir, "sign.pub.xml");
            if (File.Exists(priv)) _key.FromXmlString(File.ReadAllText(priv));
            else File.WriteAllText(priv, _key.ToXmlString(true));
            File.WriteAllText(PublicKeyFile, _key.ToXmlString(false));
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Base = new Uri("http://127.0.0.1:" + port + "/");
            _http.Prefixes.Add(Base.ToString());
            _http.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("mono UpdateServer.exe <папка> <порт> <папка ключей>");
                Environment.Exit(1);
            }
            var server = new UpdateServer(args[0], int.Parse(args[1]), args[2]);
            Console.WriteLine("Сервер обновлений " + server.Base + " отдаёт " + server._folder + ", ключ " + server.PublicKeyFile);
            Thread.Sleep(Timeout.Infinite);
        }

        private void Serve()
        {
            while (_http.IsListening)
            {
                HttpListenerContext c;
                try { c = _http.GetContext(); }
                catch (Exception) { return; }
                try { Answer(c); }
                catch (Exception e) { Console.WriteLine("Ошибка: " + e.Message); }
                finally { c.Response.Close(); }
            }
        }

        private void Answer(HttpListenerContext c)
        {
            string path = Uri.UnescapeDataString(c.Request.Url.AbsolutePath).TrimStart('/');
            byte[] body = null;
            if (path == "manifest.json") body = Manifest();
            else if (path == "manifest.json.sig")
                body = Encoding.ASCII.GetBytes(Convert.ToBase64String(
                    _key.SignData(Manifest(), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));
            else if (path.StartsWith("files/"))
            {
                string file = Path.GetFullPath(Path.Combine(_folder, path.Substring("files/".Length)));
                if (file.StartsWith(_folder + Path.DirectorySeparatorChar) && File.Exists(file)) body = File.ReadAllBytes(file);
            }
            Console.WriteLine(c.Request.HttpMethod + " /" + path + (body == null ? " 404" : " 200"));
            if (body == null)
            {
                c.Response.StatusCode = 404;
                return;
            }
            c.Response.ContentLength64 = body.Length;
            c.Response.OutputStream.Write(body, 0, body.Length);
        }

        private byte[] Manifest()
        {
            string[] paths = Directory.GetFiles(_folder, "*", SearchOption.AllDirectories);
            Array.Sort(paths, StringComparer.Ordinal);
            var files = new List<Dictionary<string, object>>();
            DateTime newest = DateTime.MinValue;
            using (var sha = SHA256.Create())
                foreach (string p in paths)
                {
                    byte[] data = File.ReadAllBytes(p);
                    var hex = new StringBuilder();
                    foreach (byte b in sha.ComputeHash(data)) hex.Append(b.ToString("x2"));
                    files.Add(new Dictionary<string, object>
                    {
                        { "path", p.Substring(_folder.Length + 1).Replace(Path.DirectorySeparatorChar, '/') },
                        { "size", data.LongLength },
                        { "sha256", hex.ToString() }
                    });
                    DateTime t = File.GetLastWriteTimeUtc(p);
                    if (t > newest) newest = t;
                }
            var manifest = new Dictionary<string, object> { { "build", newest.ToString("yyyy.MM.dd-HHmmss") }, { "files", files } };
            return Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(manifest));
        }

        public void Dispose()
        {
            _http.Close();
        }
    }
}
