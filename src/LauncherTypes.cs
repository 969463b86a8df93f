namespace Destiny.Launcher
{
    /// <summary>Как стартует Flash-поверхность оболочки.</summary>
    public enum ShellMode
    {
        /// <summary>Развёрнутое окно.</summary>
        Maximized,
        /// <summary>Полноэкранный режим.</summary>
        FullScreen,
        /// <summary>Обычное окно.</summary>
        Window,
    }

    /// <summary>Горячая клавиша оболочки.</summary>
    public enum ShellAction
    {
        /// <summary>
        /// None means "no countdown pending" in MainForm. The other names are also key names in
        /// [ShellHotKeys] of Settings.ini, so renaming one orphans a saved key.
        /// </summary>
        None,
        Screenshot,
        Maximize,
        EmergencyExit,
        Reload,
        Tray,
        Options,
    }

    /// <summary>
    /// Исход проверки обновлений при старте лаунчера.
    /// </summary>
    public enum UpdateOutcome
    {
        None,
        Ready,
        Skipped,
        SelfUpdated,
        Cancelled,
        Failed,
    }
}
