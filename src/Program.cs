/*
 * The entry point parses the options, opens the log, and allows one running instance through a
 * named mutex. It then runs one of three modes: update-only, tunnel-only, or the windowed flow of
 * an update window followed by the main window. The exit code is 1 for bad arguments, 5 when
 * another instance holds the mutex, and 9 for an unhandled failure. Otherwise it is 0, or the
 * update's own code in update-only mode. When a restart is requested, the launcher starts its own
 * executable again with the original arguments, after the mutex is gone.
 */
using System;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Destiny.Launcher
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            Options opt;
            try { opt = Options.Parse(args); }
            catch (Exception ex)
            {
                // The headless modes are detected from the raw args because parsing failed and opt
                // does not exist. In those modes no dialog is shown.
                if (Array.IndexOf(args, "--update-only") < 0 && Array.IndexOf(args, "--tunnel-only") < 0)
                    MessageBox.Show(ex.Message, "Destiny Online",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
            Log.Open(opt.LogFile);
            Log.Write("Лаунчер " + LauncherInfo.Version + ", папка " + opt.Root + ", обновление " + opt.Base);

            // включить TLS 1.2, если протокол задан явно и TLS 1.2 в нём нет
            System.Net.SecurityProtocolType sp = System.Net.ServicePointManager.SecurityProtocol;
            // A value of 0 means the system default and is left alone. Otherwise TLS 1.2 is added
            // to the existing flags rather than replacing them.
            if (sp != 0 && (sp & System.Net.SecurityProtocolType.Tls12) == 0)
                System.Net.ServicePointManager.SecurityProtocol = sp | System.Net.SecurityProtocolType.Tls12;

            bool restart = false;
            int code;
            bool createdNew;
            using (Mutex single = new Mutex(true, LauncherInfo.MutexName, out createdNew))
            {
                if (!createdNew)
                {
                    // второй запуск — показать окно уже работающего лаунчера
                    Log.Write("Уже запущен (мьютекс «" + LauncherInfo.MutexName + "») — выношу вперёд работающее окно");
                    Log.Close();
                    // Headless modes skip the broadcast and only report exit code 5.
                    if (!opt.UpdateOnly && !opt.TunnelOnly)
                        MainForm.PostMessage(MainForm.HWND_BROADCAST, MainForm.ShowExistingMessage,
                            IntPtr.Zero, IntPtr.Zero);
                    return 5;
                }
                SelfUpdate.CleanupOld();

                try
                {
                    if (opt.UpdateOnly)
                        code = RunUpdateOnly(opt);
                    else if (opt.TunnelOnly)
                        code = RunTunnelOnly(opt);
                    else
                    {
                        // обычный запуск: сначала окно обновления, затем главное окно
                        Application.EnableVisualStyles();
                        Application.SetCompatibleTextRenderingDefault(false);
                        UpdateResult checkedUpdate = null;
                        bool startGame = true;
                        if (!opt.NoUpdate)
                        {
                            using (var upd = new UpdateForm(opt))
                            {
                                Application.Run(upd);
                                checkedUpdate = upd.Result;
                                // A self-update skips the main window and schedules a restart.
                                // Cancelled or Failed ends the run without the main window, yet
                                // the code is still 0. Any other outcome goes on to the main
                                // window together with the update result.
                                if (upd.Outcome == UpdateOutcome.SelfUpdated) { restart = true; startGame = false; }
                                else if (upd.Outcome == UpdateOutcome.Cancelled
                                         || upd.Outcome == UpdateOutcome.Failed) startGame = false;
                            }
                        }
                        if (startGame)
                        {
                            var main = new MainForm(opt, checkedUpdate);
                            Application.Run(main);
                            restart = main.RestartRequested;
                        }
                        code = 0;
                    }
                }
                catch (Exception ex)
                {
                    Log.Write("Сбой: " + ex);
                    if (!opt.UpdateOnly && !opt.TunnelOnly)
                        MessageBox.Show("Ошибка лаунчера: " + ex.Message, "Destiny Online",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                    code = 9;
                }
                // The mutex is released, and disposed at the end of the using block, before the
                // restart below. Without this, the new process would find the mutex taken and exit
                // with 5.
                single.ReleaseMutex();
            }

            if (restart)
            {
                Log.Write("Лаунчер обновлён — перезапуск");
                try { System.Diagnostics.Process.Start(SelfUpdate.SelfPath, QuoteArgs(args)); }
                catch (Exception ex) { Log.Write("Перезапуск не удался: " + ex.Message); }
            }
            Log.Close();
            return code;
        }

        /// <summary>Цитирование аргументов для CommandLineToArgvW (для перезапуска после самообновления).</summary>
        private static string QuoteArgs(string[] args)
        {
            // Each argument is wrapped in quotes, and backslashes are counted, because under
            // CommandLineToArgvW rules they are literal unless a quote follows them. For example,
            // a\"b becomes "a\\\"b": the one backslash is doubled, plus one more escapes the
            // quote. Likewise C:\dir\ becomes "C:\dir\\", so its final backslash cannot escape the
            // closing quote.
            var sb = new StringBuilder();
            foreach (string a in args)
            {
                if (sb.Length > 0) sb.Append(' ');
                sb.Append('"');
                int slash = 0;
                foreach (char c in a)
                {
                    if (c == '\\') slash++;
                    else if (c == '"')
                    {
                        sb.Append('\\', slash * 2 + 1).Append('"');
                        slash = 0;
                    }
                    else
                    {
                        sb.Append('\\', slash).Append(c);
                        slash = 0;
                    }
                }
                sb.Append('\\', slash * 2).Append('"');
            }
            return sb.ToString();
        }

        private static int RunTunnelOnly(Options opt)
        {
            var tunnel = new Tunnel(opt.Tunnel);
            tunnel.Start();
            tunnel.WriteServerList(opt.Root);
            Log.Write("Туннель готов (только туннель)");
            // процесс живёт, пока его не завершат
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        private static int RunUpdateOnly(Options opt)
        {
            var up = new Updater(opt.Base, opt.Root, SigningKey.Load(opt.PublicKeyFile));
            up.Progress += (text, done, total) =>
                Log.Write(text + (total > 0 ? " (" + done + "/" + total + ")" : ""));
            try
            {
                var res = up.Run();
                Log.Write("Готово: проверено " + res.Checked + ", скачано " + res.Downloaded +
                          (res.SelfUpdated ? ", лаунчер обновлён" : ""));
                return 0;
            }
            catch (UpdateException ex)
            {
                Log.Write("ОШИБКА ОБНОВЛЕНИЯ: " + ex.Message);
                return ex.ExitCode;
            }
        }
    }
}
