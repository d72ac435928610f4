/*
 * Holds user settings in static fields and persists them through the ZaltefenSettings base.
 * LoadSettings reads a key/value dictionary from the base's settings file into the fields, and
 * SaveSettings writes them back as strings. Every accessor first calls LoadSettings while
 * SettingsLoaded is false, so the file is read lazily on first use. SettingsLoaded stays false
 * after a failed read or parse, so each later access retries the load. Saved device passwords live
 * in a separate dictionary that neither LoadSettings nor SaveSettings reads or writes.
 */
using System;
using ZaltefenWPFObjects;

namespace Ditto
{
    public class DittoSettings : ZaltefenSettings
    {
        public enum SubtitleOptions
        {
            Off,
            On,
            DeviceDefault
        }

        /// <summary>
        /// This default is kept unless the file has a non-empty "AdvancedLogging" entry.
        /// </summary>
        private static Zaltefen.LogLevel _AdvancedLogging = Zaltefen.LogLevel.I;

        /// <summary>
        /// Fully opaque (alpha 255) default stroke color. An "AnnotationStrokeColor" entry in the
        /// file replaces it.
        /// </summary>
        private static System.Drawing.Color _AnnotationStrokeColor = System.Drawing.Color.FromArgb(255, 0xFF, 0x37, 0x30);
        /// <summary>
        /// Alpha 0, so the default fill is fully transparent.
        /// </summary>
        private static System.Drawing.Color _AnnotationFillColor = System.Drawing.Color.FromArgb(0, 0, 0, 0);

        private const int MAXRECENTMEDIAFILES = 10;

        private static string _StatsLifecycle = "Encoded";

        private const string DEFAULTSUPPORTEDPREFERREDLANGUAGE = "en";

        private const string TAG = "Settings";

        /// <summary>
        /// Stays null until the first SetSavedPasswordForDevice call creates it.
        /// GetSavedPasswordForDevice checks for null before using it.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, string> _SavedPasswordsDictionary;

        public static Zaltefen.LogLevel AdvancedLogging
        {
            get {
                // Lazy load on first access. If the load keeps failing, every access repeats the
                // attempt.
                if (!SettingsLoaded)
                    LoadSettings();

                return _AdvancedLogging;
            }
            set {
                // Loading before assigning means a later successful load cannot overwrite this
                // value. If the load fails, however, the next access tries again and may replace
                // the value.
                if (!SettingsLoaded)
                    LoadSettings();

                _AdvancedLogging = value;
            }
        }

        public static System.Drawing.Color AnnotationStrokeColor
        {
            get {
                if (!SettingsLoaded)
                    LoadSettings();

                return _AnnotationStrokeColor;
            }
            set {
                if (!SettingsLoaded)
                    LoadSettings();

                _AnnotationStrokeColor = value;
            }
        }

        public static System.Drawing.Color AnnotationFillColor
        {
            get {
                if (!SettingsLoaded)
                    LoadSettings();

                return _AnnotationFillColor;
            }
            set {
                if (!SettingsLoaded)
                    LoadSettings();

                _AnnotationFillColor = value;
            }
        }

        public static string StatsLifecycle
        {
            get {
                if (!SettingsLoaded)
                    LoadSettings();

                return _StatsLifecycle;
            }
            set {
                if (!SettingsLoaded)
                    LoadSettings();

                _StatsLifecycle = value;
            }
        }

        public static string? GetSavedPasswordForDevice(Zaltefen.SQMDNSService device)
        {
            // Returns null for a null device, an empty Id, a missing entry, or an empty stored
            // password.
            if (device == null || string.IsNullOrEmpty(device.Id))
                return null;

            string? savedPassword = null;

            if (!SettingsLoaded)
                LoadSettings();

            if (_SavedPasswordsDictionary != null)
            {
                string? tempSavedPassword = null;
                if (_SavedPasswordsDictionary.TryGetValue(device.Id, out tempSavedPassword) && !string.IsNullOrEmpty(tempSavedPassword))
                {
                    savedPassword = tempSavedPassword;
                }
            }

            return savedPassword;
        }

