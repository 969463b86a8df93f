/*
 * Runs the updater against an UpdateServer that serves the Srv folder, signed with a key kept in
 * Keys, and installs into Root. Runs go through Program.Main in-process, the launcher under mono,
 * the UpdateForm splash, or Updater directly. xUnit builds a new class instance per test, so each
 * test gets its own Bench.Dir folder. Exit codes checked here are 0 for success, 2 for a foreign
 * signature and 3 for an unreachable server.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using Xunit;

namespace Destiny.Launcher.Tests
{
    /// <summary>Обновление файлов игры и самого лаунчера против стенда сервера обновлений.</summary>
    public class UpdaterTests
    {
        private readonly string _dir = Bench.Dir();
        private string Srv { get { return Path.Combine(_dir, "srv"); } }
        private string Root { get { return Path.Combine(_dir, "R"); } }
        private string Keys { get { return Path.Combine(_dir, "keys"); } }

        /// <summary>
        /// In the returned array, index 4 holds the --base value, and the dead-server test
        /// overwrites it there.
        /// </summary>
        private string[] Args(UpdateServer server, string key)
        {
            return new[] { "--update-only", "--root", Root, "--base", server.Base.ToString(), "--pubkey", key };
        }

        [Fact]
        public void UpdateOnly_PutsMissingAndChangedFilesThenDownloadsNothing()
        {
            Bench.Put(Srv, "lib/client.swf", "клиент 2");
            Bench.Put(Srv, "lib/config/server_list.xml", "<list/>");
            Bench.Put(Srv, "readme.txt", "как есть");
            Bench.Put(Root, "lib/client.swf", "клиент 1");
            // readme.txt already matches the server copy. Its write time is set to a fixed past
            // value so the test can prove the file is not rewritten.
            string same = Bench.Put(Root, "readme.txt", "как есть");
            var old = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(same, old);
            using (var server = new UpdateServer(Srv, 0, Keys))
            {
                Assert.Equal(0, Program.Main(Args(server, server.PublicKeyFile)));
                Assert.Equal("клиент 2", File.ReadAllText(Path.Combine(Root, "lib", "client.swf")));
                Assert.Equal(old, File.GetLastWriteTimeUtc(same));
                // Three files are checked and two are downloaded: the changed client.swf and the
                // missing server_list.xml. The unchanged readme keeps its old timestamp.
                Assert.Contains("проверено 3, скачано 2", Bench.Read(Path.Combine(Root, "launcher.log")));
                // A second run against the same server must download nothing.
                Assert.Equal(0, Program.Main(Args(server, server.PublicKeyFile)));
                Assert.Contains("проверено 3, скачано 0", Bench.Read(Path.Combine(Root, "launcher.log")));
            }
        }

        [Fact]
        public void UpdateOnly_RefusesForeignSignatureOrDeadServerAndTouchesNothing()
        {
            Bench.Put(Srv, "lib/client.swf", "подменённый");
            string client = Bench.Put(Root, "lib/client.swf", "свой");
            // A freshly generated 2048-bit RSA public key that the server never signed with.
            // Verification against it must fail with exit code 2.
            string foreign = Bench.Put(_dir, "foreign.xml", new RSACryptoServiceProvider(2048).ToXmlString(false));
            using (var server = new UpdateServer(Srv, 0, Keys))
            {
                Assert.Equal(2, Program.Main(Args(server, foreign)));
                string[] dead = Args(server, server.PublicKeyFile);
                // Bench.FreePort supplies the port for an unreachable base, which ends in exit
                // code 3.
                dead[4] = "http://127.0.0.1:" + Bench.FreePort() + "/";
                Assert.Equal(3, Program.Main(dead));
            }
            Assert.Equal("свой", File.ReadAllText(client));
            // After both failures, lib still holds only the original client.swf, unchanged, with
            // no extra files left behind.
            Assert.Equal(new[] { client }, Directory.GetFiles(Path.Combine(Root, "lib")));
        }

        [Fact]
        public void UpdateOnly_SwapsInNewLauncherAndNextStartRemovesOld()
        {
            string exe = Bench.Launcher(_dir);
            // Three bytes are appended so the served launcher differs from the running one.
            byte[] fresh = File.ReadAllBytes(exe).Concat(new byte[] { 1, 2, 3 }).ToArray();
            Directory.CreateDirectory(Srv);
            File.WriteAllBytes(Path.Combine(Srv, "DestinyOnline.exe"), fresh);
            Directory.CreateDirectory(Root);
            using (var server = new UpdateServer(Srv, 0, Keys))
            {
                string args = "--update-only --root \"" + Root + "\" --base " + server.Base + " --pubkey \"" + server.PublicKeyFile + "\"";
                // The update replaces the executable in place and keeps the previous one as
                // ".old". The new launcher is not copied into Root.
                Assert.Equal(0, Bench.Mono(exe, args));
                Assert.Equal(fresh, File.ReadAllBytes(exe));
                Assert.True(File.Exists(exe + ".old"));
                Assert.False(File.Exists(Path.Combine(Root, "DestinyOnline.exe")));
                // The second start deletes ".old". Its log rotates the first run's log, so
                // "лаунчер обновлён" is found only in launcher.log.1.
                Assert.Equal(0, Bench.Mono(exe, args));
                Assert.False(File.Exists(exe + ".old"));
            }
            string log = Path.Combine(Root, "launcher.log");
            Assert.Contains("лаунчер обновлён", Bench.Read(log + ".1"));
            Assert.DoesNotContain("лаунчер обновлён", Bench.Read(log));
        }

        [Fact]
        public void Splash_ReachesReadyWithTheUpdate()
        {
            Bench.Put(Srv, "lib/client.swf", "клиент");
            Directory.CreateDirectory(Root);
            Log.Open(Path.Combine(Root, "launcher.log"));
            using (var server = new UpdateServer(Srv, 0, Keys))
            using (var splash = new UpdateForm(Options.Parse(new[] { "--root", Root, "--base", server.Base.ToString(), "--pubkey", server.PublicKeyFile })))
            {
                // Application.Run blocks until the splash closes itself. Outcome and Result are
                // read afterwards.
                Application.Run(splash);
                Assert.Equal(UpdateOutcome.Ready, splash.Outcome);
                Assert.Equal(1, splash.Result.Downloaded);
            }
            Log.Close();
        }

        [Fact]
        public void KeepServerList_LeavesTheTunnelsFileAlone()
        {
            Bench.Put(Srv, "lib/config/server_list.xml", "<list>сервер</list>");
            string list = Bench.Put(Root, "lib/config/server_list.xml", "<list>туннель</list>");
            using (var server = new UpdateServer(Srv, 0, Keys))
            {
                // KeepServerList is toggled on the same Updater between runs. While it is true,
                // the differing server_list.xml is neither counted nor overwritten.
                var up = new Updater(server.Base, Root, SigningKey.Load(server.PublicKeyFile)) { KeepServerList = true };
                Assert.Equal(0, up.Run().Downloaded);
                Assert.Equal("<list>туннель</list>", File.ReadAllText(list));
                up.KeepServerList = false;
                Assert.Equal(1, up.Run().Downloaded);
                Assert.Equal("<list>сервер</list>", File.ReadAllText(list));
            }
        }
    }
}
