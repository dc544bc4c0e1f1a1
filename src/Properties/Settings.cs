using System.Configuration;

namespace UploadApp.Properties
{
    // The application's own settings; MainWindow resets them at start. It holds no settings yet.
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }
    }
}
