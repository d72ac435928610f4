/*
 * Provides read-only settings from the application config file's AppSettings. Each property is
 * loaded lazily and then cached: the first get reads the value through the base class helpers,
 * sets the matching Loaded flag, and stores the result. Later gets return the cached field without
 * reading again, so a config change after the first read is not picked up until the process
 * restarts. The bool getters pass a fallback value to the helper. The string and int getters pass
 * none, so their field initializers are replaced by whatever the helper returns. The private
 * helpers at the bottom bind the base class overloads to ConfigurationManager.AppSettings.
 */
namespace Ditto
{
    public class DittoConfigSettings : ZaltefenWPFObjects.ZaltefenConfigSettings
    {
        /// <summary>
        /// Each setting pairs a Loaded flag with a backing field. The flag turns true after the
        /// first read, so the config is consulted once per setting per process.
        /// </summary>
        private static bool _ApiServerLoaded = false;
        private static string _ApiServer = "";

        private static bool _ApiServerPortLoaded = false;
        /// <summary>
        /// The getter assigns the converted config value before it first returns, so this
        /// initializer does not act as a fallback for ApiServerPort.
        /// </summary>
        private static int _ApiServerPort = 443;

        private static bool _ApiUseHttpsLoaded = false;
        /// <summary>
        /// The starting value is passed as the fallback argument when ApiUseHttps is first read, so
        /// true is what the helper receives as its default.
        /// </summary>
        private static bool _ApiUseHttps = true;

        private static bool _EnableFullDittoAPILoggingLoaded = false;
        private static bool _EnableFullDittoAPILogging = false;

        private static bool _EnableSpecificAppListLoggingLoaded = false;
        private static bool _EnableSpecificAppListLogging = false;

        private static bool _HelpEmailOverrideLoaded = false;
        private static string? _HelpEmailOverride = null;

        private static bool _HelpPhoneOverrideLoaded = false;
        private static string? _HelpPhoneOverride = null;

        private static bool _HelpURLOverrideLoaded = false;
        private static string? _HelpURLOverride = null;

        private static bool _LanguageCodeLoaded = false;
        /// <summary>
        /// LanguageCode passes no fallback, so this "en" is replaced by the helper's result on
        /// first read.
        /// </summary>
        private static string _LanguageCode = "en";

        private static bool _LogStartupLoaded = false;
        private static bool _LogStartup = false;

        private static bool _ShowDebugMenuOptionsLoaded = false;
        private static bool _ShowDebugMenuOptions = false;

        private static bool _ShowStatsWindowLoaded = false;
        private static bool _ShowStatsWindow = false;

        public static string ApiServer
        {
            get {
                // Load once, then serve from the cache. The flag is set only after the helper
                // returns, so an exception from the helper leaves it false and the next get tries
                // again.
                if (!_ApiServerLoaded) {
                    _ApiServer = GetConfigValueAsString("ApiServer");
                    _ApiServerLoaded = true;
                }
                return _ApiServer;
            }
        }

        public static int ApiServerPort
        {
            get {
                if (!_ApiServerPortLoaded) {
                    // No default is given; the value comes entirely from the double-to-int
                    // conversion in GetConfigValueAsInt.
                    _ApiServerPort = GetConfigValueAsInt("ApiServerPort");
                    _ApiServerPortLoaded = true;
                }
                return _ApiServerPort;
            }
        }

        public static bool ApiUseHttps
        {
            get {
                if (!_ApiUseHttpsLoaded) {
                    // The field's current value (true unless already loaded) is passed as the
                    // fallback.
                    _ApiUseHttps = GetConfigValueAsBool("ApiUseHttps", _ApiUseHttps);
                    _ApiUseHttpsLoaded = true;
                }
                return _ApiUseHttps;
            }
        }

        public static bool EnableFullDittoAPILogging
        {
            get {
                if (!_EnableFullDittoAPILoggingLoaded) {
                    // The literal false is the fallback here, not the field.
                    _EnableFullDittoAPILogging = GetConfigValueAsBool("EnableFullDittoAPILogging", false);
                    _EnableFullDittoAPILoggingLoaded = true;
                }
                return _EnableFullDittoAPILogging;
            }
        }

