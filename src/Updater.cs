/*
 * Brings the game folder up to date from a signed manifest. Run fetches manifest.json and its
 * signature, checks them with the RSA key from SigningKey, and only then parses the file list.
 * Each entry is compared with the local file by size and SHA-256, mismatches are downloaded,
 * checked against the manifest hash and written, and the launcher's own entry is handled last
 * through SelfUpdate. Progress reports each phase, and failures surface as UpdateException with
 * ExitCode 2 for signature or hash mismatch, 3 for network errors and 9 otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web.Script.Serialization;

namespace Destiny.Launcher
{
    public sealed class UpdateResult
    {
        /// <summary>
        /// Checked counts every manifest entry, the launcher included; Downloaded counts only game
        /// files written.
        /// </summary>
        public int Checked, Downloaded;
        public string Build;
        public bool SelfUpdated;
        /// <summary>
        /// Every manifest path mapped to its hash, compared without regard to case; a repeated path
        /// keeps the later hash.
        /// </summary>
        public Dictionary<string, string> Hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    public sealed class UpdateException : Exception
    {
        public readonly int ExitCode;

        public UpdateException(int code, string message, Exception inner = null) : base(message, inner)
        {
            ExitCode = code;
        }
    }

    public sealed class ManifestFile
    {
        /// <summary>
        /// Relative path with forward slashes, as in "lib/config/server_list.xml".
        /// </summary>
        public string Path;
        public long Size;
        public string Sha256;
    }

    /// <summary>Открытый ключ подписи обновлений: из файла или из ресурса лаунчера.</summary>
    public static class SigningKey
    {
        /// <summary>
        /// A null path reads the key embedded as a resource instead of a file.
        /// </summary>
        public static RSA Load(string file)
        {
            string xml;
            if (file != null)
            {
                xml = File.ReadAllText(file);
            }
            else
            {
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("launcher-sign.pub.xml"))
                {
                    if (stream == null) throw new UpdateException(9, "в лаунчере нет открытого ключа подписи");
                    using (var reader = new StreamReader(stream, Encoding.UTF8)) xml = reader.ReadToEnd();
                }
            }
            var rsa = RSA.Create();
            rsa.FromXmlString(xml);
            // A 1024-bit key, for example, is refused.
            if (rsa.KeySize < 2048) throw new UpdateException(9, "ключ подписи короче 2048 бит");
            return rsa;
        }
    }

    /// <summary>
    /// Обновление по подписанному манифесту: сверяет файлы в папке игры и докачивает отличающиеся.
    /// </summary>
    public sealed class Updater
    {
        private const string ServerList = "lib/config/server_list.xml";

        private readonly Uri _base;
        private readonly string _root;
        private readonly RSA _key;

        /// <summary>
        /// Raised on whichever thread calls Run, with text, done count and total.
        /// </summary>
        public event Action<string, int, int> Progress;

        /// <summary>server_list.xml пишет туннель — сервер его не перезаписывает.</summary>
        public bool KeepServerList;

        public Updater(Uri baseUri, string root, RSA key)
        {
            _base = baseUri;
            _root = root;
            _key = key;
        }

        public UpdateResult Run()
        {
            Report("Проверка обновлений…", 0, 0);
            byte[] manifest = Fetch("manifest.json");
            byte[] sig;
            // The signature is base64 text; Trim drops surrounding whitespace such as a trailing
            // newline.
            try { sig = Convert.FromBase64String(Encoding.ASCII.GetString(Fetch("manifest.json.sig")).Trim()); }
            catch (FormatException e) { throw new UpdateException(2, "подпись манифеста не читается", e); }
            // ничему из манифеста не верим, пока не сошлась подпись
            if (!_key.VerifyData(manifest, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                throw new UpdateException(2, "подпись манифеста не сходится");

            var js = new JavaScriptSerializer();
            var m = js.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(manifest));
            // A manifest without "files" throws KeyNotFoundException here, which UpdateForm turns
            // into code 9.
            ManifestFile[] files = js.ConvertToType<ManifestFile[]>(m["files"]);
            // "build" is optional; a non-string value becomes null.
            var res = new UpdateResult { Build = m.ContainsKey("build") ? m["build"] as string : null };

            string self = Path.GetFileName(SelfUpdate.SelfPath);
            ManifestFile selfFile = null;
            var todo = new List<ManifestFile>();
            for (int i = 0; i < files.Length; i++)
            {
                ManifestFile f = files[i];
                res.Hashes[f.Path] = f.Sha256;
                if (string.Equals(f.Path, self, StringComparison.OrdinalIgnoreCase))
                {
                    // файл лаунчера сверяем с запущенным exe, а не с папкой игры
                    if (!Same(SelfUpdate.SelfPath, f)) selfFile = f;
                }
                else if (!(KeepServerList && string.Equals(f.Path, ServerList, StringComparison.OrdinalIgnoreCase))
                         && !Same(LocalPath(f), f))
                    todo.Add(f);
                res.Checked++;
                Report("Проверка файлов", i + 1, files.Length);
            }

            // Files are fetched one at a time and each overwrites its old copy once its hash
            // checks out; an exception partway leaves the files written so far in place.
            for (int i = 0; i < todo.Count; i++)
            {
                Report("Загрузка " + todo[i].Path, i + 1, todo.Count);
                string path = LocalPath(todo[i]);
                byte[] data = Download(todo[i]);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, data);
                res.Downloaded++;
            }

            // The launcher goes last, after all game files are in place.
            if (selfFile != null)
            {
                Report("Обновление лаунчера", 0, 0);
                string fresh = SelfUpdate.SelfPath + ".new";
                File.WriteAllBytes(fresh, Download(selfFile));
                // The new exe takes effect only when the launcher is next started.
                SelfUpdate.Swap(fresh);
                res.SelfUpdated = true;
            }
            Report("Готово", 0, 0);
            return res;
        }

        /// <summary>
        /// Lowercase, two digits per byte: { 0x0A, 0xFF } gives "0aff".
        /// </summary>
        public static string Hex(byte[] data)
        {
            var sb = new StringBuilder(data.Length * 2);
            foreach (byte b in data) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        private void Report(string text, int done, int total)
        {
            // Copying the delegate first keeps an unsubscribe between the check and the call from
            // causing a null call.
            var p = Progress;
            if (p != null) p(text, done, total);
        }

        private string LocalPath(ManifestFile f)
        {
            // "lib/config/x" becomes root\lib\config\x on Windows.
            return Path.Combine(_root, f.Path.Replace('/', Path.DirectorySeparatorChar));
        }

        private static string Sha256(byte[] data)
        {
            using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(data));
        }

        private static bool Same(string path, ManifestFile f)
        {
            // A missing file or a size difference counts as different without hashing.
            if (!File.Exists(path) || new FileInfo(path).Length != f.Size) return false;
            return string.Equals(Sha256(File.ReadAllBytes(path)), f.Sha256, StringComparison.OrdinalIgnoreCase);
        }

        // скачанное сверяется с манифестом до того, как что-то заменит
        private byte[] Download(ManifestFile f)
        {
            byte[] data = Fetch("files/" + f.Path);
            if (!string.Equals(Sha256(data), f.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new UpdateException(2, "файл " + f.Path + " не сходится с манифестом");
            return data;
        }

        private byte[] Fetch(string relative)
        {
            try
            {
                using (var wc = new System.Net.WebClient()) return wc.DownloadData(new Uri(_base, relative));
            }
            catch (System.Net.WebException e)
            {
                throw new UpdateException(3, "сервер обновлений недоступен (" + relative + "): " + e.Message, e);
            }
        }
    }

    /// <summary>Замена exe лаунчера на лету: запущенный файл уходит в .old, новый встаёт на его место.</summary>
    public static class SelfUpdate
    {
        /// <summary>
        /// Location of the launcher assembly, fixed once at class load.
        /// </summary>
        public static readonly string SelfPath = Assembly.GetExecutingAssembly().Location;

        public static void Swap(string fresh)
        {
            // File.Delete does nothing when there is no .old; removing one first lets the next
            // Move succeed, since Move refuses an existing target.
            File.Delete(SelfPath + ".old");
            File.Move(SelfPath, SelfPath + ".old");
            File.Move(fresh, SelfPath);
            Log.Write("Лаунчер заменён новым, старый — " + Path.GetFileName(SelfPath) + ".old");
        }

        /// <summary>Убирает то, что оставило прошлое самообновление; ошибки не важны.</summary>
        public static void CleanupOld()
        {
            // Errors are swallowed, since the file may be missing or still locked.
            try { File.Delete(SelfPath + ".old"); }
            catch (Exception) { }
        }
    }
}
