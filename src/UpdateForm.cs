/*
 * Shows a borderless splash that runs the updater on a background thread and draws its progress
 * over a skin bitmap. OnShown starts the run; Updater progress events are posted to the UI thread,
 * where SetStatus turns status text prefixes into two display lines and a bar fraction. Finished
 * receives the result or error on the UI thread, sets Result and Outcome, may offer a retry
 * prompt, and closes the form. Minimize and close buttons are drawn from Skin.Sheet and driven by
 * the mouse handlers, and a press anywhere else drags the window. The caller reads Outcome once
 * the form has closed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Destiny.Launcher
{
    /// <summary>Заставка обновления: фон из скина, полоса прогресса, свои кнопки «свернуть» и «закрыть».</summary>
    public sealed class UpdateForm : Form
    {
        /// <summary>
        /// Progress bar baseline at y = 220 from x = 58 to x = 478, a track 420 px wide.
        /// </summary>
        private const int LineY = 220, LineX0 = 58, LineX1 = 478;
        /// <summary>
        /// Sending WM_NCLBUTTONDOWN with HTCAPTION makes Windows treat a press as one on a title
        /// bar and start its own window drag.
        /// </summary>
        private const int WM_NCLBUTTONDOWN = 0xA1, HTCAPTION = 2;
        /// <summary>
        /// Added in CreateParams so the borderless window can still be minimized and keep a system
        /// menu.
        /// </summary>
        private const int WS_MINIMIZEBOX = 0x20000, WS_SYSMENU = 0x80000;

        /// <summary>
        /// Button strips in Skin.Sheet are 87 px wide, three times the 29 px on-screen size,
        /// matching the 3 passed to Skin.State in DrawButton.
        /// </summary>
        private static readonly Rectangle CloseSrc = Rectangle.FromLTRB(354, 76, 441, 105);
        private static readonly Rectangle MinSrc = Rectangle.FromLTRB(354, 106, 441, 135);
        private static readonly Rectangle CloseAt = new Rectangle(495, 17, 29, 29);
        private static readonly Rectangle MinAt = new Rectangle(466, 17, 29, 29);
        /// <summary>
        /// Used both as BackColor and TransparencyKey, so every pixel painted in it is see-through.
        /// </summary>
        private static readonly Color Key = Color.Magenta;
        private static readonly Color TitleColor = Color.FromArgb(170, 32, 0);
        private static readonly Color StatusColor = Color.FromArgb(96, 80, 58);
        private static readonly Color LineColor = Color.FromArgb(153, 144, 148);
        private static readonly Color FillColor = Color.FromArgb(150, 40, 10);

        private readonly Options _opt;
        private readonly Bitmap _back;
        private readonly Font _titleFont = new Font("Tahoma", 13f, GraphicsUnit.Pixel);
        private readonly Font _statusFont = new Font("Tahoma", 11f, GraphicsUnit.Pixel);
        /// <summary>
        /// Taken when the form is constructed; Finished measures the minimum splash time from it.
        /// </summary>
        private readonly DateTime _shownAt = DateTime.Now;
        /// <summary>
        /// Bar fill fraction from 0 to 1.
        /// </summary>
        private double _part;
        private string _line1 = "Соединение с сервером обновлений...";
        private string _line2 = "";
        /// <summary>
        /// -1 for none, 0 for minimize, 1 for close, the same codes Hit returns; _hot is the
        /// hovered button and _down the pressed one.
        /// </summary>
        private int _hot = -1;
        private int _down = -1;

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);

        /// <summary>
        /// Stays at default(UpdateOutcome) until Finished or the close button sets it.
        /// </summary>
        public UpdateOutcome Outcome { get; private set; }
        public UpdateResult Result { get; private set; }

        public UpdateForm(Options opt)
        {
            _opt = opt;
            _back = Transparent(Skin.Splash);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            // The window takes its size from the skin bitmap.
            ClientSize = _back.Size;
            BackColor = Key;
            TransparencyKey = Key;
            DoubleBuffered = true;
            ShowInTaskbar = true;
            Text = "Destiny Online — обновление";
            var icon = Path.Combine(opt.Root, "destinyicon.ico");
            // A missing icon file falls back to the executable's icon; any failure leaves the
            // default icon.
            try
            {
                if (File.Exists(icon)) Icon = new Icon(icon);
                else Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch { }
        }

        // тёмный фон, связанный с краем картинки, заливаем цветом-ключом — он станет прозрачным
        private static Bitmap Transparent(Bitmap src)
        {
            // Redrawing into 32bpp ARGB first means SetPixel works even when the skin uses an
            // indexed format, which SetPixel does not support.
            var bmp = new Bitmap(src.Width, src.Height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp))
                g.DrawImage(src, new Rectangle(0, 0, src.Width, src.Height));
            int w = bmp.Width, h = bmp.Height;
            var seen = new bool[w * h];
            var stack = new Stack<int>();
            // Sum of channels under 60: (20, 20, 19) sums to 59 and is dark, (20, 20, 20) sums to
            // 60 and is not.
            Func<int, int, bool> dark = (x, y) =>
            {
                var c = bmp.GetPixel(x, y);
                return c.R + c.G + c.B < 60;
            };
            // Seeds every border pixel; corners are pushed twice, and the seen check drops the
            // repeats.
            for (int x = 0; x < w; x++) { stack.Push(x); stack.Push((h - 1) * w + x); }
            for (int y = 0; y < h; y++) { stack.Push(y * w); stack.Push(y * w + w - 1); }
            // Iterative flood fill with an explicit stack, so a large area cannot overflow the
            // call stack. Only dark pixels linked to the edge through 4-neighbours become Key;
            // dark areas fully enclosed by lighter pixels stay opaque.
            while (stack.Count > 0)
            {
                int i = stack.Pop();
                // Light pixels are marked too, so each index is tested once.
                if (seen[i]) continue;
                seen[i] = true;
                // Indices are y * w + x; with w = 536, index 1073 decodes to x = 1, y = 2.
                int x = i % w, y = i / w;
                if (!dark(x, y)) continue;
                bmp.SetPixel(x, y, Key);
                if (x > 0) stack.Push(i - 1);
                if (x < w - 1) stack.Push(i + 1);
                if (y > 0) stack.Push(i - w);
                if (y < h - 1) stack.Push(i + w);
            }
            return bmp;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Starting after OnShown means the window is on screen before the first status
            // arrives.
            StartUpdate();
        }

        /// <summary>
        /// Progress from the worker thread arrives here and is re-posted to the UI thread; once the
        /// form is disposed, calls are dropped.
        /// </summary>
        private void SetStatus(string text, int done, int total)
        {
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string, int, int>(SetStatus), text, done, total);
                return;
            }
            text = text ?? "";
            // Prefixes match the texts Updater.Run reports. Example: ("Загрузка lib/a.dll", 3, 10)
            // shows "Загрузка обновления: 3 из 10" over "lib/a.dll".
            if (text.StartsWith("Проверка обновлений"))
            {
                _line1 = "Соединение с сервером обновлений...";
                _line2 = "";
            }
            else if (text.StartsWith("Проверка файлов"))
            {
                _line1 = "Проверка файлов игры...";
                _line2 = total > 0 ? done + " из " + total : "";
            }
            else if (text.StartsWith("Загрузка "))
            {
                _line1 = "Загрузка обновления: " + done + " из " + total;
                _line2 = text.Substring("Загрузка ".Length);
            }
            else if (text.StartsWith("Обновление лаунчера"))
            {
                _line1 = "Обновление лаунчера...";
                _line2 = "";
            }
            else if (text.StartsWith("Готово"))
            {
                _line1 = "Обновление завершено.";
                _line2 = "Запуск игры...";
            }
            else
            {
                _line1 = text;
                _line2 = "";
            }
            // With a total the fraction is done / total capped at 1, so 3 of 10 gives 0.3 and a
            // 126 px fill. With no total, "Готово" fills the bar and any other text keeps the
            // previous fraction.
            _part = total > 0 ? Math.Min(1d, (double)done / total) : text.StartsWith("Готово") ? 1d : _part;
            // Repaints only the band holding the title, bar and status lines, y 190 to 260.
            Invalidate(new Rectangle(0, 190, ClientSize.Width, 70));
        }

        /// <summary>
        /// Also used by Retry; each run gets a fresh thread and a fresh Updater. The background
        /// thread does not keep the process alive if the app exits.
        /// </summary>
        private void StartUpdate()
        {
            SetStatus("Проверка обновлений…", 0, 0);
            new Thread(() =>
            {
                UpdateResult result = null;
                UpdateException error = null;
                try
                {
                    // A null key file makes SigningKey use the embedded key; the server list is
                    // kept unless the tunnel is disabled.
                    var updater = new Updater(_opt.Base, _opt.Root, SigningKey.Load(_opt.PublicKeyFile)) { KeepServerList = !_opt.NoTunnel };
                    updater.Progress += SetStatus;
                    result = updater.Run();
                    Log.Write("Обновление: проверено " + result.Checked + ", скачано " + result.Downloaded + ", сборка " + result.Build);
                }
                catch (UpdateException e)
                {
                    error = e;
                    Log.Write("ОШИБКА ОБНОВЛЕНИЯ: " + e.Message);
                }
                catch (Exception e)
                {
                    // Any other failure is wrapped with code 9 so Finished handles it like an
                    // update error.
                    error = new UpdateException(9, e.Message, e);
                    Log.Write("Сбой обновления: " + e);
                }
                // BeginInvoke throws InvalidOperationException once the form's handle is gone, as
                // after the player closed it; the result is then dropped.
                try { BeginInvoke(new Action(() => Finished(result, error))); }
                catch (InvalidOperationException) { }
            }) { IsBackground = true }.Start();
        }

        private void Finished(UpdateResult result, UpdateException error)
        {
            // A close pressed during the run already set Cancelled, so a late result is ignored.
            if (Outcome == UpdateOutcome.Cancelled) return;
            if (error == null)
            {
                Result = result;
                Outcome = result.SelfUpdated ? UpdateOutcome.SelfUpdated : UpdateOutcome.Ready;
                // заставка держится хотя бы секунду
                int left = 1000 - (int)(DateTime.Now - _shownAt).TotalMilliseconds;
                if (left > 0)
                {
                    // A Windows Forms timer ticks on the UI thread; it disposes itself on the
                    // first tick, so Close runs once.
                    var tm = new System.Windows.Forms.Timer { Interval = left };
                    tm.Tick += (s, e) => { tm.Dispose(); Close(); };
                    tm.Start();
                    return;
                }
                Close();
                return;
            }
            // Code 2 is what Updater throws for signature and file hash mismatches; every other
            // code gets the generic text.
            var text = error.ExitCode == 2
                ? "Обновление отклонено: подпись не сходится. Возможно, соединение кто-то подменяет. Файлы игры не тронуты.\n\n" + error.Message
                : "Не удалось обновить игру:\n" + error.Message;
            var answer = MessageBox.Show(this, text + "\n\n«Повтор» — ещё раз, «Пропустить» — играть на том, что есть.",
                "Destiny Online", MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Exclamation);
            // Retry starts a new run and leaves the form open; Ignore gives Skipped; any other
            // answer gives Cancelled.
            if (answer == DialogResult.Retry)
            {
                StartUpdate();
                return;
            }
            if (answer == DialogResult.Ignore)
            {
                Outcome = UpdateOutcome.Skipped;
                Close();
                return;
            }
            Outcome = UpdateOutcome.Cancelled;
            Close();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.DrawImageUnscaled(_back, 0, 0);
            var title = new Rectangle(2, 195, ClientSize.Width, 18);
            TextRenderer.DrawText(g, "Обновление игрового клиента", _titleFont, title, TitleColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            using (var pen = new Pen(LineColor))
                g.DrawLine(pen, LineX0, LineY, LineX1, LineY);
            if (_part > 0d)
            {
                using (var brush = new SolidBrush(FillColor))
                    g.FillRectangle(brush, LineX0, LineY - 1, (int)((LineX1 - LineX0) * _part), 3);
            }
            TextRenderer.DrawText(g, _line1, _statusFont, new Rectangle(21, 227, ClientSize.Width - 40, 14), StatusColor,
                TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix);
            // PathEllipsis shortens long file paths in the middle, while line one is cut at the
            // end.
            TextRenderer.DrawText(g, _line2, _statusFont, new Rectangle(21, 240, ClientSize.Width - 40, 14), StatusColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.PathEllipsis);
            // Nearest-neighbour keeps the button sprites pixel-sharp if they are scaled.
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            DrawButton(g, MinSrc, MinAt, 0);
            DrawButton(g, CloseSrc, CloseAt, 1);
        }

        private void DrawButton(Graphics g, Rectangle strip, Rectangle at, int index)
        {
            // Pressed beats hover, hover beats normal: state 2, 1 or 0.
            int state = _down == index ? 2 : _hot == index ? 1 : 0;
            g.DrawImage(Skin.Sheet, at, Skin.State(strip, state, 3), GraphicsUnit.Pixel);
        }

        private int Hit(Point p)
        {
            if (MinAt.Contains(p)) return 0;
            if (CloseAt.Contains(p)) return 1;
            return -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int hit = Hit(e.Location);
            if (hit != _hot)
            {
                _hot = hit;
                Cursor = hit >= 0 ? Cursors.Hand : Cursors.Default;
                // Only the button area is repainted.
                Invalidate(Rectangle.Union(MinAt, CloseAt));
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            // Leaving the window also drops a pending press, so releasing outside cannot trigger a
            // button.
            _hot = -1;
            _down = -1;
            Invalidate(Rectangle.Union(MinAt, CloseAt));
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Only the left button counts; a press on a button is just recorded and acts on
            // release.
            if (e.Button != MouseButtons.Left) return;
            int hit = Hit(e.Location);
            if (hit >= 0)
            {
                _down = hit;
                Invalidate(Rectangle.Union(MinAt, CloseAt));
                return;
            }
            // окно без рамки таскаем за любое место, как за заголовок
            ReleaseCapture();
            SendMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            int pressed = _down;
            _down = -1;
            Invalidate(Rectangle.Union(MinAt, CloseAt));
            // A click counts only when released over the same button it started on.
            if (pressed < 0 || Hit(e.Location) != pressed) return;
            if (pressed == 0)
            {
                WindowState = FormWindowState.Minimized;
                return;
            }
            // Cancelled is set before closing so Finished ignores the update's later result.
            Outcome = UpdateOutcome.Cancelled;
            Log.Write("Обновление прервано игроком");
            Close();
        }

        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                cp.Style |= WS_MINIMIZEBOX | WS_SYSMENU;
                return cp;
            }
        }

        protected override void WndProc(ref Message m)
        {
            // On MainForm.ShowExistingMessage the splash restores and brings itself forward
            // instead of passing the message on.
            if (m.Msg == MainForm.ShowExistingMessage)
            {
                try
                {
                    if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                    Activate();
                    MainForm.SetForegroundWindow(Handle);
                }
                catch { }
                return;
            }
            base.WndProc(ref m);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _back.Dispose();
                _titleFont.Dispose();
                _statusFont.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
