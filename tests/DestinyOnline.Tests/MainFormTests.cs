/*
 * xUnit tests that build MainForm from parsed command-line options, show it on the test thread and
 * drive it with simulated key presses and window messages. Results are checked through the log
 * file, the Screenshots folder and the form's controls. Each test gets a fresh root with a
 * placeholder lib/client.swf, and the log is opened there for the test's lifetime. Open returns
 * only after the log shows Flash ready state 4 once. Tunnel tests use TlsEcho and TunnelTests
 * helpers. Reload tests run an UpdateServer whose folder replaces the client or the launcher
 * itself.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace Destiny.Launcher.Tests
{
    /// <summary>Главное окно, как его создаёт Program: клавиши, режимы, трей, ожидания, перезапуск клиента.</summary>
    public class MainFormTests : IDisposable
    {
        private readonly string _root = Bench.Dir();
        private readonly string _log;

        public MainFormTests()
        {
            Bench.Put(_root, "lib/client.swf", "клиент");
            _log = Path.Combine(_root, "launcher.log");
            Log.Open(_log);
        }

        public void Dispose()
        {
            Log.Close();
        }

        private int Count(string text)
        {
            // Matches literally. Escape is needed because texts such as paths contain regex
            // characters like '.'.
            return Regex.Matches(Bench.Read(_log), Regex.Escape(text)).Count;
        }

        private MainForm Open(UpdateResult update, params string[] args)
        {
            // The test's own arguments follow "--root <root>".
            var f = new MainForm(Options.Parse(new[] { "--root", _root }.Concat(args).ToArray()), update);
            f.Show();
            // Exactly one match is expected, because each test writes to a fresh log.
            Assert.True(Bench.Until(() => Count("Flash: состояние 4") == 1));
            return f;
        }

        private string[] Shots()
        {
            string dir = Path.Combine(_root, "Screenshots");
            // Gives an empty list when no screenshot has created the folder yet.
            return Directory.Exists(dir) ? Directory.GetFiles(dir, "*.png") : new string[0];
        }

        [Fact]
        public void Opens_SkinnedWithTunnelAndClient_F9TakesScreenshot()
        {
            using (var tls = new TlsEcho())
            using (var f = Open(null, "--tunnel", tls.Spec, "--tls-pin", tls.Pin))
            {
                // No update was passed, so the title carries no build suffix.
                Assert.Equal("Destiny Online", f.Text);
                Assert.True(f.Controls.OfType<SkinTitleBar>().Single().Visible);
                Assert.True(f.Controls.OfType<SkinToolBar>().Single().Visible);
                Assert.Single(f.Controls.OfType<FlashPlayer>());
                Assert.Equal(1, Count("Клиент: " + Path.Combine(_root, "lib", "client.swf")));
                TunnelTests.Talk(TunnelTests.LocalPorts(_root)[2], new byte[] { 7 }).Dispose();
                // F9 is the default Screenshot key, so exactly one PNG is expected.
                Bench.Key(f, Keys.F9);
                Assert.Single(Shots());
            }
        }

        [Fact]
        public void SettingsIni_SetsModeAndHotkeys()
        {
            // FullScreen hides the bars. Screenshot moves to F8. The unparsable Reload value keeps
            // the default F5.
            Bench.Put(_root, "Settings.ini", "[Shell]\r\nMode=FullScreen\r\n[ShellHotKeys]\r\nScreenshot=F8\r\nReload=чепуха\r\n");
            using (var f = Open(null, "--no-tunnel"))
            {
                Assert.False(f.Controls.OfType<SkinTitleBar>().Single().Visible);
                // F9 is no longer mapped to anything, so it takes no screenshot.
                Bench.Key(f, Keys.F9);
                Assert.Empty(Shots());
                Bench.Key(f, Keys.F8);
                Assert.Single(Shots());
                Bench.Key(f, Keys.F5); // непонятная клавиша — остаётся F5, без обновления клиент грузится сразу
                // Two client loads: one from OnShown and one from the reload, which with a null
                // update reloads the movie directly.
                Assert.Equal(2, Count("Клиент:"));
            }
        }

        [Fact]
        public void Tray_HidesAndSecondStartMessageBringsBack()
        {
            Bench.Put(_root, "Settings.ini", "[ShellHotKeys]\r\nTray=F7\r\n");
            using (var f = Open(null, "--no-tunnel"))
            {
                Bench.Key(f, Keys.F7);
                Assert.False(f.Visible);
                var m = Message.Create(f.Handle, MainForm.ShowExistingMessage, IntPtr.Zero, IntPtr.Zero);
                // WndProc is protected, so it is invoked by reflection with the registered
                // message, just as a message from another launcher would arrive.
                typeof(MainForm).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(f, new object[] { m });
                Assert.True(f.Visible);
            }
        }

        [Fact]
        public void F1_OpensOptionsDialog()
        {
            using (var f = Open(null, "--no-tunnel"))
            using (var t = new Timer { Interval = 200 })
            {
                bool seen = false;
                // ShowDialog blocks inside Bench.Key with its own message loop. This timer fires
                // inside that loop, finds the dialog and closes it, which lets Key return with
                // seen already true.
                t.Tick += (s, e) =>
                {
                    foreach (var o in Application.OpenForms.OfType<OptionsForm>().ToList())
                    {
                        seen = true;
                        o.Close();
                    }
                };
                t.Start();
                Bench.Key(f, Keys.F1);
                Assert.True(seen);
            }
        }

        [Fact]
        public void ExitAndReload_WaitWhileInWorld()
        {
            using (var tls = new TlsEcho())
            {
                // Not in a using: the final F12 closes and disposes the form.
                var f = Open(null, "--tunnel", tls.Spec, "--tls-pin", tls.Pin);
                using (TunnelTests.Talk(TunnelTests.LocalPorts(_root)[2], TunnelTests.World))
                {
                    Assert.True(Bench.Until(() => f.Visible && Count("герой вошёл в мир") == 1));
                    // While the hero is in the world, F12 starts a 10-second wait, so the window
                    // must still be open after 1.5 seconds.
                    Bench.Key(f, Keys.F12);
                    Bench.Until(() => f.IsDisposed, 1500);
                    Assert.False(f.IsDisposed);
                    // A second F12 cancels the pending exit.
                    Bench.Key(f, Keys.F12);
                    Assert.Equal(1, Count("Отменено: EmergencyExit"));
                    // F5 starts a 5-second wait, so right after the press the client has still
                    // loaded only once, and a second load must appear within 8 seconds.
                    Bench.Key(f, Keys.F5);
                    Assert.Equal(1, Count("Клиент:"));
                    Assert.True(Bench.Until(() => Count("Клиент:") == 2, 8000));
                }
                // Once the Talk connection is disposed, the hero leaves the world and F12 acts at
                // once. Close on the shown form disposes it before Key returns.
                Assert.True(Bench.Until(() => Count("герой вышел из мира") == 1));
                Bench.Key(f, Keys.F12);
                Assert.True(f.IsDisposed);
            }
        }

        [Fact]
        public void Reload_UpdatesGameFilesThenLoadsClientAgain()
        {
            // The served folder sits in a fresh temporary directory, and the signing keys go
            // beside it in keys.
            string srv = Path.Combine(Bench.Dir(), "srv");
            Bench.Put(srv, "lib/client.swf", "новый клиент");
            using (var server = new UpdateServer(srv, 0, Path.Combine(srv, "..", "keys")))
            using (var f = Open(new UpdateResult(), "--no-tunnel", "--base", server.Base.ToString(), "--pubkey", server.PublicKeyFile))
            {
                Bench.Key(f, Keys.F5);
                Assert.True(Bench.Until(() => Count("Клиент:") == 2));
                // The updater replaced the local client with the server's copy before the movie
                // was loaded again.
                Assert.Equal("новый клиент", File.ReadAllText(Path.Combine(_root, "lib", "client.swf")));
                Assert.False(f.RestartRequested);
            }
        }

        [Fact]
        public void Reload_WithNewLauncherOnServerAsksForRestart()
        {
            string self = SelfUpdate.SelfPath, srv = Path.Combine(Bench.Dir(), "srv");
            Directory.CreateDirectory(srv);
            // The server's launcher is the test's own exe with one extra byte appended, so the two
            // files differ.
            File.WriteAllBytes(Path.Combine(srv, "DestinyOnline.exe"), File.ReadAllBytes(self).Concat(new byte[] { 1 }).ToArray());
            try
            {
                using (var server = new UpdateServer(srv, 0, Path.Combine(srv, "..", "keys")))
                {
                    var f = Open(new UpdateResult(), "--no-tunnel", "--base", server.Base.ToString(), "--pubkey", server.PublicKeyFile);
                    Bench.Key(f, Keys.F5);
                    // After the self-update, the window closes itself with RestartRequested set.
                    Assert.True(Bench.Until(() => f.IsDisposed));
                    Assert.True(f.RestartRequested);
                }
            }
            finally
            {
                // вернуть на место exe, который тесты загрузили
                if (File.Exists(self + ".old"))
                {
                    // The renamed original is moved back over the exe written by the update.
                    File.Delete(self);
                    File.Move(self + ".old", self);
                }
            }
        }
    }
}
