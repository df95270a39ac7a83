namespace Calnoren.Service.Common
{
    public static class Constants
    {
        /// <summary>HRESULT of ERROR_SHUTDOWN_IN_PROGRESS: the application is shutting down.</summary>
        public const int APPLICATION_SHUTDOWN_HR = unchecked((int) 0x8007045B);

        // Connection sources reported to tracking.
        public const string ConnectionSourceUser = "user";
        public const string ConnectionSourceHotKey = "hotkey";
        public const string ConnectionSourceSystemTrayIcon = "tray";
        public const string ConnectionSourceOther = "other";
        public const string ConnectionSourceMetroTile = "tile";
    }
}