        public static bool EnableSpecificAppListLogging
        {
            get {
                if (!_EnableSpecificAppListLoggingLoaded) {
                    _EnableSpecificAppListLogging = GetConfigValueAsBool("EnableSpecificAppListLogging", false);
                    _EnableSpecificAppListLoggingLoaded = true;
                }
                return _EnableSpecificAppListLogging;
            }
        }

        public static string? HelpEmailOverride
        {
            get {
                if (!_HelpEmailOverrideLoaded) {
                    _HelpEmailOverride = GetConfigValueAsString("HelpEmailOverride");
                    _HelpEmailOverrideLoaded = true;
                }
                return _HelpEmailOverride;
            }
        }

        public static string? HelpPhoneOverride
        {
            get {
                if (!_HelpPhoneOverrideLoaded) {
                    _HelpPhoneOverride = GetConfigValueAsString("HelpPhoneOverride");
                    _HelpPhoneOverrideLoaded = true;
                }
                return _HelpPhoneOverride;
            }
        }

        public static string? HelpURLOverride
        {
            get {
                if (!_HelpURLOverrideLoaded) {
                    _HelpURLOverride = GetConfigValueAsString("HelpURLOverride");
                    _HelpURLOverrideLoaded = true;
                }
                return _HelpURLOverride;
            }
        }

        public static string LanguageCode
        {
            get {
                if (!_LanguageCodeLoaded) {
                    // This replaces the "en" initializer with the helper's string result.
                    _LanguageCode = GetConfigValueAsString("LanguageCode");
                    _LanguageCodeLoaded = true;
                }
                return _LanguageCode;
            }
        }

        public static bool LogStartup
        {
            get {
                if (!_LogStartupLoaded) {
                    // Like ApiUseHttps, this passes the field's initial value (false) as the
                    // fallback.
                    _LogStartup = GetConfigValueAsBool("LogStartup", _LogStartup);
                    _LogStartupLoaded = true;
                }

                return _LogStartup;
            }
        }

        public static bool ShowDebugMenuOptions
        {
            get {
                if (!_ShowDebugMenuOptionsLoaded) {
                    _ShowDebugMenuOptions = GetConfigValueAsBool("ShowDebugMenuOptions", false);
                    _ShowDebugMenuOptionsLoaded = true;
                }
                return _ShowDebugMenuOptions;
            }
        }

        public static bool ShowStatsWindow
        {
            get {
                if (!_ShowStatsWindowLoaded) {
                    // The field's initial false is passed as the fallback.
                    _ShowStatsWindow = GetConfigValueAsBool("ShowStatsWindow", _ShowStatsWindow);
                    _ShowStatsWindowLoaded = true;
                }
                return _ShowStatsWindow;
            }
        }

        /// <summary>
        /// Binds the base class's bool overload to the application's AppSettings collection.
        /// </summary>
        private static bool GetConfigValueAsBool(string key, bool defaultValue)
        {
            return GetConfigValueAsBool(System.Configuration.ConfigurationManager.AppSettings, key, defaultValue);
        }

        private static double GetConfigValueAsDouble(string key)
        {
            return GetConfigValueAsDouble(System.Configuration.ConfigurationManager.AppSettings, key);
        }

        private static int GetConfigValueAsInt(string key)
        {
            // The value is parsed as a double and then cast, and the C# cast truncates toward
            // zero. For example, a config value of "8080.9" yields 8080 and "-3.7" yields -3.
            return (int)GetConfigValueAsDouble(System.Configuration.ConfigurationManager.AppSettings, key);
        }

        /// <summary>
        /// Binds the base class's string overload to AppSettings. The result is cached by the
        /// calling property.
        /// </summary>
        private static string GetConfigValueAsString(string key)
        {
            return GetConfigValueAsString(System.Configuration.ConfigurationManager.AppSettings, key);
        }
    }
}
