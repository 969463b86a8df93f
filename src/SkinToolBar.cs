/*
 * Draws a row of text buttons on the skin's toolbar frame, with a two-line bevel underneath. Add
 * appends a button and returns its index, which SetText later uses to change the caption. Both
 * calls re-run the layout, so button widths follow their text. Mouse tracking keeps the hovered
 * and pressed indices, and a button's Click runs only on release over the button that was pressed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Destiny.Launcher
{
    /// <summary>Панель кнопок-надписей в стиле скина.</summary>
    public sealed class SkinToolBar : SkinControl
    {
        private sealed class Item
        {
            public string Text;
            public Action Click;
            public Rectangle Bounds;
        }

        private readonly List<Item> _items = new List<Item>();
        private int _hot = -1, _down = -1;

        public SkinToolBar()
        {
            // The height is 22 px of bar plus 2 px for the dark and gold bevel lines, which are
            // drawn at y 22 and 23.
            Height = Skin.ToolbarHeight + Skin.BevelHeight;
            Dock = DockStyle.Top;
        }

        public int Add(string text, Action click)
        {
            _items.Add(new Item { Text = text, Click = click });
            Relayout();
            return _items.Count - 1;
        }

        public void SetText(int index, string text)
        {
            // An out-of-range index is ignored rather than throwing.
            if (index < 0 || index >= _items.Count) return;
            _items[index].Text = text;
            Relayout();
        }

        private const int StartX = 30;
        private const int PadX = 7;

        private void Relayout() // ширина кнопки — по тексту
        {
            int x = StartX;
            foreach (Item it in _items)
            {
                // Width is the measured text plus 7 px on each side. Text measuring 40 px gives a
                // 54-px button, so with the first button at x 30 the next begins at 84. Every
                // button is as tall as the 22-px toolbar frame.
                int w = TextRenderer.MeasureText(it.Text, Font, Size.Empty,
                    TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width + 2 * PadX;
                it.Bounds = new Rectangle(x, 0, w, Skin.ToolbarSrc.Height);
                x += w;
            }
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Skin.DrawNine(g, new Rectangle(0, 0, Width, Skin.ToolbarSrc.Height), Skin.ToolbarSrc, Skin.ToolbarFix);
            // разделительная черта под панелью: тёмная и золотая линии
            using (var dark = new Pen(Skin.BevelDark))
                g.DrawLine(dark, 0, Skin.ToolbarSrc.Height, Width, Skin.ToolbarSrc.Height);
            using (var gold = new Pen(Skin.BevelGold))
                g.DrawLine(gold, 0, Skin.ToolbarSrc.Height + 1, Width, Skin.ToolbarSrc.Height + 1);
            for (int i = 0; i < _items.Count; i++)
            {
                Item it = _items[i];
                int state = _down == i ? 2 : _hot == i ? 1 : 0;
                // The button frame is drawn only while hovered or pressed; an idle button shows
                // just its text over the bar.
                if (state > 0) Skin.DrawNine(g, it.Bounds, Skin.State(Skin.ToolButtonSrc, state), Skin.ToolButtonFix);
                Rectangle r = it.Bounds;
                // Pressed text shifts one pixel down and right.
                if (state == 2) r.Offset(1, 1);
                TextRenderer.DrawText(g, it.Text, Font, r,
                    state > 0 ? Skin.HotText : Skin.Text,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            }
        }

        private int Hit(Point p)
        {
            for (int i = 0; i < _items.Count; i++)
                if (_items[i].Bounds.Contains(p)) return i;
            return -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int h = Hit(e.Location);
            if (h != _hot) { _hot = h; Cursor = h >= 0 ? Cursors.Hand : Cursors.Default; Invalidate(); }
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
            // A press on empty space stores -1, so no button highlights or fires on release.
            _down = Hit(e.Location);
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            int was = _down;
            _down = -1;
            Invalidate();
            if (was >= 0 && Hit(e.Location) == was && _items[was].Click != null) _items[was].Click();
        }
    }
}
