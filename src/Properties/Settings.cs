using System.Configuration;

namespace TrackerView.Properties
{
    /// <summary>
    /// The program's user settings, kept per user by the default settings provider.
    /// Language: 0 default strings, 1 pl-PL, 2 cs-CZ, 3 sk-SK, 4 de-DE, 5 fr-FR.
    /// Units: false feet, true metres.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int Language
        {
            get { return (int)this["Language"]; }
            set { this["Language"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool Units
        {
            get { return (bool)this["Units"]; }
            set { this["Units"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int VOPFormat
        {
            get { return (int)this["VOPFormat"]; }
            set { this["VOPFormat"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool dBRLRef
        {
            get { return (bool)this["dBRLRef"]; }
            set { this["dBRLRef"] = value; }
        }

        // The firmware server's base URL; file names are appended to it.
        [UserScopedSetting]
        [DefaultSettingValue("http://127.0.0.1:8731/")]
        public string FirmwareServerURL
        {
            get { return (string)this["FirmwareServerURL"]; }
            set { this["FirmwareServerURL"] = value; }
        }
    }
}
