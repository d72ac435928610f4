/*
 * Starts the WPF application in a fixed order. The constructor opens a per-user startup log and
 * loads the en-US and current-culture string tables. It then checks OS version and bitness, plus
 * the .NET release when not installed, writes bundled binaries into a per-user References folder,
 * and hooks assembly resolution to load some assemblies from those files and others from embedded
 * manifest resources. Application_Startup fills shared environment settings, stops early if
 * another instance is open, and installs the domain-wide exception handler. Both
 * unhandled-exception paths write an error log, show a capped number of dialogs and delete the
 * extracted files. The static helpers read fields the constructor fills (ThisAssembly,
 * ResourceFiles, both language tables), so they rely on it having run first.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZaltefenWPFControls;
using ZaltefenWPFObjects;
using ZaltefenWPFUpdater;

namespace Ditto
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Used as the folder name under LocalApplicationData, as the text put in place of the
        /// ||APPNAME|| placeholder in translated messages, and, with spaces removed, as the prefix
        /// of error log file names.
        /// </summary>
        internal const string APPNAME            = "Ditto";
        /// <summary>
        /// Selects the subfolder under Resources/Variants from which GetProductVariantImageSource
        /// loads images such as the icon.
        /// </summary>
        internal const string VARIANT            = "Ditto";
        internal const string DEFAULTBRANDINGCOLOR    = "#1BCFC9";

        internal const string UPDATEENDPOINT32   = "https://updates.example/DittoConnect/Win32/";
        internal const string UPDATEENDPOINT64   = "https://updates.example/DittoConnect/Win64/";

        internal const string UPDATESTATSURL     = "https://updates.example/DittoReceiver/Windows/StatsReport/";
        internal const string SUPPORTEMAIL       = "support@updates.example";
        internal const string EXENAMEROOMCODESENTINEL = "_"; // if this character, then don't try and assume it's a filename
        internal const int MINROOMCODELENGTH = 3;

        /// <summary>
        /// Filled lazily by GetIcon; a null value means the icon has not been loaded yet or its
        /// last load failed.
        /// </summary>
        internal static ImageSource CachedIcon = null;
        /// <summary>
        /// Set once by the constructor from CheckIfInstalled. When true, the .NET check and the
        /// redistributable extraction are skipped, and the updater is given the application.
        /// </summary>
        static bool _IsInstalled = false;

        /// <summary>
        /// GracefullyHandleException returns without logging or showing anything once this many
        /// error dialogs are open at the same time.
        /// </summary>
        const int MAXOPENEXCEPTIONMESSAGECOUNT = 3;
        static int OpenExceptionMessageCount   = 0;

        /// <summary>
        /// Starts true. CheckForOtherOpenInstances sets it to false when another instance is
        /// already running, and other code can read it to decide whether to open windows.
        /// </summary>
        internal static bool AllowToOpen = true;

        /// <summary>
        /// Current-culture strings. GetLanguageString looks here first and then in the en-US table
        /// below, returning null when neither table has the key.
        /// </summary>
        static Dictionary<string, string> LanguageDictionary        = null;
        static Dictionary<string, string> NeutralLanguageDictionary = null;

        /// <summary>
        /// Chooses the log that GetResource and ParseLanguageDictionary write to: the startup log
        /// while false, the common logger once true.
        /// </summary>
        internal static bool HasStartedUp   = false;
        internal static Version ThisAppVersion = null;
        /// <summary>
        /// Stays -1 until the constructor reads the current process id. GetParentProcess puts this
        /// value into its WMI query.
        /// </summary>
        internal static int ThisProcessId      = -1;
        /// <summary>
        /// Maps each bundled file name to its target directory. The same map drives extraction in
        /// PrepareDirectoriesAndFiles and deletion in CleanUpResourceFiles and on fatal errors.
        /// </summary>
        static Dictionary<string, string> ResourceFiles = null;

        internal static System.Windows.Media.Color BrandingColor;

        internal static string CompanyName;

        /// <summary>
        /// Resolves to LocalApplicationData\Ditto\References. The constructor deletes it and
        /// recreates it on each launch before writing the bundled files into it.
        /// </summary>
        public static string ResourceFileOutputDirectory;
        internal static Assembly ThisAssembly;

        /// <summary>
        /// LoadLibrary and FreeLibrary are called by CheckLibrary to probe whether a native library
        /// can be loaded.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "FreeLibrary", SetLastError = true)]
        static extern bool FreeLibrary(IntPtr hModule);

        [DllImport("kernel32", EntryPoint = "LoadLibrary", SetLastError = true)]
        static extern IntPtr LoadLibrary(string lpFileName);

        internal static bool IsInstalled
        {
            get { return _IsInstalled; }
        }

        /// <summary>
        /// The order below matters. Log paths are set before logging is turned on. The language
        /// tables are loaded before any check that shows a translated message. ResourceFiles is
        /// filled before cleanup and extraction. The resolve hook is attached last, once the files
        /// exist.
        /// </summary>
        public App()
        {
            ThisAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            // Scans all custom attributes. If several AssemblyCompanyAttribute instances appear,
            // the last one wins; if none appears, CompanyName stays null.
            foreach (object attribute in ThisAssembly.GetCustomAttributes(false))
                if ((attribute != null) && attribute.GetType() == typeof(AssemblyCompanyAttribute))
                {
                    AssemblyCompanyAttribute company = (AssemblyCompanyAttribute)attribute;
                    if (company != null)
                    {
                        CompanyName = company.Company;
                    }
                }

            // These paths must be set before LogDittoStartup is turned on, because
            // DittoStartupLogWriteLine appends to DittoStartupLogFilePath.
            ResourceFileOutputDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), APPNAME, "References");
            DittoStartupLogDirectoryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), APPNAME);
            DittoStartupLogFilePath      = Path.Combine(DittoStartupLogDirectoryPath, "startup.log");

            // Until this point DittoStartupLogWriteLine returns at once, so nothing is written
            // before the paths above exist.
            LogDittoStartup = true;
            // Each launch starts with a fresh startup.log. CreateDittoStartupLog only ensures the
            // directory exists, and the file itself is created by the first append. If the
            // directory cannot be made, logging is switched off again.
            ClearDittoStartupLog();
            CreateDittoStartupLog();
            DittoStartupLogWriteLine("App opened");
            // - reading assembly data
            if (ThisAssembly != null && ThisAssembly.GetName() != null)
            {
                ThisAppVersion = ThisAssembly.GetName().Version;
            }
            DittoStartupLogWriteLine("App version: " + (ThisAppVersion == null ? "[null]" : ThisAppVersion.ToString()));
            // - establish if installed
            _IsInstalled = CheckIfInstalled();
            DittoStartupLogWriteLine("App is installed: " + IsInstalled.ToString());
            // - set up language resources
            try
            {
                DittoStartupLogWriteLine("Setting up language resources");
                // The culture must be set before the tables load, because
                // CheckMeetsMinimumRequirements and later checks show messages through
                // GetLanguageString.
                Ditto.Properties.Resources.Culture = System.Globalization.CultureInfo.CurrentCulture;
                DittoStartupLogWriteLine("  setting up neutral language dictionary");
                // The en-US table is loaded first as the fallback. ParseLanguageDictionary resets
                // LanguageDictionary to null as a side effect, so the current-culture table has to
                // be assigned after this call, as the next line does.
                NeutralLanguageDictionary = GetLanguageDictionaryWithCultureInfo(new System.Globalization.CultureInfo("en-US"));
                DittoStartupLogWriteLine("  setting up current culture language dictionary");
                LanguageDictionary        = GetLanguageDictionaryWithCultureInfo(Ditto.Properties.Resources.Culture);
            }
            catch (Exception ex)
            {
                DittoStartupLogWriteLine("Failed to setup language resources.  Exception: " + ex.Message);
                // The message is a literal because no string table is available here. Shutdown
                // only requests an exit, so the return is what stops the rest of the constructor
                // from running.
                MessageBox.Show("Unable to setup language resources.  Must close.");
                Application.Current.Shutdown();
                return;
            }

            // - check for installation conditions necessary to run app
            if (!CheckMeetsMinimumRequirements())
            {
                DittoStartupLogWriteLine("Failed min requirements check.  Shutting down.");
                // CheckMeetsMinimumRequirements has already shown the user a translated message
                // before returning false.
                Application.Current.Shutdown();
                return;
            }
            // - determine process
            DittoStartupLogWriteLine("Establishing process ID");
            // GetParentProcess needs this id to find this process's row in the WMI query.
            ThisProcessId = System.Diagnostics.Process.GetCurrentProcess().Id;
            DittoStartupLogWriteLine("Perform checks for if app can open/run.");
            // - check if necessary libraries exist, if app is NOT installed
            if (!IsInstalled && !DetectMissingRequirements())
            {
                // Reached only for copies that are not installed and that fail the .NET release
                // check. DetectMissingRequirements has already shown the message.
                DittoStartupLogWriteLine("Failed necessary libraries check.  Shutting down.");
                Application.Current.Shutdown();
                return;
            }

            DittoStartupLogWriteLine("Passed checks needed to startup");
            DittoStartupLogWriteLine("Setting up assembly resource list");
            // - build resource assembly list, needed to see what to clean up
            ResourceFiles = new Dictionary<string, string>();
            // Dictionary.Add throws on a repeated name, so each file name may appear only once. A
            // name with no matching case in PrepareDirectoriesAndFiles' switch is skipped during
            // extraction but is still deleted during cleanup.
            ResourceFiles.Add("SenderManaged.dll",      ResourceFileOutputDirectory);
            ResourceFiles.Add("zlib.dll",               ResourceFileOutputDirectory);
            ResourceFiles.Add("avcodec-56.dll",         ResourceFileOutputDirectory);
            ResourceFiles.Add("avutil-54.dll",          ResourceFileOutputDirectory);
            ResourceFiles.Add("sqdnssd.dll",         ResourceFileOutputDirectory);
            ResourceFiles.Add("sqmDNSResponder.dll",    ResourceFileOutputDirectory);
            ResourceFiles.Add("Xceed.Wpf.Toolkit.dll",    ResourceFileOutputDirectory);
            
            ResourceFiles.Add("ZaltefenVAD.cab", ResourceFileOutputDirectory);
            ResourceFiles.Add("ZaltefenVADInstaller.exe", ResourceFileOutputDirectory);

            if (!IsInstalled && !DetectMissingRedistributables())
            {
                // DetectMissingRedistributables returns false as soon as one of its runtime
                // libraries is not found in the System folder. Only then, and only for copies that
                // are not installed, are the four runtime libraries added for extraction.
                DittoStartupLogWriteLine("Will extract redistributatbles");
                // - if app is 1) not installed and 2) specific redistributable checks say to proceed, then 
                ResourceFiles.Add("msvcp140.dll",           ResourceFileOutputDirectory);
                ResourceFiles.Add("ucrtbase.dll",           ResourceFileOutputDirectory);
                ResourceFiles.Add("vcruntime140.dll",       ResourceFileOutputDirectory);
                ResourceFiles.Add("vcruntime140_1.dll",     ResourceFileOutputDirectory);
            }

            DittoStartupLogWriteLine("Cleaning up old resource assemblies");
            // CleanUpResourceDirectory returns false when the directory is absent or could not be
            // deleted. In that case the listed files are removed one by one instead.
            if (!CleanUpResourceDirectory())
            {
                CleanUpResourceFiles();
            }
            else
            {
                // The one-second pause happens only after the whole directory was deleted, before
                // PrepareDirectoriesAndFiles recreates it.
                System.Threading.Thread.Sleep(1000);
            }
            // On failure PrepareDirectoriesAndFiles has already shown a translated message naming
            // the support address.
            if (!PrepareDirectoriesAndFiles())
            {
                DittoStartupLogWriteLine("Failed creation of necessary assembly resources.  Shutting down.");

                Application.Current.Shutdown();
                return;
            }
            // - set up to manage looking for assemblies / libraries
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(Application_ResolveAssembly);
            
            // Once attached, the hook can load SenderManaged and Xceed.Wpf.Toolkit from the files
            // just written.
            DittoStartupLogWriteLine("Declared assembly-resolve");
        }
        // Application Startup
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Runs after the constructor, so the string tables, ThisAppVersion and IsInstalled are
            // already set here.
            DittoStartupLogWriteLine("Processing startup");
            // - shared objects instantiation
            ZaltefenSettings.AppName                      = APPNAME;
            ZaltefenWindowsEnvironment.AppCurrent         = Application.Current;
            // Takes the first GuidAttribute on the executing assembly, so the assembly must carry
            // one for this cast to succeed.
            ZaltefenWindowsEnvironment.AppGuid            = ((System.Runtime.InteropServices.GuidAttribute)System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(System.Runtime.InteropServices.GuidAttribute), false).GetValue(0)).Value.ToString();
            ZaltefenWindowsEnvironment.AppName            = APPNAME;
            // Uses the same "[null]" placeholder as the constructor's version log line when the
            // version could not be read.
            ZaltefenWindowsEnvironment.AppVersion         = ThisAppVersion == null ? "[null]" : ThisAppVersion.ToString();
            ZaltefenWindowsEnvironment.LogStartup         = DittoConfigSettings.LogStartup;
            if (IsInstalled)
            {
                // Only installed copies hand the application to the updater.
                ZaltefenUpdater.AppCurrent = Application.Current;
            }

            // When another instance is open this returns early. The unhandled-exception handler
            // and localization are then never set up for this process, and AllowToOpen is false.
            bool AnotherInstanceOpen = CheckForOtherOpenInstances();
            if (AnotherInstanceOpen)
            {
                return;
            }
            DittoStartupLogWriteLine("   adding unhandled exception handler");
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            DittoStartupLogWriteLine("   applying language settings");
            bool debug = false;
            // A missing or unparsable ShowDebugMenuOptions setting leaves debug false, so the
            // configured language override applies only when that setting parses as true.
            if (!ZaltefenWPFExtendedFunctionality.TryParseBool(ConfigurationManager.AppSettings.Get("ShowDebugMenuOptions"), out debug)) debug = false;
            if (debug)
            {
                try
                {
                    // An invalid LanguageCode makes the CultureInfo constructor throw before
                    // anything is assigned, so the earlier culture and table stay in place. A
                    // valid code with no language file sets LanguageDictionary to null, and
                    // lookups then fall back to en-US.
                    Ditto.Properties.Resources.Culture = new System.Globalization.CultureInfo(DittoConfigSettings.LanguageCode);
                    LanguageDictionary           = GetLanguageDictionaryWithCultureInfo(Ditto.Properties.Resources.Culture);
                }
                catch (Exception ex)
                {
                    DittoStartupLogWriteLine("Unable to load language code.  Exception: " + ex.Message);
                }
            }
            // Applied after any override above, so the OK button text follows the final table.
            ApplyLocalization();
            DittoStartupLogWriteLine("  language settings applied");
        }

        private void Application_SessionEnding(object sender, SessionEndingCancelEventArgs e)
        {
            // Lets MainWindow close itself when the Windows session ends.
            Ditto.MainWindow.CloseBecauseOfAppSessionEnding();
        }
        void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject may be something other than an Exception. In that case a placeholder
            // exception is logged instead.
            Exception exception = e.ExceptionObject as Exception;
            if (exception == null)
                exception = new Exception("UNHANDLED EXCEPTION FROM CURRENT DOMAIN", null);

            // Handle the converted exception from the AppDomain, on the UI thread that owns the windows.
            Dispatcher.Invoke(() => GracefullyHandleException(exception));

            // Dispatcher.Invoke runs synchronously on the UI thread. Shutdown is therefore
            // requested only after the error dialog from the previous call has closed.
            Dispatcher.Invoke(() => Application.Current.Shutdown());
        }
        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            Exception exception = e.Exception;
            if (exception == null)
                exception = new Exception("UNHANDLED EXCEPTION FROM DISPATCHER", null);

            // Handle the converted exception from the Dispatcher.
            GracefullyHandleException(exception);

            // Marking the exception handled stops the dispatcher from rethrowing it, and the
            // explicit Shutdown then ends the application.
            e.Handled = true;
            Application.Current.Shutdown();
        }
        void GracefullyHandleException(Exception exception)
        {
            // A null exception is ignored. Once MAXOPENEXCEPTIONMESSAGECOUNT dialogs are open,
            // later errors are neither logged nor shown.
            if (exception == null) return;
            if (OpenExceptionMessageCount >= MAXOPENEXCEPTIONMESSAGECOUNT) return;
            // Log the exception    
            DateTime errorDateTime = DateTime.Now;
            // The file name uses the 24-hour "HH" format. For example, 2:05:09 PM on a given day
            // gives ...140509.log.
            string tempFilename = APPNAME.Replace(" ", "") + "Error_" + errorDateTime.ToString("yyyyMMddHHmmss") + ".log";
            // The output directory comes from ZaltefenWindowsEnvironment, using the roaming choice
            // stored in registry settings. The writer opens in append mode, so errors within the
            // same second share one file.
            string path = Path.Combine(ZaltefenWindowsEnvironment.GetDefaultOutputFileDirectory(DittoRegistrySettings.UseRoamingFolder), tempFilename);
            using (TextWriter tw = new StreamWriter(path, true))
            {
                tw.WriteLine("The error time: " + errorDateTime.ToShortDateString() + " " + errorDateTime.ToShortTimeString());
                // Writes the exception and then each InnerException in turn until the chain ends.
                while (exception != null)
                {
                    tw.WriteLine("Exception: " + exception.ToString());
                    exception = exception.InnerException;
                }
            }
            MessageWindow messageBox = new MessageWindow("Ditto has encountered an error and must now close. A log has been created at " + path);
            App app = (App)Application.Current;
            // The dialog gets an owner only when the main window is a MainWindow and currently
            // visible. Otherwise the dialog is centred on the screen.
            if (app.MainWindow != null && app.MainWindow.GetType() == typeof(MainWindow))
            {
                MainWindow window = (MainWindow)app.MainWindow;
                if (window != null)
                {
                    if (window.IsVisible)
                    {
                        messageBox.Owner = window;
                    }
                }
            }

            if (messageBox.Owner == null)
            {
                messageBox.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            else
            {
                // Makes sure the owner is shown and active so the modal dialog appears in front of
                // it.
                Window owner = messageBox.Owner;
                if (!owner.IsVisible) owner.Show();
                if (!owner.IsActive) owner.Activate();
            }

            // The counter tracks dialogs currently open. It is raised before the modal ShowDialog
            // blocks and lowered when the dialog returns.
            OpenExceptionMessageCount++;
            try
            {
                messageBox.ShowDialog();
                OpenExceptionMessageCount--;
            }
            catch
            { }

            // Deletes the extracted binaries before the application is shut down by the calling
            // handler.
            CleanUpResourceFiles();
        }
        void ApplyLocalization()
        {
            // Sets the default OK caption for every MessageWindow created after this call.
            MessageWindow.OkButtonDefaultText = GetLanguageString("OK");
        }
        bool CheckForOtherOpenInstances()
        {
            // - because we've enabled a single-shot/multiple instance stop
            //      unhandled exceptions CAN BE THROWN during Application.OnStartup AND Application_StartupUri
            //      if the instance check has failed
            //      catching these doesn't always stop the app from displaying a window since
            //      Show/Close events are not guaranteed order - since they're always queued into the main thread
            AllowToOpen = !ZaltefenWindowsEnvironment.CheckForOtherOpenInstances();
            if (!AllowToOpen)
            {
                DittoStartupLogWriteLine("Another instance of this app already open.");
            }
            // Returns true when another instance is open, which is the inverse of AllowToOpen.
            return !AllowToOpen;
        }
        Dictionary<string, string> GetLanguageDictionaryWithCultureInfo(System.Globalization.CultureInfo cultureInfo)
        {
            // A null culture yields a null table, and GetLanguageString then skips that table.
            if (cultureInfo == null) return null;
            DittoStartupLogWriteLine("GetLanguageDictionaryWithCultureInfo " + cultureInfo.DisplayName);
            System.Windows.Resources.StreamResourceInfo streamResourceInfo = null;
            // Tries the two-letter file first, then the full tag. For fr-CA, fr.xml is tried and
            // fr-CA.xml is used only if fr.xml is missing.
            streamResourceInfo = GetResource("Resources/Languages/" + cultureInfo.TwoLetterISOLanguageName + ".xml");
            if (streamResourceInfo == null) streamResourceInfo = GetResource("Resources/Languages/" + cultureInfo.IetfLanguageTag + ".xml");
            // A missing resource gives a null stream info, which ParseLanguageDictionary turns
            // into a null table.
            return ParseLanguageDictionary(streamResourceInfo);
        }
        #region Static Methods
        /// <summary>
        /// Handles assembly loads the runtime could not satisfy. Each branch rebuilds a file name
        /// from the part of the display name before the first comma.
        /// </summary>
        static Assembly Application_ResolveAssembly(object sender, ResolveEventArgs args)
        {
            if (args == null) return null;
            string assemblyName = args.Name;
            if (string.IsNullOrEmpty(assemblyName)) return null;
            DittoStartupLogWriteLine("Application assembly resolve request: " + assemblyName.ToString());

            // Requests for ditto.resources assemblies are left unresolved by this handler.
            if (assemblyName.ToLower().StartsWith("ditto.resources"))
            {
                return null;
            }
            if (assemblyName.ToLower().StartsWith("zaltefen") || assemblyName.ToLower().StartsWith("newtonsoft"))
            {
                // "zaltefen" and "newtonsoft" assemblies are loaded straight from manifest
                // resources of this assembly and are never written to disk. Matching is by prefix,
                // case-insensitive.
                return LoadAssemblyFromEmbeddedResources(assemblyName.Substring(0, assemblyName.IndexOf(',')) + ".dll");
            }
            if (assemblyName.ToLower().StartsWith(("sendermanaged")))
            {

                string resourceFilename = assemblyName.Substring(0, assemblyName.IndexOf(',')) + ".dll";
                string resourceFilePath = Path.Combine(ResourceFileOutputDirectory, resourceFilename);
                if (File.Exists(resourceFilePath))
                {
                    return Assembly.LoadFile(resourceFilePath);
                }
            }
            // Unlike the branches above, this one matches anywhere in the name rather than only at
            // the start. It also loads from the extracted file.
            if (assemblyName.ToLower().Contains(("Xceed.Wpf.Toolkit".ToLower())))
            {

                string resourceFilename = assemblyName.Substring(0, assemblyName.IndexOf(',')) + ".dll";
                string resourceFilePath = Path.Combine(ResourceFileOutputDirectory, resourceFilename);
                if (File.Exists(resourceFilePath))
                {
                    return Assembly.LoadFile(resourceFilePath);
                }
            }
            // Any other name is left unresolved here.
            return null;
        }
        static bool CheckDotNETVersion(int requiredVersion)
        {
            // 379893 = .NET 4.5.2
            DittoStartupLogWriteLine("Checking .NET version");
            // Reads the Release value as a string; an absent key or value gives null and fails the
            // check.
            string version = DittoReadRegistry(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Release");
            if (string.IsNullOrWhiteSpace(version))
            {
                DittoStartupLogWriteLine("Could not retrieve .NET version from registry.");
                return false;
            }
            DittoStartupLogWriteLine(".NET version from registry: " + version);
            int majorVersion = 0;
            try
            {
                // A non-numeric value makes Convert.ToInt32 throw, and the check then fails
                // instead of crashing.
                majorVersion = Convert.ToInt32(version);
            }
            catch (Exception ex) 
            {
                DittoStartupLogWriteLine("Failed to convert version string to int for comparison");
                DittoStartupLogWriteLine("  Exception: " + ex.Message);
                return false;
            }
            
            // Compares against the caller's value. With 379893 from DetectMissingRequirements, a
            // Release of 300000 fails and 400000 passes.
            if (majorVersion < requiredVersion)
            {
                DittoStartupLogWriteLine("Doesn't meet minimum .NET version");
                return false;
            }
            DittoStartupLogWriteLine(".NET version above minimum");
            return true;
        }
        static bool CheckIfInstalled()
        {
            // InstallData.txt
            bool installed = false;
            // The copy counts as installed only when InstallData.txt sits in the application's
            // base directory. The file's content is not read.
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InstallData.txt");
            if (!string.IsNullOrEmpty(path))
            {
                DittoStartupLogWriteLine("Checking for install data at " + path);
                try
                {
                    if (File.Exists(path))
                    {
                        installed = true;
                    }
                }
                catch (Exception ex)
                {
                    DittoStartupLogWriteLine("Unable to check install data. Exception: " + ex.Message);
                }
            }
            else
            {
                DittoStartupLogWriteLine("Unable to generate path for checking install data");
            }
            return installed;
        }
        static bool CheckLibrary(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }
            DittoStartupLogWriteLine("Checking for library " + path);
            // A successful load is released again at once, so probing leaves no library loaded.
            IntPtr libraryPointer = LoadLibrary(path);
            bool Existed = false;
            if (libraryPointer != IntPtr.Zero)
            {
                Existed = true;
                DittoStartupLogWriteLine("  Found library");
                FreeLibrary(libraryPointer);
            }
            else
            {
                DittoStartupLogWriteLine("  Library not found (load library)");
            }

            // verify existance
            if (File.Exists(path))
            {
                // Either a successful load or the file's presence on disk is enough to pass.
                DittoStartupLogWriteLine("  File exists.  Allow to proceed");
                Existed = true;
            }
            return Existed;
        }

        static bool CheckMeetsMinimumRequirements()
        {
            DittoStartupLogWriteLine("Checking if environment meets minimum requirements");

            // 1) check OS VERSION
            int minOSMajorVersion = 6; // NT 6.x
            int minOSMinorVersion = 1; // 6.1 = Windows 7
            DittoStartupLogWriteLine("Checking OS version");
            // Examples: version 5.1 fails the major check, 6.0 fails the minor check, and 6.1
            // passes. 10.0 also passes because the minor part is compared only when the major part
            // is exactly 6.
            OperatingSystem os = System.Environment.OSVersion;
            DittoStartupLogWriteLine("  OS Version: " + os.Version.ToString());

            if (os.Version.Major < minOSMajorVersion)
            {
                DittoStartupLogWriteLine("  OS version major less than " + minOSMajorVersion.ToString());
                MessageBox.Show(GetLanguageString("ErrorMessage_OsMinVersion"));
                return false;
            }
            if (os.Version.Major == minOSMajorVersion)
            {
                DittoStartupLogWriteLine("  OS version major matches min");
                if (os.Version.Minor < minOSMinorVersion)
                {
                    DittoStartupLogWriteLine("  OS version minor less than " + minOSMinorVersion.ToString());
                    MessageBox.Show(GetLanguageString("ErrorMessage_OsMinVersion"));
                    return false;
                }
            }

            // Checking if OS is 64-bit or not.....also if the platform is 64-bit or not also!
            DittoStartupLogWriteLine("Checking bitness");
            // A 32-bit process on a 64-bit OS fails here, as does the reverse, and a message
            // naming the required bitness is shown.
            bool is64BitProcess   = System.Environment.Is64BitProcess;
            bool is64BitOperatingSystem = System.Environment.Is64BitOperatingSystem;
            DittoStartupLogWriteLine("  is 64-bit process:  " + is64BitProcess.ToString());
            DittoStartupLogWriteLine("  is 64-bit OS:       " + is64BitOperatingSystem.ToString());

            // process bitness must match the OS bitness, otherwise show a translated error
            if (is64BitProcess != is64BitOperatingSystem)
            {
                DittoStartupLogWriteLine("  bitness doesn't match");
                // The translated text carries the ||APPNAME|| and ||BITNESS|| placeholders, which
                // are filled here.
                string errorMessage = GetLanguageString("ErrorMessage_Bitness").Replace("||APPNAME||", APPNAME);
                DittoStartupLogWriteLine("  retrieved error message");
                // A 64-bit process on a 32-bit OS is told to use the 32-bit build. A 32-bit
                // process on a 64-bit OS is told to use the 64-bit build.
                if (is64BitProcess)
                {
                    errorMessage = errorMessage.Replace("||BITNESS||", GetLanguageString("32Bit"));
                }
                else
                {
                    errorMessage = errorMessage.Replace("||BITNESS||", GetLanguageString("64Bit"));
                }
                DittoStartupLogWriteLine("  errorMessage: " + errorMessage);
                MessageBox.Show(errorMessage);
                return false;
            }

            return true;
        }
        internal static bool CleanUpResourceDirectory()
        {
            bool success;
            // Returns false when there is nothing to delete, so the constructor falls back to
            // per-file cleanup, which then finds no files.
            if (string.IsNullOrEmpty(ResourceFileOutputDirectory) || !Directory.Exists(ResourceFileOutputDirectory))
            {
                return false;
            }
            DittoStartupLogWriteLine("Cleaning up resource directory");
            try
            {
                // The delete is recursive. Any file that cannot be removed makes it throw, and the
                // method then reports false.
                Directory.Delete(ResourceFileOutputDirectory, true);
                success = true;
            }
            catch (Exception ex)
            {
                DittoStartupLogWriteLine("Unable to delete resource file directory. Exception: " + ex.Message);
                success = false;
            }
            return success;
        }

        internal static void CleanUpResourceFiles()
        {
            // ResourceFiles is null until the constructor fills it, so a call before that does
            // nothing.
            if (ResourceFiles != null && ResourceFiles.Count > 0)
            {
                DittoStartupLogWriteLine("Cleaning up installed resource files.");
                foreach (KeyValuePair<string, string> dataPoint in ResourceFiles)
                {
                    string resourceFilename = dataPoint.Key;
                    string resourceDirectory = dataPoint.Value;
                    if (!string.IsNullOrEmpty(resourceFilename) && !string.IsNullOrEmpty(resourceDirectory))
                    {
                        string resourceFilePath = Path.Combine(resourceDirectory, resourceFilename);
                        if (File.Exists(resourceFilePath))
                        {
                            try
                            {
                                File.Delete(resourceFilePath);
                            }
                            catch (Exception ex)
                            {
                                DittoStartupLogWriteLine("Unable to clean up temporary file.");
                                DittoStartupLogWriteLine("File: " + resourceFilePath);
                                DittoStartupLogWriteLine("Exception: " + ex.Message);
                                // The first file that cannot be deleted ends the whole pass, and
                                // later entries in the map are not attempted.
                                return;
                            }
                            // Waits up to 10 × 100 ms, about one second, for the file to
                            // disappear, then moves on whether or not it is gone.
                            int waitCount = 0;
                            while (File.Exists(resourceFilePath))
                            {
                                if (waitCount == 10)
                                {
                                    DittoStartupLogWriteLine("System taking too long to delete file");
                                    break;
                                }
                                System.Threading.Thread.Sleep(100);
                                waitCount++;
                            }
                        }
                    }
                }
            }
        }

        static void CommonLogWriteLine(string message)
        {
            // Used for resource and language errors once HasStartedUp is true, in place of the
            // startup log.
            ZaltefenCommonLogger.WriteLine(message);
        }
        static bool DetectMissingRedistributables()
        {
            DittoStartupLogWriteLine("Detecting missing redistributables");
            // vcruntime140_1.dll is checked only when running as a 64-bit process.
            List<string> missingLibs = new List<string>();
            missingLibs.Add("msvcp140.dll");
            missingLibs.Add("ucrtbase.dll");
            missingLibs.Add("vcruntime140.dll");
            if (Environment.Is64BitProcess)
            {
                missingLibs.Add("vcruntime140_1.dll");
            }
            if (missingLibs != null && missingLibs.Count > 0)
            {
                DittoStartupLogWriteLine("Detecting VCRedist");
                
                foreach (string missingLib in missingLibs)
                {
                    if (!string.IsNullOrWhiteSpace(missingLib))
                    {
                        // Each name is looked for in the System folder, where CheckLibrary accepts
                        // either a successful load or the file being present.
                        if (CheckLibrary(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), missingLib)) == false)
                        {
                            DittoStartupLogWriteLine("      needs redistributables extracted for " + missingLib);
                            // Returns false on the first missing library, which tells the
                            // constructor to extract the bundled runtime libraries.
                            return false;
                        }
                    }
                }
            }
            // True means every checked library was found.
            return true;
        }
        static bool DetectMissingRequirements()
        {
            DittoStartupLogWriteLine("Detecting missing requirements");
            // .NET REQUIRED VERSION CHECK
            if (!CheckDotNETVersion(379893))
            {
                // Fills the ||APPNAME|| and ||DOTNETVERSION|| placeholders of the translated
                // message before showing it.
                string errorMessage = GetLanguageString("ErrorMessage_DotNET").Replace("||APPNAME||", APPNAME).Replace("||DOTNETVERSION||", "4.5.2");
                DittoStartupLogWriteLine("  errorMessage: " + errorMessage);
                MessageBox.Show(errorMessage);
                return false;
            }
            return true;
        }
        internal static System.IO.Stream GetEmbeddedResource(string relativeResourcePath)
        {
            // Manifest resource names use dots, so "Resources/Icon.ico" becomes
            // "Resources.Icon.ico" and matches any resource whose name ends with it.
            relativeResourcePath = relativeResourcePath.Replace("/", ".");
            // When several resources end with the same text, the first one listed wins.
            IEnumerable<string> resources = ThisAssembly.GetManifestResourceNames().Where(s => s.EndsWith(relativeResourcePath));
            if (resources.Count() > 0)
            {
                string resourcePath = resources.First();
                // The caller receives the open stream and must dispose of it.
                return ThisAssembly.GetManifestResourceStream(resourcePath);
            }
            return null;
        }
        internal static ImageSource GetIcon()
        {
            // Only a successful load is kept. A null result leads to another load attempt on the
            // next call.
            if (CachedIcon == null)
            {
                CachedIcon = GetProductVariantImageSource("Icon.ico");
            }
            return CachedIcon;
        }
        internal static string GetLanguageString(string key)
        {
            // A table that is null or empty is skipped. The current culture is checked before the
            // en-US table.
            if (LanguageDictionary != null && LanguageDictionary.Count > 0)
            {
                if (LanguageDictionary.ContainsKey(key))
                {
                    return LanguageDictionary[key];
                }
            }
            if (NeutralLanguageDictionary != null && NeutralLanguageDictionary.Count > 0)
            {
                if (NeutralLanguageDictionary.ContainsKey(key))
                {
                    return NeutralLanguageDictionary[key];
                }
            }
            // Callers such as the requirement checks call Replace on the result, so the keys they
            // use need to exist in at least one table.
            return null;
        }
        static System.Diagnostics.Process GetParentProcess()
        {
            // Asks WMI for the ParentProcessId of the row whose ProcessId is ThisProcessId, so the
            // constructor must have set that id first.
            string query = string.Format("SELECT ParentProcessId FROM Win32_Process WHERE ProcessId = {0}", ThisProcessId);
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", query);
            var handler = searcher.Get().GetEnumerator();
            handler.MoveNext();
            ManagementBaseObject queryObj = handler.Current;
            if (queryObj == null)
            {
                return null;
            }
            DittoStartupLogWriteLine("  queryObj: " + queryObj.ToString());
            // WMI returns ParentProcessId as an unsigned integer, so it is unboxed as uint before
            // being compared and converted.
            var parentId = (uint)queryObj["ParentProcessId"];
            DittoStartupLogWriteLine("  parent process id: " + parentId.ToString());
            // A parent id equal to this process's own id is treated as having no parent.
            if (parentId == ThisProcessId)
            {
                return null;
            }
            // Process.GetProcessById throws when no process with that id is running.
            return System.Diagnostics.Process.GetProcessById((int)parentId);
        }
        internal static ImageSource GetProductVariantImageSource(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            BitmapFrame image = null;

            try
            { 
                // For Icon.ico the URI ends in ";component/Resources/Variants/Ditto/Icon.ico", and
                // the assembly name is read at run time.
                image = BitmapFrame.Create(
                    new Uri(@"pack://application:,,,/" + Assembly.GetExecutingAssembly().GetName().Name + ";component/" + "Resources/Variants/" + VARIANT + "/" + path, UriKind.RelativeOrAbsolute));
            }
            catch { }
            // Any failure to create the frame is swallowed, so the result is null.
            return image;
        }

        internal static System.Windows.Resources.StreamResourceInfo GetResource(string relativeResourcePath)
        {
            if (string.IsNullOrEmpty(relativeResourcePath))
            {
                return null;
            }
            string testCopy = "GetResource " + relativeResourcePath;
            // Requests are logged only during startup, to the startup log.
            if (!HasStartedUp)
            {
                DittoStartupLogWriteLine(testCopy);
            }
            System.Windows.Resources.StreamResourceInfo streamResourceInfo = null;
            try
            {
                // A missing resource makes GetResourceStream throw. That error is logged and null
                // is returned.
                streamResourceInfo = Application.GetResourceStream(GetResourceUri(relativeResourcePath));
            }
            catch (Exception ex)
            {
                string logMessage = "Unable to find resource " + relativeResourcePath + ". Exception: " + ex.Message;
                if (!HasStartedUp)
                {
                    DittoStartupLogWriteLine(logMessage);
                }
                else
                {
                    CommonLogWriteLine(logMessage);
                }
            }
            return streamResourceInfo;
        }
        internal static Uri GetResourceUri(string relativeResourcePath)
        {
            // Builds a pack URI that points at a resource compiled into this assembly.
            string resourceUri = "pack://application:,,,/" + Assembly.GetExecutingAssembly().GetName().Name + ";component/" + relativeResourcePath;
            return new Uri(resourceUri, UriKind.RelativeOrAbsolute);
        }
        private static Assembly LoadAssemblyFromEmbeddedResources(string name)
        {
            // Matches any manifest resource whose name ends with the given file name. The first
            // match is used.
            IEnumerable<string> resources = ThisAssembly.GetManifestResourceNames().Where(s => s.EndsWith(name));
            if (resources.Count() > 0)
            {
                string resourceName = resources.First();
                using (Stream stream = ThisAssembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null) return null;
                    // The buffer is sized to the stream's full length and filled with a single
                    // Read call.
                    byte[] data = new byte[stream.Length];
                    stream.Read(data, 0, data.Length);
                    // The assembly is loaded from memory and never written to disk.
                    return Assembly.Load(data);
                }
            }
            return null;
        }
        static Dictionary<string, string> ParseLanguageDictionary(System.Windows.Resources.StreamResourceInfo info)
        {
            // Clears the shared current-culture table on every call. Callers must assign the
            // returned table afterwards if they want it used.
            LanguageDictionary = null;
            if (info == null) return null;

            System.Xml.XmlDocument xmlDocument = new System.Xml.XmlDocument();
            // With no resolver, the parser does not fetch external DTDs or entities referenced by
            // the file.
            xmlDocument.XmlResolver = null;
            try
            {
                xmlDocument.Load(info.Stream);
            }
            catch (Exception ex)
            {
                string logMessage = "Unable to load language dictionary. Exception: " + ex.Message;
                if (!HasStartedUp)
                {
                    DittoStartupLogWriteLine(logMessage);
                }
                else
                {
                    CommonLogWriteLine(logMessage);
                }
                return null;
            }
            if (xmlDocument == null)
            {
                string logMessage = "Unable to read language dictionary.";
                if (!HasStartedUp)
                {
                    DittoStartupLogWriteLine(logMessage);
                }
                else
                {
                    CommonLogWriteLine(logMessage);
                }
                return null;
            }
            // Only direct children of the root element are examined.
            System.Xml.XmlNodeList xmlNodeList = xmlDocument.DocumentElement.ChildNodes;
            if (xmlNodeList == null || xmlNodeList.Count < 1)
            {
                string logMessage = "Language dictionary doesn't contain any data.";
                if (!HasStartedUp)
                {
                    DittoStartupLogWriteLine(logMessage);
                }
                else
                {
                    CommonLogWriteLine(logMessage);
                }
                return null;
            }
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            for (int i = 0; i < xmlNodeList.Count; i++) // allows us to skip nodes
            {
                System.Xml.XmlNode node = xmlNodeList[i];
                // Only elements named entry, in any case, that carry a key attribute are used; for
                // example, <entry key="OK">OK</entry>.
                if (node.Name.ToUpperInvariant() != "ENTRY") continue;
                if (node.Attributes["key"] == null) continue;
                string key = node.Attributes["key"].Value;
                string value = node.InnerText;
                // Entries with an empty key or empty text are skipped. A repeated key keeps the
                // value of its last occurrence.
                if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(value))
                {
                    if (dictionary.ContainsKey(key))
                    {
                        dictionary.Remove(key);
                    }
                    dictionary.Add(key, value);
                }
            }
            return dictionary;
        }
        static bool PrepareDirectoriesAndFiles()
        {
            DittoStartupLogWriteLine("Preparing directories and files");
            // An existing directory is reused; only a missing one is created.
            if (!Directory.Exists(ResourceFileOutputDirectory))
            {
                try
                {
                    Directory.CreateDirectory(ResourceFileOutputDirectory);
                }
                catch (Exception ex)
                {
                    // The translated message carries the ||APPNAME|| and ||SUPPORTEMAIL||
                    // placeholders, which are filled before it is shown.
                    MessageBox.Show(GetLanguageString("ErrorMessage_UnableToStoreTempFiles").Replace("||APPNAME||", APPNAME).Replace("||SUPPORTEMAIL||", SUPPORTEMAIL));
                    DittoStartupLogWriteLine("Unable to create directory to store temporary files.");
                    DittoStartupLogWriteLine("Directory: " + ResourceFileOutputDirectory);
                    DittoStartupLogWriteLine("Exception: " + ex.Message);
                    return false;
                }
            }
            else
            {
                DittoStartupLogWriteLine("Directory already exists: " + ResourceFileOutputDirectory);
            }
            DittoStartupLogWriteLine("Creating files.");
            foreach (KeyValuePair<string, string> dataPoint in ResourceFiles)
            {
                string resourceFilename = dataPoint.Key;
                string resourceDirectoryPath = dataPoint.Value;
                if (!string.IsNullOrEmpty(resourceFilename) && !string.IsNullOrEmpty(resourceDirectoryPath))
                {
                    DittoStartupLogWriteLine("Getting file data to install: " + resourceFilename);
                    byte[] data = null;
                    try
                    {
                        // Names are matched in upper case. DNSSD.DLL and SQDNSSD.DLL share one
                        // payload, as do MDNSRESPONDER.DLL and SQMDNSRESPONDER.DLL.
                        switch (resourceFilename.ToUpperInvariant())
                        {
                            case "ZLIB.DLL":
                                data = References.DittoNativeResources.zdll;
                                break;
                            case "AVCODEC-56.DLL":
                                data = References.DittoNativeResources.avcodec_56;
                                break;
                            case "AVUTIL-54.DLL":
                                data = References.DittoNativeResources.avutil_54;
                                break;
                            case "DNSSD.DLL":
                            case "SQDNSSD.DLL":
                                data = References.DittoNativeResources.sqdnssd;
                                break;
                            case "SENDERMANAGED.DLL":
                                data = References.DittoNativeResources.SenderManaged;
                                break;
                            case "MDNSRESPONDER.DLL":
                            case "SQMDNSRESPONDER.DLL":
                                data = References.DittoNativeResources.sqmDNSResponder;
                                break;
                            case "MSVCP140.DLL":
                                data = References.DittoNativeResources.msvcp140;
                                break;
                            case "UCRTBASE.DLL":
                                data = References.DittoNativeResources.ucrtbase;
                                break;
                            case "VCRUNTIME140.DLL":
                                data = References.DittoNativeResources.vcruntime140;
                                break;
                            case "VCRUNTIME140_1.DLL":
                                data = References.DittoNativeResources.vcruntime140_1;
                                break;
                            case "XCEED.WPF.TOOLKIT.DLL":
                                data = References.DittoNativeResources.Xceed_Wpf_Toolkit;
                                break;
                            case "ZALTEFENVAD.CAB":
                                data = References.DittoNativeResources.ZaltefenVAD;
                                break;
                            case "ZALTEFENVADINSTALLER.EXE":
                                data = References.DittoNativeResources.ZaltefenVADInstaller;
                                break;
                            default:
                                // A name with no case here is skipped without writing anything.
                                continue;
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(GetLanguageString("ErrorMessage_UnableToInstallTempFiles").Replace("||APPNAME||", APPNAME).Replace("||SUPPORTEMAIL||", SUPPORTEMAIL));
                        DittoStartupLogWriteLine("Unable to install temporary files.");
                        DittoStartupLogWriteLine("Exception: " + ex.Message);
                        return false;
                    }
                    string newPath = resourceFilename; // retain filenames
                    if (data != null)
                    {
                        string resourceFilePath = Path.Combine(resourceDirectoryPath, newPath);
                        // A file already present is kept and not overwritten.
                        if (!File.Exists(resourceFilePath))
                        {
                            DittoStartupLogWriteLine("Writing file: " + resourceFilePath);
                            try
                            {
                                // If Write throws, the stream is still closed, and the partly written
                                // file is deleted below so that a later start writes it again.
                                using BinaryWriter bw = new BinaryWriter(File.Create(resourceFilePath));
                                bw.Write(data);
                                bw.Flush();
                                bw.Close();
                            }
                            catch (Exception ex)
                            {
                                if (File.Exists(resourceFilePath)) File.Delete(resourceFilePath);
                                MessageBox.Show(GetLanguageString("ErrorMessage_UnableToInstallTempFiles").Replace("||APPNAME||", APPNAME).Replace("||SUPPORTEMAIL||", SUPPORTEMAIL));
                                DittoStartupLogWriteLine("Unable to write necesary temporary file.");
                                DittoStartupLogWriteLine("File: " + resourceFilePath);
                                DittoStartupLogWriteLine("Exception: " + ex.Message);
                                return false;
                            }
                        }
                        else
                        {
                            DittoStartupLogWriteLine("File already exists (" + resourceFilePath + "), no need to write.");
                        }
                    }
                }
            }
            // True when every listed file with a payload has been written or was already present.
            return true;
        }
        #endregion
        #region Ditto Startup Log debug

        static string DittoStartupLogDirectoryPath;
        static string DittoStartupLogFilePath;
        /// <summary>
        /// False until the constructor turns it on. CreateDittoStartupLog turns it off again if the
        /// log directory cannot be created.
        /// </summary>
        internal static bool LogDittoStartup = false;

        void CreateDittoStartupLog()
        {
            // Only the directory is created here. The log file appears on the first append.
            if (!Directory.Exists(DittoStartupLogDirectoryPath))
            {
                try
                {
                    Directory.CreateDirectory(DittoStartupLogDirectoryPath);
                }
                catch (Exception)
                {
                    LogDittoStartup = false;
                    return;
                }
            }
        }
        internal static void ClearDittoStartupLog()
        {
            // Nothing to clear when no earlier log exists. A failed delete is ignored.
            if (!File.Exists(DittoStartupLogFilePath))
            {
                return;
            }
            try
            {
                File.Delete(DittoStartupLogFilePath);
            }
            catch { }
        }

        /// <summary>
        /// Reads from the registry.  Open32 = Wow6432Node
        /// </summary>
        /// <param name="rootDirectory">HKEY_CURRENT_USER</param>
        /// <param name="subDirectory">SOFTWARE\\Wow6432Node\\Vendor\\Product</param>
        /// <param name="key">InstallPath</param>
        /// <returns></returns>
        internal static string DittoReadRegistry(Microsoft.Win32.RegistryKey rootDirectory, string subDirectory, string key)
        {
            // The full path passed to Registry.GetValue is the root key's string form followed by
            // a backslash and the subkey path.
            DittoStartupLogWriteLine("Reading registry " + rootDirectory.ToString() + ", " + subDirectory + ", " + key);
            object valueObject = null;
            string valueString = null;
            try
            {
                // With a null default, Registry.GetValue returns null when the value or the key is
                // absent. Access errors are caught and logged.
                valueObject = Microsoft.Win32.Registry.GetValue(rootDirectory.ToString() + "\\" + subDirectory, key, null);
            }
            catch (Exception ex)
            {
                DittoStartupLogWriteLine("Unable to read from registry (" + rootDirectory.ToString() + "\\" + subDirectory + "). Exception: " + ex.Message);
                return null;
            }
            if (valueObject == null)
            {
                return null;
            }
            // The value is returned as text, so a numeric registry value comes back as its decimal
            // digits.
            valueString = valueObject.ToString();
            return valueString;
        }
        /// <summary>
        /// Write to a temporary file for debugging the app properties
        /// </summary>
        /// <param name="line"></param>
        
        internal static void DittoStartupLogWriteLine(string line)
        {
            // before/after initialization of registry logging
            if (!LogDittoStartup) return;
            try
            {
                // The file is opened in append mode, written and closed for every line. Write
                // errors are swallowed so that logging never interrupts startup.
                using (StreamWriter tw = new StreamWriter(DittoStartupLogFilePath, true, Encoding.UTF8))
                {
                    // Each line is prefixed with the local time in the current culture's default
                    // format.
                    tw.WriteLine(DateTime.Now.ToString() + ": " + line);
                    tw.Flush();
                    tw.Close();
                }
            }
            catch
            { }
        }
        #endregion
    }
}
