/*
 * Builds a fixed-size settings dialog with help text, a button that opens the screenshot folder,
 * and a Close button. Its colours and font come from Skin.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Destiny.Launcher
{
    /// <summary>Окно «Настройки»: подсказка по клавишам, папка снимков и кнопка закрытия.</summary>
    public sealed class OptionsForm : Form
    {
        public OptionsForm(IniFile ini, string shots)
        {
            Text = "Настройки";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Skin.Back;
            ForeColor = Skin.Text;
            Font = Skin.Font;
            // Controls use absolute pixel positions inside this 380×230 client area. Both buttons
            // sit at y 180, and the Close button's right edge is at 364, which leaves a 16-px
            // margin on the right.
            ClientSize = new Size(380, 230);

            var exitLabel = new Label
            {
                AutoSize = true,
                Location = new Point(16, 16),
                Text = "Выход из игры — через 10 с ожидания, перезагрузка — через 5 с (можно отменить)."
            };
            var keys = new Label
            {
                AutoSize = false,
                Location = new Point(16, 48),
                Size = new Size(350, 110),
                Text = "Клавиши (как в старом лаунчере, Settings.ini → [ShellHotKeys]):\n" +
                       "F1 — настройки · F5 — перезапустить клиент\n" +
                       "F9 — снимок окна в папку Screenshots\n" +
                       "F11 — развернуть / вернуть окно\n" +
                       "F12 — выйти (тоже через 10 с) · Alt+Q — свернуть в трей"
            };
            var openShots = new Button
            {
                Text = "Открыть папку снимков",
                AutoSize = true,
                Location = new Point(16, 180),
                FlatStyle = FlatStyle.Flat,
                ForeColor = Skin.Text
            };
            openShots.Click += (s, e) =>
            {
                try
                {
                    // The folder is created first, so Explorer can open it even before any
                    // screenshot exists. The quotes keep a path with spaces as one argument.
                    Directory.CreateDirectory(shots);
                    Process.Start("explorer.exe", "\"" + shots + "\"");
                }
                catch (Exception ex)
                {
                    Log.Write("Папка снимков: " + ex.Message);
                }
            };
            var ok = new Button
            {
                Text = "Закрыть",
                DialogResult = DialogResult.OK,
                Location = new Point(286, 180),
                Size = new Size(78, 26),
                FlatStyle = FlatStyle.Flat,
                ForeColor = Skin.Text
            };
            // Enter and Esc both trigger the Close button. Its DialogResult.OK closes the dialog
            // when it is shown modally.
            AcceptButton = CancelButton = ok;
            Controls.AddRange(new Control[] { exitLabel, keys, openShots, ok });
        }
    }
}
