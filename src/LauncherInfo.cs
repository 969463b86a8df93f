namespace Destiny.Launcher
{
    /// <summary>
    /// Постоянные лаунчера: версия, адрес обновления по умолчанию, имя мьютекса.
    /// </summary>
    public static class LauncherInfo
    {
        public const string Version = "0.2.2.0";
        public const string DefaultBase = "https://game-portal.example/";
        /// <summary>
        /// Also used as the name of the registered window message that raises an already running
        /// window.
        /// </summary>
        public const string MutexName = "Destiny Shell";
    }
}
