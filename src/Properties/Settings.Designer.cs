using System;
using System.Configuration;
using System.Globalization;

namespace Share_Evil.Properties
{
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static readonly Settings DefaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return DefaultInstance; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string SSID_set
        {
            get { return (string)this["SSID_set"]; }
            set { this["SSID_set"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string Pass_set
        {
            get { return (string)this["Pass_set"]; }
            set { this["Pass_set"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool Autorun_set
        {
            get { return (bool)this["Autorun_set"]; }
            set { this["Autorun_set"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool Autohide_set
        {
            get { return (bool)this["Autohide_set"]; }
            set { this["Autohide_set"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool Autostart_set
        {
            get { return (bool)this["Autostart_set"]; }
            set { this["Autostart_set"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool Notifications_set
        {
            get { return (bool)this["Notifications_set"]; }
            set { this["Notifications_set"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool FirstStart_set
        {
            get { return (bool)this["FirstStart_set"]; }
            set { this["FirstStart_set"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("1")]
        public double Opacity_set
        {
            get { return (double)this["Opacity_set"]; }
            set { this["Opacity_set"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public double Pos_x
        {
            get { return (double)this["Pos_x"]; }
            set { this["Pos_x"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public double Pos_y
        {
            get { return (double)this["Pos_y"]; }
            set { this["Pos_y"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int Theme_set
        {
            get { return (int)this["Theme_set"]; }
            set { this["Theme_set"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int Background_set
        {
            get { return (int)this["Background_set"]; }
            set { this["Background_set"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("Themes/Default.xaml")]
        public Uri ThemeUri_set
        {
            get { return (Uri)this["ThemeUri_set"]; }
            set { this["ThemeUri_set"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("en-US")]
        public CultureInfo CurLanguage_set
        {
            get { return (CultureInfo)this["CurLanguage_set"]; }
            set { this["CurLanguage_set"] = value; }
        }
    }
}
