// Стенд: вместо ActiveX Shockwave Flash (src/Interop/FlashPlayer.cs), который под Mono
// не разместить. Те же члены: показывает, какой ролик ему дали, и сообщает состояние 4
// (загружен), когда такой файл есть. Собирается при FlashStandIn=true (по умолчанию вне Windows).
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Destiny.Launcher
{
    public sealed class FlashPlayer : Control
    {
        public event Action<int> ReadyStateChange;
        public event Action<int> Progress;
        /// <summary>
        /// Never raised here; the real Flash control raises them from the movie.
        /// </summary>
        public event Action<string, string> FSCommand;
        public event Action<string> FlashCall;

        private string _movie = "";

        public FlashPlayer()
        {
            SetStyle(ControlStyles.ResizeRedraw, true);
            BackColor = Color.Black;
            ForeColor = Skin.Text;
        }

        public void LoadMovie(string path)
        {
            _movie = path;
            Invalidate();
            if (!File.Exists(path)) return;
            if (Progress != null) Progress(100);
            if (ReadyStateChange != null) ReadyStateChange(4);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            TextRenderer.DrawText(e.Graphics, "Flash (стенд): " + _movie + (File.Exists(_movie) ? "" : " — файла нет"),
                Font, ClientRectangle, ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
