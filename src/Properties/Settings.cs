/*
 * Stores user-scoped settings through ApplicationSettingsBase: the default map background and the
 * listen port, which defaults to 8888. Default is one synchronized shared instance, so every
 * caller reads and writes the same values.
 */
using System.Configuration;

namespace StreamingVisualize.Properties
{
    /// <summary>
    /// The user's settings, kept across starts.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance for thread-safe access.
        /// </summary>
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [UserScopedSetting]
        public string DefaultMapBg
        {
            get { return (string)this["DefaultMapBg"]; }
            set { this["DefaultMapBg"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("8888")]
        public int ListenPort
        {
            get { return (int)this["ListenPort"]; }
            set { this["ListenPort"] = value; }
        }
    }
}
