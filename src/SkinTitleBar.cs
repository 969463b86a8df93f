/*
 * Draws a skinned title bar for a borderless form and turns mouse input on it into window actions.
 * The three icons at the right raise CloseClicked, MaximizeClicked and MinimizeClicked on release.
 * A double click on free space raises MaximizeClicked, and a press on free space starts a system
 * drag of the form. _hot and _down hold the hovered and pressed icon index so that OnPaint draws
 * the matching frame.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Destiny.Launcher
{
    /// <summary>Заголовок окна в стиле скина: текст, кнопки закрыть/развернуть/свернуть, перетаскивание и двойной клик.</summary>
    public sealed class SkinTitleBar : SkinControl
    {
        public event Action MinimizeClicked, MaximizeClicked, CloseClicked;

        private const int WM_NCLBUTTONDOWN = 0xA1, HTCAPTION = 2, WM_NCHITTEST = 0x84, HTTRANSPARENT = -1;
        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);

        private readonly Form _form;
        private const int IconW = 20, IconH = 19, IconSpace = 2, RightPad = 8;
        private int _hot = -1, _down = -1;
        /// <summary>
        /// Icons are laid out from the right edge: with Width 400, icons 0, 1 and 2 start at x 372,
        /// 350 and 328.
        /// </summary>
        private Rectangle IconRect(int i)
        {
            // i=0 — закрыть, дальше влево
            return new Rectangle(Width - RightPad - (i + 1) * IconW - i * IconSpace, 3, IconW, IconH);
        }

        public SkinTitleBar(Form form)
        {
            _form = form;
            Height = Skin.TitleHeight;
            Dock = DockStyle.Top;
            form.TextChanged += (s, e) => Invalidate();
            form.Resize += (s, e) => Invalidate();
        }

        private int HitIcon(Point p) // -1, или 0 — закрыть, 1 — развернуть/восстановить, 2 — свернуть
        {
            for (int i = 0; i < 3; i++)
                if (IconRect(i).Contains(p)) return i;
            return -1;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Skin.DrawNine(g, ClientRectangle, Skin.TitleSrc, Skin.TitleFix);
            // The caption ends 16 px before the leftmost icon, so it is 312 px wide when Width is
            // 400. Longer text is cut with an ellipsis.
            var box = new Rectangle(10, 0, Math.Max(0, IconRect(2).Left - 16), 24);
            TextRenderer.DrawText(g, _form.Text, Font, box, Skin.Text,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            bool max = _form.WindowState == FormWindowState.Maximized;
            var src = new Rectangle[] { Skin.IconClose, max ? Skin.IconRestore : Skin.IconMax, Skin.IconMin };
            for (int i = 0; i < 3; i++)
            {
                int state = _down == i ? 2 : _hot == i ? 1 : 0;
                Rectangle r = Skin.State(src[i], state);
                Rectangle to = IconRect(i);
                g.DrawImage(Skin.Sheet, new Rectangle(to.X, to.Y, r.Width, r.Height), r, GraphicsUnit.Pixel);
            }
        }

        protected override void WndProc(ref Message m)
        {
            // У окна без рамки края заголовка отдаются окну — там меняется размер
            if (m.Msg == WM_NCHITTEST && _form.WindowState == FormWindowState.Normal
                && _form.FormBorderStyle == FormBorderStyle.None)
            {
                // The hit-test point arrives in screen coordinates, packed as two signed 16-bit
                // halves. The short casts keep the negative values that occur on monitors left of
                // or above the primary one.
                Point p = PointToClient(new Point((short)(long)m.LParam, (short)((long)m.LParam >> 16)));
                // Within 4 px of the top, left or right edge, HTTRANSPARENT passes the hit test on
                // to the form underneath.
                if (p.Y < 4 || p.X < 4 || p.X >= Width - 4)
                { m.Result = (IntPtr)HTTRANSPARENT; return; }
            }
            base.WndProc(ref m);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int h = HitIcon(e.Location);
            if (h != _hot) { _hot = h; Invalidate(); }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            _hot = -1; _down = -1;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            int h = HitIcon(e.Location);
            if (h >= 0) { _down = h; Invalidate(); }
            else if (e.Clicks == 2) { if (MaximizeClicked != null) MaximizeClicked(); }
            else { ReleaseCapture(); SendMessage(_form.Handle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero); }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            int was = _down;
            _down = -1;
            Invalidate();
            // An action fires only when the button is released over the same icon it was pressed
            // on, so dragging off an icon cancels it.
            if (was < 0 || HitIcon(e.Location) != was) return;
            Action act = was == 0 ? CloseClicked : was == 1 ? MaximizeClicked : MinimizeClicked;
            if (act != null) act();
        }
    }
}
