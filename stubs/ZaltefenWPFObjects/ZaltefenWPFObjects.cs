// Replacement for the maker's ZaltefenWPFObjects library (not served by any registry): the
// shared base classes and helpers Ditto uses, written from Ditto's calls.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace ZaltefenWPFObjects
{
    /// <summary>A bindable object that raises PropertyChanged.</summary>
    public class ZaltefenBaseClass : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>Settings kept as key=value lines in Settings.txt in the app's data folder.</summary>
    public class ZaltefenSettings
    {
        public static string AppName = "App";
        public static bool SettingsLoaded;

        static string DataFile(string name)
        {
            string folder = ZaltefenWindowsEnvironment.GetDefaultOutputFileDirectory(false);
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, name);
        }

        /// <summary>The saved settings; empty when nothing was saved yet.</summary>
        public static Dictionary<string, string> LoadSettingsFileToDictionary()
        {
            var dictionary = new Dictionary<string, string>();
            string path = DataFile("Settings.txt");
            if (!File.Exists(path))
            {
                return dictionary;
            }
            foreach (string line in File.ReadAllLines(path))
            {
                int split = line.IndexOf('=');
                if (split > 0)
                {
                    dictionary[line.Substring(0, split)] = Unescape(line.Substring(split + 1));
                }
            }
            return dictionary;
        }

        public static bool SaveSettingsDictionaryToFile(Dictionary<string, string> dictionary)
        {
            File.WriteAllLines(DataFile("Settings.txt"), dictionary.Select(entry => entry.Key + "=" + Escape(entry.Value)));
            return true;
        }

        static string Escape(string value) { return (value ?? "").Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r"); }

        static string Unescape(string value)
        {
            var text = new System.Text.StringBuilder();
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] == '\\' && i + 1 < value.Length)
                {
                    char next = value[++i];
                    text.Append(next == 'n' ? '\n' : next == 'r' ? '\r' : next);
                }
                else
                {
                    text.Append(value[i]);
                }
            }
            return text.ToString();
        }

        internal static string PassedArgsFile { get { return DataFile("PassedCommandLineArgs.txt"); } }

        /// <summary>The command line another instance handed over, once; then it is cleared.</summary>
        public static string[] RetrievePassedCommandLineArgs()
        {
            try
            {
                string path = PassedArgsFile;
                if (!File.Exists(path))
                {
                    return null;
                }
                string[] args = File.ReadAllLines(path);
                File.Delete(path);
                return args;
            }
            catch (IOException)
            {
                return null;
            }
        }
    }

    /// <summary>Typed reads of appSettings values.</summary>
    public class ZaltefenConfigSettings
    {
        public static bool GetConfigValueAsBool(NameValueCollection settings, string key, bool defaultValue)
        {
            bool value;
            return ZaltefenWPFExtendedFunctionality.TryParseBool(settings?.Get(key), defaultValue, out value) ? value : defaultValue;
        }

        /// <summary>0 when the key is missing or not a number.</summary>
        public static double GetConfigValueAsDouble(NameValueCollection settings, string key)
        {
            double value;
            return double.TryParse(settings?.Get(key), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        /// <summary>Null when the key is missing.</summary>
        public static string GetConfigValueAsString(NameValueCollection settings, string key)
        {
            return settings?.Get(key);
        }
    }

    /// <summary>Registry reads.</summary>
    public class ZaltefenWindowsRegistry
    {
        public enum RegistryRootKeys
        {
            HKEY_CURRENT_USER,
            HKEY_LOCAL_MACHINE,
            HKEY_CURRENT_USER_AND_LOCAL_MACHINE,
        }

        /// <summary>The value as text; both hives are looked in current user first. Null when absent.</summary>
        public static string Read(RegistryRootKeys root, string subKey, string valueName)
        {
            var hives = new List<RegistryKey>();
            try
            {
                if (root != RegistryRootKeys.HKEY_LOCAL_MACHINE) hives.Add(Registry.CurrentUser);
                if (root != RegistryRootKeys.HKEY_CURRENT_USER) hives.Add(Registry.LocalMachine);
                foreach (RegistryKey hive in hives)
                {
                    using (RegistryKey key = hive.OpenSubKey(subKey))
                    {
                        object value = key?.GetValue(valueName);
                        if (value != null)
                        {
                            return Convert.ToString(value, CultureInfo.InvariantCulture);
                        }
                    }
                }
            }
            catch (Exception e) when (e is PlatformNotSupportedException || e is System.Security.SecurityException || e is UnauthorizedAccessException || e is IOException)
            {
            }
            return null;
        }
    }

    public static class ZaltefenWPFExtendedFunctionality
    {
        /// <summary>true/false, yes/no, on/off or a number (non-zero is true).</summary>
        public static bool TryParseBool(string text, out bool value)
        {
            value = false;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            switch (text.Trim().ToLowerInvariant())
            {
                case "true": case "yes": case "on": value = true; return true;
                case "false": case "no": case "off": value = false; return true;
            }
            double number;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                value = number != 0;
                return true;
            }
            return false;
        }

        /// <summary>As above; value is defaultValue when the text doesn't parse.</summary>
        public static bool TryParseBool(string text, bool defaultValue, out bool value)
        {
            if (TryParseBool(text, out value))
            {
                return true;
            }
            value = defaultValue;
            return false;
        }
    }

    /// <summary>Common log: lines go to the attached instance.</summary>
    public abstract class ZaltefenCommonLogger
    {
        public enum ZaltefenCommonLoggingLevel
        {
            Verbose,
            Debug,
            Info,
            Warning,
            Error,
        }

        public static ZaltefenCommonLogger LoggingInstance;

        public static void WriteLine(string logline)
        {
            WriteLine(logline, ZaltefenCommonLoggingLevel.Info);
        }

        public static void WriteLine(string logline, ZaltefenCommonLoggingLevel level)
        {
            LoggingInstance?.Log(logline, level);
        }

        public abstract void Log(string logline, ZaltefenCommonLoggingLevel level);
    }

    public static class ZaltefenConversion
    {
        /// <summary>HTML character references in names from the server, such as &amp;amp;, become their characters.</summary>
        public static string ConvertSpecialChars(string text)
        {
            return text == null ? "" : WebUtility.HtmlDecode(text);
        }

        /// <summary>"#RGB", "#RRGGBB", "#AARRGGBB" or a colour name; transparent when it can't be read.</summary>
        public static Color ConvertStringToColor(string text)
        {
            try
            {
                return (Color)ColorConverter.ConvertFromString(text);
            }
            catch (Exception e) when (e is FormatException || e is NotSupportedException || e is NullReferenceException)
            {
                return Colors.Transparent;
            }
        }

        /// <summary>An image from base64 text (optionally a data: URI); null when it doesn't decode.</summary>
        public static ImageSource ConvertBase64StringToImageSource(string base64)
        {
            try
            {
                int comma = base64.IndexOf(',');
                byte[] bytes = Convert.FromBase64String(base64.StartsWith("data:") ? base64.Substring(comma + 1) : base64);
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = new MemoryStream(bytes);
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch (Exception e) when (e is FormatException || e is NotSupportedException || e is NullReferenceException || e is ArgumentException)
            {
                return null;
            }
        }
    }

    /// <summary>What the app is and where it runs.</summary>
    public static class ZaltefenWindowsEnvironment
    {
        public static Application AppCurrent;
        public static string AppGuid = "";
        public static string AppName = "App";
        public static string AppVersion = "";
        public static bool LogStartup;
        static Mutex instanceMutex;

        public static string CurrentDirectory { get { return AppDomain.CurrentDomain.BaseDirectory; } }
        public static bool Is64BitOs { get { return Environment.Is64BitOperatingSystem; } }
        public static OperatingSystem OsVersion { get { return Environment.OSVersion; } }

        /// <summary>AppName's folder under the local (or roaming) application data.</summary>
        public static string GetDefaultOutputFileDirectory(bool useRoamingFolder)
        {
            return Path.Combine(Environment.GetFolderPath(useRoamingFolder ? Environment.SpecialFolder.ApplicationData : Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), AppName);
        }

        /// <summary>
        /// True when another instance holds the app's named mutex; this command line is then
        /// handed to it (see ZaltefenSettings.RetrievePassedCommandLineArgs).
        /// </summary>
        public static bool CheckForOtherOpenInstances()
        {
            bool createdNew;
            instanceMutex = new Mutex(true, "Local\\" + AppName + "-" + AppGuid, out createdNew);
            if (!createdNew)
            {
                File.WriteAllLines(ZaltefenSettings.PassedArgsFile, Environment.GetCommandLineArgs());
            }
            return !createdNew;
        }

        public static bool CheckIsUserAdmin()
        {
            try
            {
                var principal = new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent());
                return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            }
            catch (PlatformNotSupportedException)
            {
                return false;
            }
        }

        /// <summary>
        /// The key=value pairs after the separator in any argument, keys upper-cased:
        /// "ditto:connect?ROOMCODE=abc&amp;x=1" gives ROOMCODE=abc and X=1.
        /// </summary>
        public static Dictionary<string, string> ParseCommandlineArguments(string[] args, string separator)
        {
            var parsed = new Dictionary<string, string>();
            foreach (string arg in args ?? new string[0])
            {
                int start = arg.IndexOf(separator, StringComparison.Ordinal);
                if (start < 0)
                {
                    continue;
                }
                foreach (string pair in arg.Substring(start + separator.Length).Split('&'))
                {
                    int split = pair.IndexOf('=');
                    if (split > 0)
                    {
                        parsed[pair.Substring(0, split).Trim().ToUpperInvariant()] = Uri.UnescapeDataString(pair.Substring(split + 1).Trim().TrimEnd('/'));
                    }
                }
            }
            return parsed;
        }
    }

    /// <summary>A window's place on the screen.</summary>
    public class WindowPosition
    {
        public double Left;
        public double Top;
        public double Width;
        public double Height;

        public WindowPosition() { }

        public WindowPosition(Window window)
        {
            Left = window.Left;
            Top = window.Top;
            Width = window.Width;
            Height = window.Height;
        }

        /// <summary>"left,top,width,height"; null when the text doesn't hold four numbers.</summary>
        public static WindowPosition ParseFromString(string text, char separator)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            string[] parts = text.Split(separator);
            var values = new double[4];
            if (parts.Length != 4 || parts.Where((p, i) => !double.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])).Any())
            {
                return null;
            }
            return new WindowPosition { Left = values[0], Top = values[1], Width = values[2], Height = values[3] };
        }

        /// <summary>Moves the window here unless that would put it off every screen.</summary>
        public bool ApplyPositionToWindow(Window window)
        {
            Rect screen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop, SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
            if (!screen.IntersectsWith(new Rect(Left, Top, Math.Max(1, Width), Math.Max(1, Height))))
            {
                return false;
            }
            window.Left = Left;
            window.Top = Top;
            window.Width = Width;
            window.Height = Height;
            return true;
        }

        public override string ToString()
        {
            return string.Join(",", new[] { Left, Top, Width, Height }.Select(v => v.ToString(CultureInfo.InvariantCulture)));
        }
    }

    /// <summary>
    /// Calls back with the window's position each time it moves (and is resized, if tracked), once
    /// it is loaded: the placement WPF makes while showing it is not reported.
    /// </summary>
    public class ZaltefenWPFWindowPositionTracker
    {
        public bool TrackSize = true;

        public static ZaltefenWPFWindowPositionTracker BeginTrackingWindowPosition(Window window, Action<Window, WindowPosition> positionChanged)
        {
            var tracker = new ZaltefenWPFWindowPositionTracker();
            window.LocationChanged += (sender, e) =>
            {
                if (window.IsLoaded)
                {
                    positionChanged(window, new WindowPosition(window));
                }
            };
            window.SizeChanged += (sender, e) =>
            {
                if (tracker.TrackSize && window.IsLoaded)
                {
                    positionChanged(window, new WindowPosition(window));
                }
            };
            return tracker;
        }
    }
}