        public static void LoadSettings()
        {
            try
            {
                System.Collections.Generic.Dictionary<string, string>? dictionary = null;
                try
                {
                    // A failure to read the file is logged and returns at once, leaving
                    // SettingsLoaded false so a later access retries.
                    dictionary = LoadSettingsFileToDictionary();
                }
                catch (Exception ex)
                {
                    Zaltefen.Logger.I(TAG, "Unable to read in settings file. Exception: " + ex.Message);
                    return;
                }
                // A null or empty dictionary still counts as a successful load, and the current
                // field values stay in place.
                if (dictionary != null && dictionary.Count > 0)
                {
                    string? tempValueString = null;

                    dictionary.TryGetValue("AdvancedLogging", out tempValueString);
                    if (!string.IsNullOrEmpty(tempValueString))
                    {
                        // The comparison ignores case, so "d" gives D and "v" gives V. Any other
                        // non-empty text, such as "X", falls back to I. A missing key leaves the
                        // current value unchanged.
                        switch (tempValueString.ToUpper())
                        {
                            case "D": _AdvancedLogging = Zaltefen.LogLevel.D; break;
                            case "V": _AdvancedLogging = Zaltefen.LogLevel.V; break;
                            default: _AdvancedLogging = Zaltefen.LogLevel.I; break;
                        }
                    }

                    tempValueString = null;
                    dictionary.TryGetValue("StatsLifecycle", out tempValueString);
                    if (!string.IsNullOrEmpty(tempValueString))
                    {
                        _StatsLifecycle = tempValueString;
                    }

                    tempValueString = null;
                    dictionary.TryGetValue("AnnotationStrokeColor", out tempValueString);
                    if (!string.IsNullOrEmpty(tempValueString))
                    {
                        // The entry holds the signed 32-bit ARGB integer that SaveSettings writes
                        // with ToArgb. For example, "-16777216" (0xFF000000) gives opaque black.
                        // Non-numeric text throws, the outer catch logs it, and SettingsLoaded
                        // stays false, while fields already assigned above keep their new values.
                        _AnnotationStrokeColor = System.Drawing.Color.FromArgb(Convert.ToInt32(tempValueString));
                    }

                    tempValueString = null;
                    dictionary.TryGetValue("AnnotationFillColor", out tempValueString);
                    if (!string.IsNullOrEmpty(tempValueString))
                    {
                        _AnnotationFillColor = System.Drawing.Color.FromArgb(Convert.ToInt32(tempValueString));
                    }
                }

                // Reached only when both reading and parsing succeed.
                SettingsLoaded = true;
            }
            catch (Exception ex)
            {
                Zaltefen.Logger.I(TAG, "Unable to parse settings file. Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Reading the properties triggers LoadSettings first, so values in the file that were
        /// never accessed are loaded before being written back. Returns the base class's result, or
        /// false if writing throws.
        /// </summary>
        public static bool SaveSettings()
        {
            System.Collections.Generic.Dictionary<string, string> dictionary = new System.Collections.Generic.Dictionary<string, string>();

            // The enum name, such as "D", is written, which LoadSettings' switch reads back.
            dictionary.Add("AdvancedLogging", AdvancedLogging.ToString());

            dictionary.Add("StatsLifecycle", StatsLifecycle.ToString());

            // ToArgb produces the integer form that LoadSettings parses with Convert.ToInt32 and
            // FromArgb.
            string temp = AnnotationStrokeColor.ToArgb().ToString();
            dictionary.Add("AnnotationStrokeColor", temp.ToString());

            temp = AnnotationFillColor.ToArgb().ToString();
            dictionary.Add("AnnotationFillColor", temp.ToString());

            // Save settings
            try
            {
                return SaveSettingsDictionaryToFile(dictionary);
            }
            catch (Exception ex)
            {
                Zaltefen.Logger.I(TAG, "Unable to save settings file. Exception: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// This changes only the in-memory dictionary and does not call LoadSettings or
        /// SaveSettings.
        /// </summary>
        public static void SetSavedPasswordForDevice(string password, Zaltefen.SQMDNSService device)
        {
            if (device == null || string.IsNullOrEmpty(device.Id))
                return;

            if (_SavedPasswordsDictionary == null)
                _SavedPasswordsDictionary = new System.Collections.Generic.Dictionary<string, string>();

            // Removing before adding lets an existing id take a new password without a
            // duplicate-key exception from Add.
            if (_SavedPasswordsDictionary.ContainsKey(device.Id))
            {
                _SavedPasswordsDictionary.Remove(device.Id);
            }

            // A null or empty password leaves the entry deleted, which clears any saved password
            // for the device.
            if (!string.IsNullOrEmpty(password))
                _SavedPasswordsDictionary.Add(device.Id, password);
        }
    }
}
