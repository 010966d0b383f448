/*
 * Keeps the app's connection and display preferences as named string values in the platform
 * settings store reached through CrossSettings.Current. Each public property reads its own key
 * with GetValueOrDefault, so a key that was never written yields the matching default. Its setter
 * writes back with AddOrUpdateValue. Nothing is cached here: every get and set goes straight to
 * the store, so a value saved on one page is seen by the next read anywhere. All values, including
 * the port and the counts, are stored and returned as text, and callers that need numbers must
 * parse them.
 */
using Plugin.Settings;
using Plugin.Settings.Abstractions;
using System.Collections.Generic;

namespace LanmeRen.Helpers
{
    /// <summary>
    /// This is the Settings static class that can be used in your Core solution or in any
    /// of your client applications. All settings are laid out the same exact way with getters
    /// and setters. 
    /// </summary>
    public static class Settings
    {
        #region Setting Constants

        /// <summary>
        /// Key names must stay distinct and unchanged; renaming one leaves earlier saved values
        /// unreachable and brings its default back.
        /// </summary>
        private static readonly string PortKey = "port_key";

        private static readonly string AddressKey = "address_key";
        private static readonly string HistoryKey = "history_key";

        private static readonly string LogSizeKey = "log_size_key";
        private static readonly string LastUserKey = "last_user_key";

        /// <summary>
        /// The port default is text like the others, and SoapService places this string straight
        /// into the endpoint address.
        /// </summary>
        private static readonly string PortDefault = "60001";

        private static readonly string AddressDefault = "127.0.0.1";
        private static readonly string HistoryDefault = "48";
        private static readonly string LogSizeDefault = "10";
        private static readonly string LastUserDefault = "username";

        #endregion


        private static ISettings AppSettings
        {
            get
            {
                return CrossSettings.Current;
            }
        }

        public static string AddressSettings
        {
            get
            {
                return AppSettings.GetValueOrDefault(AddressKey, AddressDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(AddressKey, value);
            }
        }
        public static string PortSettings
        {
            get
            {
                return AppSettings.GetValueOrDefault(PortKey, PortDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(PortKey, value);
            }
        }

        public static string HistorySettings
        {
            get
            {
                return AppSettings.GetValueOrDefault(HistoryKey, HistoryDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(HistoryKey, value);
            }
        }

        public static string LogSizeSettings
        {
            get
            {
                return AppSettings.GetValueOrDefault(LogSizeKey, LogSizeDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(LogSizeKey, value);
            }
        }

        public static string LastUserSettings
        {
            get
            {
                return AppSettings.GetValueOrDefault(LastUserKey, LastUserDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue(LastUserKey, value);
            }
        }


    }
}
