/*
 * Detects, installs, updates and removes a virtual audio driver from a WPF app. It reads WMI's
 * signed-driver list, filtered to providers containing "Zaltefen", to find the driver and its
 * version, and compares that version with a built-in target to decide whether an update is due.
 * Each Prompt method needs the static configuration fields to be set first. It then asks the user
 * in a modal MessageWindow and starts an elevated installer process on a thread-pool task with an
 * install, update or remove argument. Shared static flags record which action is running, so the
 * process's Exited handler can clear them, show a failure dialog on the UI dispatcher for a
 * nonzero exit code, and raise the finished event.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Management;
using System.Threading.Tasks;
using System.Windows;
using ZaltefenWPFControls;

namespace Zaltefen {
    /// <summary>
    /// Delegates for the three static events below; none carries arguments, so a subscriber learns
    /// only that the step happened and must read the static flags itself for more.
    /// </summary>
    public delegate void WillInstallAudioDriverCallback();
    public delegate void CancelledDriverInstallCallback();
    public delegate void AudioDriverFinishedInstallingCallback();

    /// <summary>
    /// Checks for, installs, updates and removes the virtual audio driver.
    /// </summary>
    public class ZaltefenVADInstallCheck {
        /// <summary>
        /// Tag passed to the Logger calls in this class.
        /// </summary>
        private static string TAG = "AudioDriver";

        /// <summary>
        /// Owner of every MessageWindow shown here; if it is null, each Prompt method logs an error
        /// and returns without showing anything.
        /// </summary>
        public static Window DialogWindowOwner = null;
        /// <summary>
        /// Folder string to which "/ZaltefenVAD.cab" is appended for the install and update
        /// arguments; a null value blocks every Prompt method.
        /// </summary>
        public static string PathToCabFile = null;
        /// <summary>
        /// Folder string to which "/ZaltefenVADInstaller.exe" is appended to find the program every
        /// Run method launches.
        /// </summary>
        public static string PathToPSScript = null;
        /// <summary>
        /// Inserted into every dialog title and into the default message bodies; null blocks every
        /// Prompt method.
        /// </summary>
        public static string ProductName = null;
        /// <summary>
        /// Appended to the default install body with no added space, directly after the
        /// administrator sentence, so it needs its own leading space; null adds nothing.
        /// </summary>
        public static string CustomInstallMessageSecondaryText = null;
        /// <summary>
        /// When not null, replaces the whole default install body, secondary text included; the
        /// title still uses ProductName.
        /// </summary>
        public static string CustomInstallMessage = null;
        /// <summary>
        /// Named in the failure dialog body as the contact for help.
        /// </summary>
        public static string SupportEmailAddress = "support@vendor.example";

        // Set when modifying driver install. Used to restart apps after install.
        public static bool IsModifyingDriverInstallation = false;
        /// <summary>
        /// True while an install or update runs; cleared when the start fails, on exit code 0, or
        /// when the failure prompt is shown, which uses it to choose "Installation" wording.
        /// </summary>
        private static bool IsInstallingDriver = false;
        /// <summary>
        /// The removal counterpart of IsInstallingDriver, with the same clearing rules; it gives
        /// the failure prompt its "Removal" wording.
        /// </summary>
        private static bool IsRemovingDriver = false;

        /// <summary>
        /// Target version. An installed driver below it needs an update. System.Version parses it,
        /// so it must stay a dotted numeric string of two to four parts.
        /// </summary>
        private const string SQ_VAD_VERSION_CURRENT = "1.0.0.0";

        // Raised just before the driver is installed or updated.
        public static event WillInstallAudioDriverCallback WillInstallAudioDriverEvent;
        /// <summary>
        /// Raised on the worker thread when the installer process cannot be started, in place of
        /// the finished event.
        /// </summary>
        public static event CancelledDriverInstallCallback CancelledDriverInstallEvent;
        /// <summary>
        /// Raised from the Exited handler after every installer exit, whether the run was an
        /// install, update or removal and whether it succeeded or failed. With no synchronizing
        /// object set, this is a worker thread and not the UI thread.
        /// </summary>
        public static event AudioDriverFinishedInstallingCallback AudioDriverFinishedInstallingEvent;

        /// <summary>
        /// Check if Zaltefen VAD is installed.
        /// </summary>
        /// <returns></returns>
        public static bool IsZaltefenVADInstalled() {
            // Substring match without regard to case: any Zaltefen-provided driver whose INF name,
            // driver name or hardware ID contains "zaltefenvad" counts.
            return CheckINFFileInstalled("ZaltefenVAD");
        }

        /// <summary>
        /// Gets the installed ZaltefenVAD version.
        /// </summary>
        /// <returns></returns>
        public static string GetInstalledZaltefenVADVersion() {
            // Null when nothing matches, when the match has no DriverVersion, or when the WMI
            // query throws.
            return CheckINFFileVersion("ZaltefenVAD");
        }

        /// <summary>
        /// Checks if installed ZaltefenVAD driver needs update.
        /// </summary>
        /// <param name="callback"></param>
        /// <returns></returns>
        public static async Task CheckIfZaltefenVADNeedsUpdate(Action<bool> callback) {
            // The check and the callback both run on a thread-pool thread, so UI work in the
            // callback must go through the dispatcher; the result is delivered only through the
            // callback.
            Task.Run(() => {
                bool needsUpdate = _CheckIfZaltefenVADNeedsUpdate();
                callback(needsUpdate);
            });
        }

        /// <summary>
        /// Synchronous check if ZaltefenVAD needs update.
        /// </summary>
        /// <returns></returns>
        private static bool _CheckIfZaltefenVADNeedsUpdate() {
            string currentVer = GetInstalledZaltefenVADVersion();
            // No matching driver counts as "no update needed", so a missing driver is never
            // reported here. Use IsZaltefenVADInstalled for that case.
            if (currentVer == null) {
                return false;
            }
            if (CompareDriverVersion(SQ_VAD_VERSION_CURRENT, currentVer) > 0) {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks ProductName, the owner window, the cab path and the installer path in that order,
        /// logging only the first one that is null; the two custom message fields are optional.
        /// </summary>
        private static bool CheckIfHasProperInstallationVariables() {
            if (ProductName == null) {
                Logger.E(ZaltefenVADInstallCheck.TAG, "ZaltefenVADInstallCheck.ProductName == null");
                return false;
            }
            if (DialogWindowOwner == null) {
                Logger.E(ZaltefenVADInstallCheck.TAG, "ZaltefenVADInstallCheck.DialogWindowOwner == null");
                return false;
            }
            if (PathToCabFile == null) {
                Logger.E(ZaltefenVADInstallCheck.TAG, "ZaltefenVADInstallCheck.PathToCabFile == null");
                return false;
            }
            if (PathToPSScript == null) {
                Logger.E(ZaltefenVADInstallCheck.TAG, "ZaltefenVADInstallCheck.PathToPSScript == null");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Shows a modal dialog, so it must be called on the UI thread; only the "Update Now"
        /// result of true goes on to the update.
        /// </summary>
        public static void PromptForAudioDriverUpdate() {
            if (!CheckIfHasProperInstallationVariables()) {
                return;
            }

            string messageWindowTitle = ProductName + "® Driver Update Available";
            bool? dialogResult = new MessageWindow(ProductName + @" needs to update your audio driver. Windows will prompt you for Administrator privileges. Would you like to install this driver update now?", messageWindowTitle, "Update Now", "Update Later") {
                Owner = DialogWindowOwner
            }.ShowDialog();

            // Any result other than true, a closed window included, counts as declining, and the
            // run ends after logging.
            if (dialogResult != true) {
                Logger.I(ZaltefenVADInstallCheck.TAG, "Install Driver Update Later.");
                return;
            }

            // Raised synchronously on the calling thread before the installer task is even queued.
            if (WillInstallAudioDriverEvent != null) {
                WillInstallAudioDriverEvent();
            }
            // Started off the UI thread and not awaited; the outcome arrives later through
            // InstallerProcess_Exited or CancelledDriverInstallEvent.
            _ = Task.Run(() => {
                RunUpdateAudioDriver();
            });
        }

        /// <summary>
        /// Program flow entrypoint.
        /// </summary>
        public static void PromptForAudioDriverInstall() {
            if (!CheckIfHasProperInstallationVariables()) {
                return;
            }

            string messageWindowTitle = ProductName + "® Audio Driver Not Found";
            // Example: ProductName "X" with no secondary text gives "X needs to install a driver
            // to use X as a speaker." followed by the privileges sentence and the question.
            string messageWindowBody = ProductName + @" needs to install a driver to use " + ProductName + " as a speaker. Window's will prompt you for Administrator privileges." + (CustomInstallMessageSecondaryText == null ? "" : CustomInstallMessageSecondaryText) + " Would you like to install this driver now?";

            if (CustomInstallMessage != null) {
                messageWindowBody = CustomInstallMessage;
            }

            // Yes maps to a dialog result of true; any other result ends the method after logging.
            bool? dialogResult = new MessageWindow(messageWindowBody, messageWindowTitle, "Yes", "No") {
                Owner = DialogWindowOwner
            }.ShowDialog();

            if (dialogResult != true) {
                Logger.I(ZaltefenVADInstallCheck.TAG, "Install Driver Later.");
                return;
            }

            if (WillInstallAudioDriverEvent != null) {
                WillInstallAudioDriverEvent();
            }
            // Same hand-off as the update path, but with the install argument.
            _ = Task.Run(() => {
                RunInstallAudioDriver();
            });
        }

        /// <summary>
        /// Unlike install and update, removal raises no WillInstallAudioDriverEvent, and its
        /// confirmation dialog has an empty title.
        /// </summary>
        public static void PromptForAudioDriverUnInstall() {
            if (!CheckIfHasProperInstallationVariables()) {
                return;
            }

            bool? dialogResult = new MessageWindow(@"Are you sure you want to uninstall " + ProductName + "® Audio Driver?", "", "Ok", "Cancel") {
                Owner = DialogWindowOwner
            }.ShowDialog();

            if (dialogResult != true) {
                Logger.I(ZaltefenVADInstallCheck.TAG, "Cancel Uninstall Driver.");
                return;
            }

            _ = Task.Run(() => {
                RunUnInstallAudioDriver();
            });
        }

        /// <summary>
        /// Posted to the UI dispatcher by InstallerProcess_Exited. It returns silently when neither
        /// flag is set. When both flags are set, the installing wording wins.
        /// </summary>
        private static void ShowInstallationFailedPrompt() {
            if (!IsInstallingDriver && !IsRemovingDriver) {
                return;
            }

            string action = IsInstallingDriver ? "Installation" : "Removal";
            string actionVerb = IsInstallingDriver ? "installed" : "removed";

            string messageWindowTitle = ProductName + "® Driver " + action + " Failed";
            string messageWindowBody = @"The " + ProductName + " driver was not able to be " + actionVerb + ". Please contact " + SupportEmailAddress + @" for assistance.";

            // Both flags are cleared before the modal dialog opens, so a second call made before
            // it closes shows nothing.
            IsInstallingDriver = false;
            IsRemovingDriver = false;

            new MessageWindow(messageWindowBody, messageWindowTitle) {
                Owner = DialogWindowOwner
            }.ShowDialog();
        }

        /// <summary>
        /// Sets the flags before the process starts, so the Exited handler and the failure prompt
        /// know which action ran; IsModifyingDriverInstallation stays true until the process exits.
        /// </summary>
        private static void RunUpdateAudioDriver() {
            Logger.I(ZaltefenVADInstallCheck.TAG, "Update Audio Driver.");
            IsInstallingDriver = true;
            IsModifyingDriverInstallation = true;
            try {
                string installerPath = PathToPSScript + @"/ZaltefenVADInstaller.exe";                
                string cabFilePath = PathToCabFile + @"/ZaltefenVAD.cab";
                // Example: PathToCabFile "C:\d" gives the arguments: update
                // "C:\d/ZaltefenVAD.cab"; the quotes keep a path with spaces as one argument.
                string args = @"update """ + cabFilePath + @"""";
                // The "runas" verb with UseShellExecute true asks Windows for elevation through
                // the consent prompt. If the user declines, Process.Start throws, and the catch
                // below handles it.
                var proc = Process.Start(new ProcessStartInfo {
                    Verb = "runas",
                    LoadUserProfile = false,
                    FileName = installerPath, // Path to your .exe file
                    Arguments = args, // Additional arguments for the program
                    RedirectStandardOutput = false,
                    RedirectStandardError = false,
                    UseShellExecute = true,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                });

                // Exited is only raised once EnableRaisingEvents is true; the handler is shared by
                // all three actions.
                proc.EnableRaisingEvents = true;
                proc.Exited += InstallerProcess_Exited;
            }
            catch (Exception e) {
                // A failed start undoes the flags, so no failure dialog appears; subscribers hear
                // of it through CancelledDriverInstallEvent on this worker thread instead.
                IsInstallingDriver = false;
                IsModifyingDriverInstallation = false;
                Logger.E(ZaltefenVADInstallCheck.TAG, "Error occurred attempting to update audio driver: " + e.Message);
                if (CancelledDriverInstallEvent != null) {
                    CancelledDriverInstallEvent();
                }
            }
        }

        /// <summary>
        /// Same sequence as RunUpdateAudioDriver, passing "install" to the installer in place of
        /// "update".
        /// </summary>
        private static void RunInstallAudioDriver() {
            Logger.I(ZaltefenVADInstallCheck.TAG, "Install Audio Driver.");
            IsInstallingDriver = true;
            IsModifyingDriverInstallation = true;
            try {
                string installerPath = PathToPSScript + @"/ZaltefenVADInstaller.exe";
                string cabFilePath = PathToCabFile + @"/ZaltefenVAD.cab";
                string args = @"install """ + cabFilePath + @"""";
                var proc = Process.Start(new ProcessStartInfo {
                    Verb = "runas",
                    LoadUserProfile = false,
                    FileName = installerPath, // Path to your .exe file
                    Arguments = args, // Additional arguments for the program
                    RedirectStandardOutput = false,
                    RedirectStandardError = false,
                    UseShellExecute = true,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                });

                proc.EnableRaisingEvents = true;
                proc.Exited += InstallerProcess_Exited;
            }
            catch (Exception e) {
                IsInstallingDriver = false;
                IsModifyingDriverInstallation = false;
                Logger.E(ZaltefenVADInstallCheck.TAG, "Error occurred attempting to uninstall audio driver: " + e.Message);
                if (CancelledDriverInstallEvent != null) {
                    CancelledDriverInstallEvent();
                }
            }
        }

        /// <summary>
        /// Removal sets IsRemovingDriver in place of IsInstallingDriver and passes no cab path.
        /// </summary>
        private static void RunUnInstallAudioDriver() {
            Logger.I(TAG, "Uninstall Audio Driver.");
            IsRemovingDriver = true;
            IsModifyingDriverInstallation = true;
            try {
                string installerPath = PathToPSScript + @"/ZaltefenVADInstaller.exe";
                // The installer gets only the bare verb; no driver package is named for removal.
                string args = "remove";
                var proc = Process.Start(new ProcessStartInfo {
                    Verb = "runas",
                    LoadUserProfile = false,
                    FileName = installerPath, // Path to your .exe file
                    Arguments = args, // Additional arguments for the program
                    RedirectStandardOutput = false,
                    RedirectStandardError = false,
                    UseShellExecute = true,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                });

                proc.EnableRaisingEvents = true;
                proc.Exited += InstallerProcess_Exited;
            }
            catch (Exception e) {
                IsRemovingDriver = false;
                IsModifyingDriverInstallation = false;
                Logger.E(TAG, "Error occurred attempting to uninstall audio driver: " + e.Message);
                if (CancelledDriverInstallEvent != null) {
                    CancelledDriverInstallEvent();
                }
            }
        }

        /// <summary>
        /// Runs on the thread that raises Exited, so dialog work is posted to the WPF dispatcher.
        /// </summary>
        private static void InstallerProcess_Exited(object sender, EventArgs e) {
            var process = (Process)sender;

            Logger.I(TAG, "Installer Process Exited with code: " + process.ExitCode);

            // Cleared before the finished event is raised, so subscribers see the modification as
            // over.
            IsModifyingDriverInstallation = false;

            // A nonzero exit is treated as failure. The prompt is queued at Background priority,
            // so it can run after the finished event below has already been raised, and the action
            // flags stay set until it runs.
            if (process.ExitCode != 0) {
                Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => {
                    // Driver install or removal failed. Show message.
                    if (IsRemovingDriver || IsInstallingDriver) {
                        ShowInstallationFailedPrompt();
                    }
                }));
            }
            else {
                // On success the flags are cleared here, so a later failure prompt has nothing to
                // report.
                IsInstallingDriver = false;
                IsRemovingDriver = false;
            }

            // Raised on success and failure alike, and for removal as well as install; subscribers
            // must check the driver state themselves.
            if (AudioDriverFinishedInstallingEvent != null) {
                AudioDriverFinishedInstallingEvent();
            }
            // ExitCode has already been read above; the process object is not used after this.
            process.Dispose();
        }

        /// <summary>
        /// Matches a case-insensitive substring of infFileName against the INF name, the driver
        /// name or the hardware ID of any driver whose provider contains "Zaltefen". A WMI error is
        /// logged to the console and reported as not installed.
        /// </summary>
        public static bool CheckINFFileInstalled(string infFileName) {
            try {
                // Local machine's cimv2 WMI namespace, where Win32_PnPSignedDriver lives.
                ManagementScope scope = new ManagementScope(@"\\.\root\cimv2");
                scope.Connect();
                // WQL LIKE narrows the results by provider only; the name match is done in the
                // loop below.
                ObjectQuery query = new ObjectQuery("SELECT * FROM Win32_PnPSignedDriver WHERE DriverProviderName LIKE '%Zaltefen%'");
                using ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
                using ManagementObjectCollection results = searcher.Get();

                foreach (ManagementObject driver in results) {
                    string infName = driver["InfName"]?.ToString();
                    string driverName = driver["DriverName"]?.ToString();
                    string hardwareId = driver["HardWareID"]?.ToString();

                    // The first driver that matches returns true. A null infFileName throws inside
                    // the try and is reported as not installed.
                    if ((infName != null && infName.ToLower().Contains(infFileName.ToLower())) || (driverName != null && driverName.ToLower().Contains(infFileName.ToLower())) || (hardwareId != null && hardwareId.ToLower().Contains(infFileName.ToLower()))) {

                        return true;
                    }
                }
            }
            catch (Exception e) {
                Console.WriteLine("An error occurred: " + e.Message);
            }

            return false;
        }

        /// <summary>
        /// Runs the same query and match as CheckINFFileInstalled, but returns the first match's
        /// DriverVersion string, or null on no match or on a WMI error.
        /// </summary>
        public static string CheckINFFileVersion(string infFileName) {
            try {
                ManagementScope scope = new ManagementScope(@"\\.\root\cimv2");
                scope.Connect();
                ObjectQuery query = new ObjectQuery("SELECT * FROM Win32_PnPSignedDriver WHERE DriverProviderName LIKE '%Zaltefen%'");
                using ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
                using ManagementObjectCollection results = searcher.Get();

                foreach (ManagementObject driver in results) {
                    string infName = driver["InfName"]?.ToString();
                    string driverName = driver["DriverName"]?.ToString();
                    string hardwareId = driver["HardWareID"]?.ToString();
                    // Like the other properties, a null DriverVersion gives null; a match without one
                    // returns null.
                    string driverVersion = driver["DriverVersion"]?.ToString();

                    // When several drivers match, the first one WMI returns decides the version.
                    if ((infName != null && infName.ToLower().Contains(infFileName.ToLower())) || (driverName != null && driverName.ToLower().Contains(infFileName.ToLower())) || (hardwareId != null && hardwareId.ToLower().Contains(infFileName.ToLower()))) {

                        return driverVersion;
                    }
                }
            }
            catch (Exception e) {
                Console.WriteLine("An error occurred: " + e.Message);
            }

            return null;
        }

        /// <summary>
        /// Compares two declared driver versions and returns.
        /// driverVer1 &lt; driverVer2 returns -1
        /// driverVer1 &gt; driverVer2 returns 1
        /// driverVer1 == driverVer2 returns 0
        /// </summary>
        /// <param name="driverVer1">Format: "MM/dd/yyyy,1.0.0.0"</param>
        /// <param name="driverVer2">Format: "MM/dd/yyyy,1.0.0.0"</param>
        /// <returns></returns>
        public static int CompareInfDriverVer(string driverVer1, string driverVer2) {
            // Each input must be "MM/dd/yyyy,version". Without a comma, indexing element 1 below
            // throws, and a date that is not in that exact form makes ParseExact throw.
            string[] driverVerArrayCurrent = driverVer1.Split(',');
            string[] driverVerArrayCompare = driverVer2.Split(',');
            DateTime date1 = DateTime.ParseExact(driverVerArrayCurrent[0], "MM/dd/yyyy", CultureInfo.InvariantCulture);
            DateTime date2 = DateTime.ParseExact(driverVerArrayCompare[0], "MM/dd/yyyy", CultureInfo.InvariantCulture);

            int isDateNewer = DateTime.Compare(date1, date2);
            if (isDateNewer != 0) {
                return isDateNewer;
            }

            Version version1 = new Version(driverVerArrayCurrent[1]);
            Version version2 = new Version(driverVerArrayCompare[1]);

            return version1.CompareTo(version2);
        }

        public static int CompareDriverVersion(string driverVer1, string driverVer2) {
            Version version1 = new Version(driverVer1);
            Version version2 = new Version(driverVer2);
            return version1.CompareTo(version2);
        }

        /// <summary>
        /// Prints the comparison results for fixed pairs to the console; nothing is asserted, so a
        /// wrong result has to be spotted by reading the output.
        /// </summary>
        public static void DriverVersionCompareTests() {
            string ver1 = "03/07/2025,11.57.17.779";
            string ver2 = "03/15/2025,1.0.0.0";
            TestCompareVersionsDateAndVer(ver1, ver2);

            ver1 = "03/15/2025,11.57.17.779";
            ver2 = "03/15/2025,1.0.0.0";
            TestCompareVersionsDateAndVer(ver1, ver2);

            ver1 = SQ_VAD_VERSION_CURRENT;
            ver2 = SQ_VAD_VERSION_CURRENT;
            TestCompareVersions(ver1, ver2);

            ver1 = SQ_VAD_VERSION_CURRENT;
            ver2 = "1.0.0.1";
            TestCompareVersions(ver1, ver2);

            ver1 = "1.3.0.0";
            ver2 = SQ_VAD_VERSION_CURRENT;
            TestCompareVersions(ver1, ver2);
        }

        // driverVer1 < driverVer2 returns -1
        public static void TestCompareVersionsDateAndVer(string ver1, string ver2) {
            // Only the sign of the result is used, so any negative or positive value from the
            // comparison gives the matching message.
            int result = CompareInfDriverVer(ver1, ver2);
            if (result < 0) {

                Console.WriteLine("driverVer1 (" + ver1 + ") is older than driverVer2 (" + ver2 + ").");
            }
            else if (result > 0) {

                Console.WriteLine("driverVer1 (" + ver1 + ") is newer than driverVer2 (" + ver2 + ").");
            }
            else {

                Console.WriteLine("driverVer1 (" + ver1 + ") is the same as driverVer2 (" + ver2 + ").");
            }
        }

        // driverVer1 < driverVer2 returns -1
        public static void TestCompareVersions(string ver1, string ver2) {
            // Same sign-based reporting as TestCompareVersionsDateAndVer, for plain versions
            // without dates.
            int result = CompareDriverVersion(ver1, ver2);
            if (result < 0) {

                Console.WriteLine("driverVer1 (" + ver1 + ") is older than driverVer2 (" + ver2 + ").");
            }
            else if (result > 0) {

                Console.WriteLine("driverVer1 (" + ver1 + ") is newer than driverVer2 (" + ver2 + ").");
            }
            else {

                Console.WriteLine("driverVer1 (" + ver1 + ") is the same as driverVer2 (" + ver2 + ").");
            }
        }
    }
}
