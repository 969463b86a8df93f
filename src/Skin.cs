/*
 * Holds the shared look of the launcher windows: colours, font, bar sizes, and the source
 * rectangles of frames in a sprite sheet loaded lazily from embedded resources. DrawNine cuts a
 * source frame and a target rectangle into matching 3×3 grids by fixed margins and passes each
 * cell to Tile. Tile repeats the middle column horizontally and the middle row vertically, and
 * scales each cell to the target along its other axis. State selects one frame from a strip of
 * equal button states, and SkinControl gives custom-drawn controls the same setup.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace Destiny.Launcher
{
    /// <summary>
    /// Скин окон: цвета, шрифт, кадры из DestinySkin.png и рисование 9-slice.
    /// </summary>
    public static class Skin
    {
        public const int TitleHeight = 30;
        public const int ToolbarHeight = 22;
        public const int BevelHeight = 2;
        public const int Border = 8;

        public static readonly Color Text = Color.FromArgb(0xE2, 0xDF, 0xB5);     // E2 DF B5 — кремовый
        public static readonly Color HotText = Color.FromArgb(0xED, 0xCD, 0x8E);  // тёплый — кнопки тулбара под курсором
        public static readonly Color Back = Color.FromArgb(0x2D, 0x35, 0x45);     // 2D 35 45 — тёмно-синий
        public static readonly Color BevelDark = Color.FromArgb(0x11, 0x14, 0x1D);
        public static readonly Color BevelGold = Color.FromArgb(0xF8, 0xCC, 0x83);
        public static readonly Font Font = new Font("Tahoma", 8.25f);

        // Кадры в DestinySkin.png
        public static readonly Rectangle TitleSrc = Rectangle.FromLTRB(1, 0, 206, 30);
        /// <summary>
        /// Each Padding gives the untouched margins, in pixels, of the matching source frame.
        /// TitleSrc is 205 px wide, so its left 22 and right 162 leave a 21-px middle strip to
        /// repeat.
        /// </summary>
        public static readonly Padding TitleFix = new Padding(22, 0, 162, 0);
        public static readonly Rectangle FrameSrc = Rectangle.FromLTRB(1, 30, 206, 40);
        public static readonly Padding FrameFix = new Padding(8, 1, 8, 8);
        public static readonly Rectangle ToolbarSrc = Rectangle.FromLTRB(1, 40, 78, 62);
        public static readonly Padding ToolbarFix = new Padding(32, 0, 32, 0);
        public static readonly Rectangle ToolButtonSrc = Rectangle.FromLTRB(89, 40, 158, 62);
        public static readonly Padding ToolButtonFix = new Padding(11, 11, 11, 10);

        public static readonly Rectangle IconClose = Rectangle.FromLTRB(207, 47, 207 + 20 * 3, 66);
        public static readonly Rectangle IconMin = Rectangle.FromLTRB(207, 1, 207 + 20 * 3, 20);
        public static readonly Rectangle IconMax = Rectangle.FromLTRB(207, 24, 207 + 20 * 3, 44);
        public static readonly Rectangle IconRestore = Rectangle.FromLTRB(342, 1, 402, 21);

        private static Bitmap _sheet;
        public static Bitmap Sheet { get { return _sheet ?? (_sheet = Load("DestinySkin.png")); } }

        // Заставка
        private static Bitmap _splash;
        public static Bitmap Splash { get { return _splash ?? (_splash = Load("splash.png")); } }

        private static Bitmap Load(string name)
        {
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("skin." + name))
            {
                // A missing resource yields a 1×1 bitmap, so later drawing goes on without an
                // exception.
                if (s == null) return new Bitmap(1, 1);
                using (var orig = new Bitmap(s))
                    return new Bitmap(orig); // копия — картинка не зависит от закрытого потока
            }
        }

        /// <summary>
        /// Рисование 9-slice: углы без растяжения, края и центр заполняются плиткой.
        /// fix = неизменяемые по краям пиксели кадра скина.
        /// </summary>
        public static void DrawNine(Graphics g, Rectangle dst, Rectangle src, Padding fix)
        {
            if (dst.Width <= 0 || dst.Height <= 0) return;
            // Nearest-neighbour sampling with a half-pixel offset keeps the pixel art sharp and
            // stops neighbouring cells blending at their seams.
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
            // The margins are clamped to the target: left to half the width, and right to whatever
            // width remains. Drawing the title into 300 px gives dx 0, 22, 138, 300 against sx 1,
            // 23, 44, 206. Into 100 px, right becomes 78, the middle column is empty and skipped,
            // and the 162-px source corner is squeezed into 78 px.
            int left = Math.Min(fix.Left, dst.Width / 2), right = Math.Min(fix.Right, dst.Width - left);
            int top = Math.Min(fix.Top, dst.Height / 2), bottom = Math.Min(fix.Bottom, dst.Height - top);
            int[] dx = { dst.Left, dst.Left + left, dst.Right - right, dst.Right };
            int[] sx = { src.Left, src.Left + fix.Left, src.Right - fix.Right, src.Right };
            int[] dy = { dst.Top, dst.Top + top, dst.Bottom - bottom, dst.Bottom };
            int[] sy = { src.Top, src.Top + fix.Top, src.Bottom - fix.Bottom, src.Bottom };
            for (int row = 0; row < 3; row++)
                for (int col = 0; col < 3; col++)
                {
                    var d = Rectangle.FromLTRB(dx[col], dy[row], dx[col + 1], dy[row + 1]);
                    var s = Rectangle.FromLTRB(sx[col], sy[row], sx[col + 1], sy[row + 1]);
                    if (d.Width <= 0 || d.Height <= 0 || s.Width <= 0 || s.Height <= 0) continue;
                    Tile(g, d, s, col == 1, row == 1);
                }
        }

        private static void Tile(Graphics g, Rectangle d, Rectangle s, bool tileX, bool tileY)
        {
            // On a tiled axis the step is the source size, and the last copy is cropped, not
            // scaled. A 116-px target over a 21-px source draws at x 0, 21, ..., 105, with the
            // last copy 11 px wide taken from the first 11 source pixels. On an untiled axis a
            // single pass covers the target.
            int tw = tileX ? s.Width : d.Width;
            int th = tileY ? s.Height : d.Height;
            for (int y = d.Top; y < d.Bottom; y += th)
                for (int x = d.Left; x < d.Right; x += tw)
                {
                    int wdt = tileX ? Math.Min(s.Width, d.Right - x) : d.Width;
                    int hgt = tileY ? Math.Min(s.Height, d.Bottom - y) : d.Height;
                    int sw = tileX ? wdt : s.Width, sh = tileY ? hgt : s.Height;
                    g.DrawImage(Sheet, new Rectangle(x, y, wdt, hgt), new Rectangle(s.Left, s.Top, sw, sh), GraphicsUnit.Pixel);
                }
        }

        /// <summary>Состояние кнопки из полосы в 3 равных кадра: 0 — обычное, 1 — наведение, 2 — нажатие.</summary>
        public static Rectangle State(Rectangle strip, int n, int states = 3)
        {
            // This uses integer division: a 60-px strip gives 20-px frames, and n = 1 starts 20 px
            // in.
            int w = strip.Width / states;
            return new Rectangle(strip.Left + w * n, strip.Top, w, strip.Height);
        }
    }

    public class SkinControl : Control // база для контролов, которые рисуют себя сами
    {
        public SkinControl()
        {
            // Together these flags send all painting through OnPaint into an off-screen buffer,
            // which avoids flicker, and repaint the whole control on every resize.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Skin.Back;
            Font = Skin.Font;
        }
    }
}
