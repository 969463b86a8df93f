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
        public int Checked, Downloaded;
        public string Build;
        public bool SelfUpdated;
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
        public string Path;
        public long Size;
        public string Sha256;
    }

    /// <summary>Открытый ключ подписи обновлений: из файла или из ресурса лаунчера.</summary>
    public static class SigningKey
    {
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
            var rsa = new RSACng();
            rsa.FromXmlString(xml);
            if (rsa.KeySize < 2048) throw new UpdateException(9, "ключ подписи короче 2048 бит");
            return rsa;
        }
    }
}
