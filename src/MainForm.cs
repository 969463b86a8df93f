/*
 * Main launcher window: a borderless, skinned form that hosts the Flash client under a title bar
 * and toolbar, optionally runs the tunnel, and carries out shell actions bound to toolbar buttons
 * and hotkeys. The constructor starts the tunnel and writes the server list first, then builds the
 * controls, maps each action to a key read from Settings.ini and applies the window mode. The
 * movie itself is loaded only in OnShown. Every button, hotkey and title-bar button goes through
 * Run. Reload and EmergencyExit go through Wait, which delays them on a one-second timer while the
 * tunnel reports the hero in the world, and cancels them on a second press. Reload either reloads
 * the movie or reruns the updater on a background thread and marshals back with BeginInvoke. A
 * self-update ends with RestartRequested set and the window closed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Destiny.Launcher
{
    /// <summary>Главное окно: скин, Flash-поверхность с клиентом игры, туннель и действия оболочки.</summary>
    public sealed class MainForm : Form
    {
        /// <summary>
        /// WndProc relies on the Win32 hit-test codes being consecutive: HTLEFT+1 is HTRIGHT,
        /// HTTOP+1 and +2 are the top corners, and HTBOTTOM+1 and +2 are the bottom corners (16 and
        /// 17).
        /// </summary>
        private const int WM_NCHITTEST = 0x84, HTLEFT = 10, HTTOP = 12, HTBOTTOM = 15;
        public static readonly IntPtr HWND_BROADCAST = (IntPtr)0xFFFF;
        /// <summary>
        /// RegisterWindowMessageW gives the same id to every process that registers the same name.
        /// Another process can therefore post a message that WndProc recognises and answers with
        /// BringBack.
        /// </summary>
        public static readonly int ShowExistingMessage = RegisterWindowMessageW(LauncherInfo.MutexName);

        [DllImport("user32.dll")]
        public static extern bool PostMessage(IntPtr h, int msg, IntPtr w, IntPtr l);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr h);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegisterWindowMessageW(string name);

        // кнопки тулбара по порядку, их подписи и клавиши по умолчанию (Settings.ini → [ShellHotKeys])
        private static readonly ShellAction[] Actions =
        {
            ShellAction.Options, ShellAction.Reload, ShellAction.Screenshot,
            ShellAction.Maximize, ShellAction.Tray, ShellAction.EmergencyExit
        };
        /// <summary>
        /// Captions and DefaultKeys are parallel to Actions by index, so all three must keep the
        /// same length and order. The constructor loop, ShowLeft and StopWait all find a caption
        /// through the action's index in Actions.
        /// </summary>
        private static readonly string[] Captions = { "Настройки", "Перезапуск", "Снимок", "Развернуть", "В трей", "Выход" };
        /// <summary>
        /// Keys.Alt | Keys.Q is a combined value, matching the keyData that ProcessCmdKey receives
        /// for Alt+Q.
        /// </summary>
        private static readonly Keys[] DefaultKeys = { Keys.F1, Keys.F5, Keys.F9, Keys.F11, Keys.Alt | Keys.Q, Keys.F12 };

        private readonly Options _opt;
        private readonly UpdateResult _update;
        private readonly IniFile _settings;
        private readonly SkinTitleBar _title;
        private readonly SkinToolBar _tools;
        private readonly FlashPlayer _flash;
        private readonly NotifyIcon _tray;
        private readonly Tunnel _tunnel;
        /// <summary>
        /// Keyed by the full keyData, modifiers included. If two actions read the same key, the
        /// later one in Actions wins, because the loop overwrites the entry.
        /// </summary>
        private readonly Dictionary<Keys, ShellAction> _keys = new Dictionary<Keys, ShellAction>();
        /// <summary>
        /// Ticks on the UI thread once a second while an action is delayed. _waiting and _left hold
        /// that action and the seconds still to go.
        /// </summary>
        private readonly System.Windows.Forms.Timer _wait = new System.Windows.Forms.Timer { Interval = 1000 };
        private ShellAction _waiting;
        private int _left;
        /// <summary>
        /// Set only by Exit, so that OnFormClosing lets that close through instead of turning it
        /// into another delayed EmergencyExit.
        /// </summary>
        private bool _exiting;

        /// <summary>
        /// Set just before the window closes itself after a reload whose update replaced the
        /// launcher.
        /// </summary>
        public bool RestartRequested { get; private set; }

        public MainForm(Options opt, UpdateResult update)
        {
            _opt = opt;
            _update = update;
            _settings = new IniFile(Path.Combine(opt.Root, "Settings.ini"));
            // With NoTunnel, _tunnel stays null, and Wait then treats the hero as never in the
            // world.
            if (!opt.NoTunnel)
            {
                // туннель и server_list.xml — до загрузки клиента
                _tunnel = new Tunnel(opt.Tunnel);
                _tunnel.Start();
                _tunnel.WriteServerList(opt.Root);
            }

            // The build suffix is added only for a non-null update with a non-empty Build. A null
            // update gives the plain "Destiny Online", which the first test checks.
            Text = "Destiny Online" + (update != null && !string.IsNullOrEmpty(update.Build) ? " — сборка " + update.Build : "");
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1024, 720);
            // The left, right and bottom edges keep Skin.Border free for the painted frame and for
            // the resize hit-test in WndProc. The top gets no padding.
            Padding = new Padding(Skin.Border, 0, Skin.Border, Skin.Border);
            BackColor = Skin.Back;
            Font = Skin.Font;
            // ResizeRedraw makes the frame drawn in OnPaint repaint on every resize, not just in
            // newly exposed areas.
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
            var icon = Path.Combine(opt.Root, "destinyicon.ico");
            try
            {
                // Falls back to the executable's own icon. Any failure while loading leaves the
                // default form icon.
                if (File.Exists(icon)) Icon = new Icon(icon);
                else Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch { }

            // The Fill control is added first, so WinForms docks it last and it takes only the
            // space left by the other docked controls.
            _flash = new FlashPlayer { Dock = DockStyle.Fill };
            // The Flash events are only logged. Tests wait for the "Flash: состояние 4" line to
            // know the client has loaded.
            _flash.ReadyStateChange += s => Log.Write("Flash: состояние " + s);
            _flash.Progress += p => Log.Write("Flash: загружено " + p + "%");
            _flash.FSCommand += (c, a) => Log.Write("Flash: FSCommand " + c + " " + a);
            _flash.FlashCall += r => Log.Write("Flash: FlashCall " + r);
            _tools = new SkinToolBar();
            _title = new SkinTitleBar(this);
            _title.MinimizeClicked += () => WindowState = FormWindowState.Minimized;
            _title.MaximizeClicked += () => Run(ShellAction.Maximize);
            // The close button goes through EmergencyExit, so it waits like F12 while the hero is
            // in the world.
            _title.CloseClicked += () => Run(ShellAction.EmergencyExit);
            Controls.Add(_flash);
            Controls.Add(_tools);
            Controls.Add(_title);

            for (int i = 0; i < Actions.Length; i++)
            {
                // Copying into a loop-local gives each lambda its own action. Capturing i instead
                // would see i == 6 after the loop and index past the end of Actions.
                ShellAction a = Actions[i];
                _tools.Add(Captions[i], () => Run(a));
                _keys[ReadKey(a, DefaultKeys[i])] = a;
            }
            _tray = new NotifyIcon { Text = "Destiny Online" };
            _tray.Click += (s, e) => BringBack();
            _wait.Tick += (s, e) => Tick();

            ShellMode mode;
            // Trimmed and parsed ignoring case. For example, "fullscreen" gives FullScreen, while
            // a missing or unknown value such as "big" falls back to Maximized.
            if (!Enum.TryParse(_settings.Get("Shell", "Mode", "Maximized").Trim(), true, out mode)) mode = ShellMode.Maximized;
            Log.Write("Окно: режим " + mode);
            // FullScreen also hides the bars and drops the frame padding, and it is maximized too.
            // Only Window leaves the form in the normal state.
            if (mode == ShellMode.FullScreen)
            {
                _title.Visible = _tools.Visible = false;
                Padding = Padding.Empty;
            }
            if (mode != ShellMode.Window) WindowState = FormWindowState.Maximized;
        }

        private string ShotsFolder { get { return Path.Combine(_opt.Root, "Screenshots"); } }

        // клавиша из Settings.ini; пустая или непонятная — по умолчанию
        private Keys ReadKey(ShellAction a, Keys def)
        {
            // The ini key is the action's enum name, as in Screenshot=F8 under [ShellHotKeys].
            string s = _settings.Get("ShellHotKeys", a.ToString(), "").Trim();
            if (s.Length == 0) return def;
            // "F8" converts to Keys.F8. Text the converter rejects, such as "чепуха" in the tests,
            // throws and keeps the default.
            try { return (Keys)new KeysConverter().ConvertFromInvariantString(s); }
            catch (Exception)
            {
                Log.Write("Settings.ini: клавиша " + a + "=" + s + " не понята, остаётся " + def);
                return def;
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The movie is loaded only once the form is shown, so the player control has been
            // created by then.
            LoadMovie();
        }

        private void LoadMovie()
        {
            string movie = Path.Combine(_opt.Root, "lib", "client.swf");
            Log.Write("Клиент: " + movie);
            _flash.LoadMovie(movie);
        }

        private void Run(ShellAction a)
        {
            Log.Write("Действие: " + a);
            switch (a)
            {
                case ShellAction.Options:
                    // ShowDialog is modal and blocks here until the dialog closes. The dialog gets
                    // the same IniFile and the screenshot folder.
                    using (var f = new OptionsForm(_settings, ShotsFolder)) f.ShowDialog(this);
                    break;
                case ShellAction.Screenshot:
                    Screenshot();
                    break;
                case ShellAction.Maximize:
                    WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
                    break;
                case ShellAction.Tray:
                    // The tray icon borrows the window icon. Clicking it calls BringBack, which
                    // hides it again.
                    _tray.Icon = Icon;
                    _tray.Visible = true;
                    Hide();
                    break;
                case ShellAction.Reload:
                case ShellAction.EmergencyExit:
                    Wait(a);
                    break;
            }
        }

        // пока герой в мире: выход через 10 с, перезагрузка через 5 с; повторное нажатие отменяет
        private void Wait(ShellAction a)
        {
            // A second press of the same action cancels it. A different action first cancels
            // whatever is pending. For example, F12 while a reload is counting down stops the
            // reload and starts a 10-second exit.
            if (_waiting == a)
            {
                Log.Write("Отменено: " + a);
                StopWait();
                return;
            }
            StopWait();
            // With no tunnel, or when the hero is not in the world, the action runs at once.
            if (_tunnel == null || !_tunnel.InWorld)
            {
                Do(a);
                return;
            }
            _waiting = a;
            _left = a == ShellAction.EmergencyExit ? 10 : 5;
            Log.Write("Герой в мире — " + a + " через " + _left + " с");
            ShowLeft();
            _wait.Start();
        }

        private void Tick()
        {
            // With _left = 5, the first four ticks show 4, 3, 2 and 1, and the fifth reaches 0 and
            // acts. The action therefore runs about five seconds after the press.
            if (--_left > 0)
            {
                ShowLeft();
                return;
            }
            // The action is read before StopWait, which resets _waiting.
            ShellAction a = _waiting;
            StopWait();
            Do(a);
        }

        private void ShowLeft()
        {
            // _waiting is only ever Reload or EmergencyExit here, and both are in Actions, so the
            // index is valid.
            int i = Array.IndexOf(Actions, _waiting);
            _tools.SetText(i, Captions[i] + " через " + _left + " с (отмена)");
        }

        private void StopWait()
        {
            // Does nothing when nothing is pending. Otherwise it stops the timer and restores the
            // button's original caption.
            if (_waiting == ShellAction.None) return;
            _wait.Stop();
            int i = Array.IndexOf(Actions, _waiting);
            _tools.SetText(i, Captions[i]);
            _waiting = ShellAction.None;
        }

        private void Do(ShellAction a)
        {
            // Only Reload and EmergencyExit reach Do, so anything other than EmergencyExit means a
            // reload.
            if (a == ShellAction.EmergencyExit) Exit();
            else Reload();
        }

        private void Exit()
        {
            Log.Write("Выход из игры");
            // The flag is set before Close so that OnFormClosing does not cancel this close.
            _exiting = true;
            Close();
        }

        // перезапуск клиента; если при старте было обновление — сначала снова обновиться
        private void Reload()
        {
            // A null update means none was passed at startup, so the movie is reloaded directly
            // without contacting the server.
            if (_update == null)
            {
                LoadMovie();
                return;
            }
            // The updater runs on a background thread so the UI stays responsive. Its result is
            // handed back to the UI thread through BeginInvoke.
            new Thread(() =>
            {
                // If the updater throws, result stays null and the existing client files are
                // loaded again.
                UpdateResult result = null;
                try
                {
                    var updater = new Updater(_opt.Base, _opt.Root, SigningKey.Load(_opt.PublicKeyFile)) { KeepServerList = !_opt.NoTunnel };
                    result = updater.Run();
                    Log.Write("Обновление: проверено " + result.Checked + ", скачано " + result.Downloaded + ", сборка " + result.Build);
                }
                catch (Exception e)
                {
                    Log.Write("ОШИБКА ОБНОВЛЕНИЯ: " + e.Message);
                }
                try
                {
                    // BeginInvoke throws InvalidOperationException when the window handle no
                    // longer exists, for example after the window was closed meanwhile. That case
                    // is caught below and the result is dropped.
                    BeginInvoke(new Action(() =>
                    {
                        // After a self-update, the form closes through Exit without waiting and
                        // leaves RestartRequested set.
                        if (result == null || !result.SelfUpdated) LoadMovie();
                        else
                        {
                            RestartRequested = true;
                            Exit();
                        }
                    }));
                }
                catch (InvalidOperationException) { }
            }) { IsBackground = true }.Start();
        }

        private void Screenshot()
        {
            try
            {
                Directory.CreateDirectory(ShotsFolder);
                string file = Path.Combine(ShotsFolder, DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".png");
                // Bounds is the whole window in screen coordinates. CopyFromScreen copies whatever
                // is currently drawn in that rectangle.
                Rectangle r = Bounds;
                using (var bmp = new Bitmap(r.Width, r.Height))
                {
                    using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(r.Location, Point.Empty, r.Size);
                    bmp.Save(file, ImageFormat.Png);
                }
                Log.Write("Снимок: " + file);
            }
            catch (Exception e)
            {
                // Failures, such as an unwritable folder, are only logged.
                Log.Write("Снимок не удался: " + e.Message);
            }
        }

        private void BringBack()
        {
            _tray.Visible = false;
            Show();
            // Restores a minimized window before activating it, so it does not stay iconic after
            // Show.
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
            SetForegroundWindow(Handle);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            ShellAction a;
            // ProcessCmdKey runs before the focused control handles the key, so hotkeys work while
            // the Flash control has focus. Returning true consumes the key.
            if (_keys.TryGetValue(keyData, out a))
            {
                Run(a);
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Skin.DrawNine(e.Graphics, ClientRectangle, Skin.FrameSrc, Skin.FrameFix);
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == ShowExistingMessage)
            {
                // The message is always consumed. Errors while restoring the window are ignored.
                try { BringBack(); }
                catch { }
                return;
            }
            // The edge resize is offered only in the normal state, not when maximized or
            // minimized.
            if (m.Msg == WM_NCHITTEST && WindowState == FormWindowState.Normal)
            {
                // края рамки — изменение размера окна без системной рамки
                Point p = PointToClient(new Point((short)(long)m.LParam, (short)((long)m.LParam >> 16)));
                bool left = p.X < Skin.Border, right = p.X >= ClientSize.Width - Skin.Border;
                // For example, a point within Skin.Border of both the top and left edges starts at
                // HTTOP (12) and becomes 13, the top-left corner. Bottom and right give 15 + 2 =
                // 17, and right alone gives HTLEFT + 1 = 11.
                int hit = p.Y < Skin.Border ? HTTOP : p.Y >= ClientSize.Height - Skin.Border ? HTBOTTOM : 0;
                if (left) hit = hit == 0 ? HTLEFT : hit + 1;
                else if (right) hit = hit == 0 ? HTLEFT + 1 : hit + 2;
                // Returning a border code lets Windows resize the borderless window. Points inside
                // the frame fall through to the default handling.
                if (hit != 0)
                {
                    m.Result = (IntPtr)hit;
                    return;
                }
            }
            base.WndProc(ref m);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Alt+F4 — тот же «выход», с ожиданием, пока герой в мире
            if (!_exiting && e.CloseReason == CloseReason.UserClosing)
            {
                // The close is cancelled, and EmergencyExit is queued rather than run here, so
                // Exit's own Close is not called from inside this handler. Other close reasons,
                // such as Application.Exit, close immediately.
                e.Cancel = true;
                BeginInvoke(new Action(() => Run(ShellAction.EmergencyExit)));
                return;
            }
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Releases the timer, removes the tray icon and stops the tunnel when the window goes
            // away, however it was closed.
            _wait.Dispose();
            _tray.Dispose();
            if (_tunnel != null) _tunnel.Dispose();
            base.OnFormClosed(e);
        }
    }
}
