using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

using Microsoft.Win32;

using Zaltefen;
using ZaltefenWPFControls;
using ZaltefenWPFObjects;

namespace Ditto
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, DittoNative.IDittoNativeSenderCallback, DittoNative.IDittoNativeConfigCallback
    {
        #region Constants

        /// <summary>
        /// Separator between the app name and a room code in the executable's file name;
        /// CheckUriConnectCall also turns each occurrence in a passed ROOMCODE back into a space.
        /// </summary>
        private const string SPACEREPLACEMENT = "_";
        /// <summary>
        /// Passed as the first argument of every Logger call in this window, so that its log lines
        /// can be told apart.
        /// </summary>
        private const string TAG = "MainWindow";

        /// <summary>
        /// The default window height.
        /// </summary>
        private const double kDefaultWindowHeight = 388;

        /// <summary>
        /// The window media height is the height that the main windows
        /// should be resized when in media mode.
        /// </summary>
        private const double kWindowMediaHeight = 568;

        #endregion // Constants

        #region Private Networking Constants

        /// <summary>
        /// Power-setting identifiers that WndProc compares with the PowerSetting field of a
        /// WM_POWERBROADCAST payload. They are static fields rather than constants because
        /// RegisterPowerSettingNotification takes the GUID by ref, and C# allows ref only on a
        /// variable.
        /// </summary>
        private static Guid GUID_SYSTEM_AWAYMODE = new Guid("98A7F580-01F7-48AA-9C0F-44352C29E5C0");
        public static Guid GUID_CONSOLE_DISPLAY_STATE = new Guid(0x6FE69556, 0x704A, 0x47a0, 0x8f, 0x24, 0xc2, 0x8d, 0x93, 0x6f, 0xda, 0x47);

        #endregion // Private Networking Constants

        #region Private and Internal Class Variables

        /// <summary>
        /// Called once from MainWindow_Loaded with this window's handle, so that display-state
        /// changes arrive as WM_POWERBROADCAST messages in the WndProc hook.
        /// </summary>
        [DllImport("User32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr RegisterPowerSettingNotification(IntPtr hRecipient, ref Guid PowerSettingGuid, Int32 Flags);

        /// <summary>
        /// Used with GetWindowThreadProcessId by ApplicationIsActivated to find which process owns
        /// the current foreground window.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// Writes the id of the process that owns the given window into processId;
        /// ApplicationIsActivated compares that id with this process's id.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int GetWindowThreadProcessId(IntPtr handle, out int processId);

        /// <summary>
        /// Managed layout of the block that lParam points to for a power-setting change. Sequential
        /// layout with Pack = 4 lets Marshal.PtrToStructure read the GUID, then the length, then
        /// the first payload byte.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct POWERBROADCAST_SETTING
        {
            public Guid PowerSetting;
            public uint DataLength;
            /// <summary>
            /// Only the first payload byte is read. WndProc compares it with 0 and 1, which is
            /// enough for the single-byte states it checks.
            /// </summary>
            public byte Data;
        }

        /// <summary>
        /// Flag value for RegisterPowerSettingNotification that sends notifications to a window
        /// handle, as used in MainWindow_Loaded; the two message constants below are the ones
        /// WndProc matches.
        /// </summary>
        private const int DEVICE_NOTIFY_WINDOW_HANDLE = 0x00000000;
        public const int WM_POWERBROADCAST = 0x0218;
        public const int PBT_POWERSETTINGCHANGE = 0x8013;

        /// <summary>
        /// A reference to this class for static functions
        /// </summary>
        internal static MainWindow MainWindowInstance = null;

        /// <summary>
        /// A reference to the main window's Dispatcher for static functions
        /// to have a way to get back to thread if needed.
        /// </summary>
        internal static System.Windows.Threading.Dispatcher MainWindowDispatcher = null;

        /// <summary>
        /// The default help message supplied by the native library.
        /// </summary>
        private string DEFAULTHELPMESSAGE = null;

        /// <summary>
        /// The native library wrapper.
        /// </summary>
        private DittoNative.DittoNative DittoNativeInstance = null;

        /// <summary>
        /// The branding currently applied to the window
        /// </summary>
        private DTWinBranding Branding = null;

        /// <summary>
        /// The timer used to check for input from other Ditto instances
        /// </summary>
        private DispatcherTimer CheckPassedCommandLineArgsTimer = null;

        /// <summary>
        /// The command line args passed to this Ditto instance, including
        /// those from URI connect.
        /// </summary>
        private Dictionary<string, string> CmdlnArgs = null;

        /// <summary>
        /// The room code for the Ditto session
        /// </summary>
        private string ConnectCode = null;

        /// <summary>
        /// The window all of the destinations currently discovered for sharing
        /// </summary>
        private List<SQMDNSService> Destinations = null;

        /// <summary>
        /// The recently used room codes
        /// </summary>
        private List<Dictionary<string, string>> RecentRoomCodes = null;

        /// <summary>
        /// The desk desk email address for when a connection problem is encountered.
        /// </summary>
        private string HelpDeskEmail = null;

        /// <summary>
        /// The description of the help desk contact information
        /// </summary>
        private string HelpDeskMessage = null;

        /// <summary>
        /// The help desk phone number for when a connection problem is encountered.
        /// </summary>
        private string HelpDeskPhone = null;

        /// <summary>
        /// The help desk URL for when a connection problem is encountered.
        /// </summary>
        private string HelpDeskURL = null;

        /// <summary>
        /// Whether or not the UI is in the process of updating, when true callbacks
        /// will not perform their normal action.
        /// </summary>
        private bool InProcessOfUpdatingUiState = false;

        /// <summary>
        /// Whether or not the application is in the process of disconnecting(
        /// </summary>
        private bool InProcessOfExecutingDisconnect = false;

        /// <summary>
        /// Whether or not the application is in the process of handling lost content.
        /// </summary>
        private bool InProcessOfHandlingLostContent = false;

        /// <summary>
        /// Whether or not the user cancelled whatever process they are in.  For example,
        /// when true if the user enters a room code, the user cancels, and a response comes
        /// back for the room code info will not call the next screen.
        /// </summary>
        private bool IsCancelled = false;

        /// <summary>
        /// Whether or not the app is currently mirroring any device
        /// </summary>
        private bool IsSharing = false;

        /// <summary>
        /// Whehter or not Ditto's touchback feature is enabled.
        /// </summary>
        private bool IsTouchbackEnabled = false;

        /// <summary>
        /// Whehter or not Ditto is currently waiting on approval to start touchback.
        /// </summary>
        private bool IsWaitingForTouchbackApproval = false;

        /// <summary>
        /// Whether or not the select all button selects all destinations when clicked.
        /// </summary>
        private bool ShareDestinationsSelectAllButtonIsSelectAll = false;

        /// <summary>
        /// The instance of the password window, if open, to be used to callback
        /// with the results from the window
        /// </summary>
        private PasswordWindow PasswordWindowInstance = null;

        /// <summary>
        /// The instance of the text field window, used for getting youtube url text field
        /// response.
        /// </summary>
        private PasswordWindow TextFieldWindowInstance = null;

        /// <summary>
        /// The receiver that last asked for its password and has not connected since.
        /// </summary>
        private SQMDNSService PasswordAskedForDevice = null;

        /// <summary>
        /// The instance of the report reference token window, if open, used for showing
        /// the report reference token.
        /// </summary>
        private ReportReferenceToken ReportReferenceTokenInstance = null;

        /// <summary>
        /// The instance of the about window, if open, to set values on the window.
        /// </summary>
        private AboutWindow AboutWindowInstance = null;

        /// <summary>
        /// The instance of the notification window, if open, to set values on the window.
        /// </summary>
        private NotificationWindow NotificationWindowInstance = null;

        /// <summary>
        /// The applications available to share
        /// </summary>
        private ObservableCollection<DittoSource> SourceApplications = null;

        /// <summary>
        /// The displays available to share
        /// </summary>
        private ObservableCollection<DittoSource> SourceDisplays = null;

        /// <summary>
        /// The recent YouTube links used
        /// </summary>
        private ObservableCollection<DittoSource> SourceRecentYouTubeLinks = null;

        /// <summary>
        /// Whether or not an error window is currently showing
        /// </summary>
        private bool IsErrorWindowShowing = false;

        /// <summary>
        /// Set to true while code changes the receiver list box selection itself, so that
        /// ShareDestinationsListBox_SelectionChanged returns at once instead of treating the change
        /// as a user pick. Every place that sets it sets it back to false when done.
        /// </summary>
        private bool ShareDestinationsListBoxIsReverting = false;
        
        /// <summary>
        /// Starts true. While true, the next user change in the receiver list goes to the
        /// single-pick branch of ShareDestinationsListBox_SelectionChanged; that handler clears it
        /// after each change, and the Select All button sets it again.
        /// </summary>
        private bool ShareDestinationsSelectAll = true;

        /// <summary>
        /// The last value reported by DTNativeDidReceiveNotificationResponseCallback;
        /// ShowAboutWindow passes it to the About window's opt button.
        /// </summary>
        private bool IsUsageDataCollectionEnabled = false;

        /// <summary>
        /// The open annotation toolbox or null. Its Closed handler sets this to null, and code that
        /// makes annotations unavailable closes the toolbox and clears the field.
        /// </summary>
        private AnnotationToolboxWindow AnnotationToolboxInstance = null;

        /// <summary>
        /// One context menu item that UpdateAudioDriverContextMenu relabels and rebinds to install,
        /// uninstall or update. SetContextMenu must create it before anything calls
        /// UpdateAudioDriverContextMenu.
        /// </summary>
        private MenuItem AudioDriverContextMenu = null;
        /// <summary>
        /// Set by the asynchronous check in CheckForAudioDriverUpdates and cleared when the native
        /// library reports the driver device added; while true, the menu item offers an update.
        /// </summary>
        private bool AudioDriverNeedsUpdated = false;

        /// <summary>
        /// True only when there are at least two display sources; a null list counts as none. The
        /// extended-desktop entry that PopulateSourceDisplays may add counts as one of the sources.
        /// </summary>
        private bool HasMultipleDisplays
        {
            get
            {
                if (SourceDisplays == null || SourceDisplays.Count < 2)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Created in the constructor only when ShowStatsWindow is set in the config; otherwise it
        /// stays null, and each use below checks for null first.
        /// </summary>
        private StatsCapture StatsCapture;

        #endregion // Private and Internal Class Variables

        #region Constructors

        /// <summary>
        /// Startup order matters here. The static references are set first, controls are built, the
        /// native wrapper is created, given its callbacks and set up, and only then are its
        /// settings read, source lists filled, the context menu built and the saved settings
        /// applied.
        /// </summary>
        public MainWindow()
        {
            App.DittoStartupLogWriteLine("MainWindow initializing");
            // When the app may not open, the window closes and the application shuts down before
            // any field is set. DittoMainWindow_Closing returns early in this case because
            // App.AllowToOpen is false, so CloseDitto is not run on a window that was never set
            // up.
            if (!App.AllowToOpen)
            {
                try
                {
                    Close();
                    System.Windows.Application.Current.Shutdown();
                }
                catch
                { }

                App.DittoStartupLogWriteLine("MainWindow not allowed to open.");
                return;
            }

            // Must be set before anything that can reach WndProc, the native callbacks or the
            // key-value store helpers, since they all go through these static fields.
            MainWindowInstance = this;
            MainWindowDispatcher = Dispatcher;

            this.Title = "Ditto";
            this.Icon = App.GetIcon();
            // Kept true while InitializeComponent builds the controls, so that selection and
            // value-changed handlers raised during construction return early; the list box
            // handlers and VolumeSlider_ValueChanged all test it.
            this.InProcessOfUpdatingUiState = true;
            this.InitializeComponent();
            this.InProcessOfUpdatingUiState = false;
            App.DittoStartupLogWriteLine("Initialized main window components");
            this.ApplyLocalization();
            this.ApplyProductVariantResources();
            this.Loaded += MainWindow_Loaded;
            // Runs before the native wrapper exists. ShowMediaModeUI and
            // UpdateAnnotationsButtonState, both reached from SetAppState, test
            // DittoNativeInstance for null, which is what lets this early call go through.
            this.SetAppState(AppStates.Loading);
            this.BrandingGrid.Visibility = System.Windows.Visibility.Collapsed;
            this.LoadingCancelButton.Visibility = System.Windows.Visibility.Collapsed;
            this.TouchbackToggleButton.Visibility = System.Windows.Visibility.Collapsed;

            // Retrieves the command line args passed during install to a new Ditto
            // instance.
            ZaltefenSettings.RetrievePassedCommandLineArgs();

            // Parses the command line args that were passed to this instance.
            if (App.IsInstalled)
            {
                // Arguments are parsed only for an installed copy. CheckUriConnectCall then copies
                // any ROOMCODE entry into ConnectCode, which MainWindow_Loaded queries once the
                // window has loaded.
                CmdlnArgs = ZaltefenWindowsEnvironment.ParseCommandlineArguments(Environment.GetCommandLineArgs(), "?");

                // Check for URI connect.
                CheckUriConnectCall(out ConnectCode);
            }

            // Make the application wrapper
            App.DittoStartupLogWriteLine("Calling native library");
            // The VM capture check is turned off and both callbacks are attached before Setup, so
            // this window is registered with the native layer by the time setup runs.
            try
            {
                DittoNativeInstance = new DittoNative.DittoNative();

                // Disable the desktop duplicator VM check if the override registry setting exists
                // to prevent "thredded optomizations not allowed" error when in a VM.
                if (DittoRegistrySettings.DisableDesktopDuplicatorVMCheck)
                {
                    Logger.I(TAG, "[UX] [MainWindow] Disabling desktop duplicator VM check");
                    DittoNativeInstance.DisableVMCaptureCheck();
                }

                DittoNativeInstance.SetNativeSenderCallback(this);
                DittoNativeInstance.SetNativeConfigCallback(this);
                DittoNativeInstance.Setup(DittoRegistrySettings.UseRoamingFolder, App.IsInstalled);
            }
            catch (System.Exception)
            {
                // Any exception while creating or setting up the wrapper ends startup. A message
                // is shown, CloseDitto runs (it accepts a null wrapper), and the constructor
                // returns so that nothing below reads DittoNativeInstance.
                ZaltefenWPFControls.MessageWindow messageWindow = new ZaltefenWPFControls.MessageWindow(App.GetLanguageString("ErrorMessage_NativeLibrary").Replace("||APPNAME||", "Ditto"));
                messageWindow.ShowDialog();

                CloseDitto();
                return;
            }

            // From here on the native library is up, so startup logging is switched off and normal
            // logging through Logger takes over.
            App.HasStartedUp = true;
            App.DittoStartupLogWriteLine("App has successfully started up.  No more logging needed here.");
            App.LogDittoStartup = false;

            // Wire up the native dll common logging to the C# common logging
            DittoCommonLogger.AttachCommonLoggingInstance();

            // Write the environment out to the common log
            Logger.I(TAG, "Ditto startup " + DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss"));
            Logger.I(TAG, "Environment settings");
            Logger.I(TAG, "  OsVersion: " + ZaltefenWindowsEnvironment.OsVersion.ToString());
            Logger.I(TAG, "  Service Pack: " + ZaltefenWindowsEnvironment.OsVersion.ServicePack);
            Logger.I(TAG, "  Is 64-bit: " + ZaltefenWindowsEnvironment.Is64BitOs.ToString());
            Logger.I(TAG, "  CurrentDirectory: " + ZaltefenWindowsEnvironment.CurrentDirectory.ToString());

            SetLoggingLevel(LogLevel.V);

            // Override the theme color to the teal for ditto.
            this.Resources["BrandingColor"] = ZaltefenConversion.ConvertStringToColor("#1BCFC9");

            // Config-file options are applied to the native layer right after setup, before any
            // room code query can be made.
            if (DittoConfigSettings.EnableFullDittoAPILogging)
            {
                DittoNativeInstance.EnableFullDittoAPILogging();
            }

            if (!string.IsNullOrEmpty(DittoConfigSettings.ApiServer))
            {
                Logger.I(TAG, "Setting API server host: " + DittoConfigSettings.ApiServer + ", " + DittoConfigSettings.ApiServerPort.ToString());
                DittoNativeInstance.SetAPIHostAndPort(DittoConfigSettings.ApiServer, DittoConfigSettings.ApiServerPort);
            }

            if (!DittoConfigSettings.ApiUseHttps)
            {
                Logger.I(TAG, "Setting API to not use https.");
                DittoNativeInstance.SetAPIUseHttps(false);
            }

            // The update check is queued at Background priority so that the constructor finishes
            // first. It runs only when automatic updates are not disabled and the user is an
            // administrator.
            if (App.IsInstalled)
            {
                Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                    {
                        if (!DittoRegistrySettings.DisableAutoUpdates && ZaltefenWindowsEnvironment.CheckIsUserAdmin())
                        {
                            Logger.I(TAG, "[UX] [MainWindow] [Updates] Checking for updates");
                            DittoUpdater.CheckForUpdatesAsync(false);
                        }
                    }));                
            }

            // Displays are listed before the default selection below needs them. The YouTube rows
            // stay hidden until ShareSourceToggleButton_Click finds that the receivers support
            // YouTube playback.
            PopulateSourceDisplays();
            PopulateSourceApps();
            YouTubeListBorder.Visibility = System.Windows.Visibility.Collapsed;
            YouTubeListGrid.Visibility = System.Windows.Visibility.Collapsed;
            // Kept so that ApplyAdditionalInfo can fall back to it when a room's configuration
            // gives no help message.
            DEFAULTHELPMESSAGE = DittoNativeInstance.GetDefaultHelpMessage();
            HelpDeskMessage = DEFAULTHELPMESSAGE;
            this.ApplyCommonCustomizations();
            this.SetTimers();
            this.SetContextMenu();

            // Builds the recent room codes menu, or hides its button when the native library has
            // no recent codes.
            this.UpdateRecentRoomCodesUI();

            this.CheckSavedSettings();
            // SetContextMenu must already have run, because SetUiInSharingMode calls
            // UpdateAudioDriverContextMenu, which writes to AudioDriverContextMenu.
            SetUiInSharingMode(false);

            // Enable mirroring by default
            if (SourceDisplays != null && SourceDisplays.Count > 0)
            {
                // Sharing the first display is the default, so the user can start sharing without
                // opening the source picker.
                ShareSourceToggleButton.IsEnabled = true;
                SetSelectedSource(SourceDisplays.First());
            }
            else
            {
                Logger.I(TAG, "Unable to enable display mirroring by default: no displays");
            }

            // Turn on the windows position tracking, to save each time the windows
            // position is updated.
            ZaltefenWPFWindowPositionTracker wndPosTracker = ZaltefenWPFWindowPositionTracker.BeginTrackingWindowPosition(this, SaveWindowPosition);

            // Turn off the tracking of window size changing, because this window is
            // pre-set to a restricted size and cannot be changed.
            wndPosTracker.TrackSize = false;

            // Add a watcher for a logged in windows machine.  Even if this window
            // is lost via sleep, reset, etc.
            Microsoft.Win32.SystemEvents.SessionSwitch += new Microsoft.Win32.SessionSwitchEventHandler(SystemEvents_SessionSwitch);

            // The stats window starts with an empty timeline and uses the branding background
            // colours, which the native library returns as strings and ColorConverter parses.
            if(DittoConfigSettings.ShowStatsWindow)
            {
                this.StatsCapture = new StatsCapture(ref this.DittoNativeInstance);
                string[] labels = StatsCaptureViewModel.EmptyTimelineLabels.ToArray();
                Tuple<ulong, ulong>[] timeFrames = new Tuple<ulong, ulong>[] { };
                Color backgroundBegin = (Color)ColorConverter.ConvertFromString(DittoNativeInstance.GetCustomizationBrandingBackgroundColorBegin());
                Color backgroundEnd = (Color)ColorConverter.ConvertFromString(DittoNativeInstance.GetCustomizationBrandingBackgroundColorEnd());
                this.StatsCapture.SetupTimeline(labels, timeFrames, backgroundBegin, backgroundEnd);
                this.StatsCapture.Show();
            }

            // Disable tablet support
            DisableWPFTabletSupport();

            // ZaltefenVAD Management setup
            ZaltefenVADInstallCheck.ProductName = "Ditto";
            // Static settings for the audio driver installer helper: the resource output directory
            // holds its cab file and script, and this window owns its dialogs.
            ZaltefenVADInstallCheck.PathToCabFile = App.ResourceFileOutputDirectory;
            ZaltefenVADInstallCheck.PathToPSScript = App.ResourceFileOutputDirectory;
            ZaltefenVADInstallCheck.SupportEmailAddress = "support@vendor.example";
            ZaltefenVADInstallCheck.DialogWindowOwner = this;
            ZaltefenVADInstallCheck.CustomInstallMessageSecondaryText = " You may access the driver later from right clicking the Ditto window if you decline.";
            ZaltefenVADInstallCheck.CustomInstallMessage = "Ditto needs to install a driver to send audio to Ditto Receiver. Windows will prompt you for Administrator privileges. If you decline, you may access the driver later by right clicking the Ditto window. Would you like to install this driver now?";
            // These three events only refresh the audio driver menu item, each through the
            // dispatcher. They are attached before CheckForAudioDriverUpdates so that an install
            // started from its prompt reports back through them.
            ZaltefenVADInstallCheck.WillInstallAudioDriverEvent += new WillInstallAudioDriverCallback(OnNotifyWillUpdateAudioDriver);
            ZaltefenVADInstallCheck.CancelledDriverInstallEvent += new CancelledDriverInstallCallback(OnNotifyCancelledAudioDriverInstall);
            ZaltefenVADInstallCheck.AudioDriverFinishedInstallingEvent += new AudioDriverFinishedInstallingCallback(OnNotifyAudioDriverFinishedInstalling);
            this.CheckForAudioDriverUpdates();
        }

        #endregion // Constructors

        /// <summary>
        /// The check reports its result through a callback. The flag is stored first, and the menu
        /// refresh and any update prompt are then queued on the dispatcher, so the menu reads the
        /// new value.
        /// </summary>
        private void CheckForAudioDriverUpdates()
        {
            ZaltefenVADInstallCheck.CheckIfZaltefenVADNeedsUpdate(new Action<bool>((result) =>
            {
                Logger.I(TAG, "ZaltefenVAD needs updated: " + result.ToString());
                this.AudioDriverNeedsUpdated = result;
                Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                {
                    this.UpdateAudioDriverContextMenu();

                    if (this.AudioDriverNeedsUpdated)
                    {
                        ZaltefenVADInstallCheck.PromptForAudioDriverUpdate();
                    }
                }));
            }));
        }

        /// <summary>
        /// Queued on the dispatcher; UpdateAudioDriverContextMenu reads
        /// IsModifyingDriverInstallation and disables the item while the driver is being changed.
        /// </summary>
        public void OnNotifyWillUpdateAudioDriver()
        {
            Logger.I(TAG, "Will Update Audio Driver.");
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                {
                    // Update the context menu to show about to install/update
                    this.UpdateAudioDriverContextMenu();
                }));
        }

        /// <summary>
        /// After a cancelled install the menu is rebuilt from the current driver state, so the
        /// install entry can be used again.
        /// </summary>
        public void OnNotifyCancelledAudioDriverInstall()
        {
            Logger.I(TAG, "Cancelled Audio Driver Install.");
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                // Update the install context menu item to allow for a re-install
                this.UpdateAudioDriverContextMenu();
            }));
        }

        /// <summary>
        /// Once installed, the native library reports a driver device id, so the rebuilt menu
        /// offers uninstall instead of install.
        /// </summary>
        public void OnNotifyAudioDriverFinishedInstalling()
        {
            Logger.I(TAG, "Audio Driver finished install.");
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                // Update the install context menu item to allow for an update
                this.UpdateAudioDriverContextMenu();
            }));
        }

        /// <summary>
        /// Raised by the media control view when the user drags the position; the value goes
        /// straight to the native media player.
        /// </summary>
        private void MediaControlViewWantsToSeekToPosition(double position)
        {
            this.DittoNativeInstance.SetMediaPosition(position);
        }

        /// <summary>
        /// Setting the rate to 1 while no device is connected also starts sharing through the Start
        /// Sharing handler, so pressing play in the media controls connects the chosen receivers.
        /// </summary>
        private void MediaControlViewWantsToSetRate(double rate)
        {
            this.DittoNativeInstance.SetMediaRate(rate);

            if (rate == 1 && !this.DittoNativeInstance.IsAnyDeviceConnected())
            {
                this.StartSharingButton_Click(this, null);
            }
        }

        private void AboutMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Logger.I(TAG, "User clicked About Ditto menu item");
            this.ShowAboutWindow();
        }

        /// <summary>
        /// These three handlers are attached one at a time by UpdateAudioDriverContextMenu,
        /// depending on the driver state; each only opens the matching installer prompt.
        /// </summary>
        private void InstallAudioDriverMenuItem_Click(object sender, RoutedEventArgs e)
        {
            ZaltefenVADInstallCheck.PromptForAudioDriverInstall();
        }
        private void UninstallAudioDriverMenuItem_Click(object sender, RoutedEventArgs e)
        {
            ZaltefenVADInstallCheck.PromptForAudioDriverUnInstall();
        }
        private void UpdateAudioDriverMenuItem_Click(object sender, RoutedEventArgs e)
        {
            ZaltefenVADInstallCheck.PromptForAudioDriverUpdate();
        }

        /// <summary>
        /// Destinations must not be null here; callers reach this after their own null check or
        /// after UpdateDestinationsUI has created the list. With receivers A, B and C all chosen
        /// the label is "Deselect All"; if B is not chosen the label is "Select All". An empty list
        /// keeps isSelectAll true and shows "Deselect All".
        /// </summary>
        private void UpdateSelectAllReceiversButtonState()
        {
            // Set the button to "Deselect All" if true so that the button (called "D"eselct when
            // on screen) opens/causes the deselect all button (called "S"elect).
            bool isSelectAll = true;

            foreach (var destination in this.Destinations)
            {
                if (destination.specificConnect == false)
                {
                    // If any device is deselected set the button to Select All (false means set to Select All) 
                    isSelectAll = false;
                    break;
                }
            }

            // The field holds what the next click will do, which is the opposite of the current
            // state: all chosen means the next click deselects.
            this.ShareDestinationsSelectAllButtonIsSelectAll = (isSelectAll ? false : true);
            this.ShareDestinationsSelectAllButton.Content = isSelectAll ? "Deselect All" : "Select All";
        }

        /// <summary>
        /// Receivers cannot change while sharing, so the click only shows a message then.
        /// </summary>
        private void ShareDestinationsSelectAllButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.IsSharing)
            {
                this.ShowErrorMessage(App.GetLanguageString("ErrorMessage_StopSharingToChangeDestinations"), true);
                return;
            }

            if(Destinations == null)
            {
                return;
            }

            // Each receiver's flag and list selection are changed under the reverting flag so that
            // the list box handler ignores the changes, and the native layer then gets the same
            // choice for all devices in one call.
            ShareDestinationsListBoxIsReverting = true;
            if (this.ShareDestinationsSelectAllButtonIsSelectAll)
            {
                foreach (SQMDNSService destination in Destinations)
                {
                    destination.specificConnect = true;
                    this.ShareDestinationsListBox.SelectedItems.Add(destination);
                }
            }
            else
            {
                foreach (SQMDNSService destination in Destinations)
                {
                    destination.specificConnect = false;
                    this.ShareDestinationsListBox.SelectedItems.Remove(destination);
                }
            }

            // Select All re-arms the single-pick branch in ShareDestinationsListBox_SelectionChanged.
            // The next removal from the list makes that receiver the only one selected.
            ShareDestinationsSelectAll = this.ShareDestinationsSelectAllButtonIsSelectAll;
            DittoNativeInstance.SetAllDevicesToSpecificConnect(this.ShareDestinationsSelectAllButtonIsSelectAll);
            UpdateShareDestinationsButtonText();
            ShareDestinationsListBoxIsReverting = false;

            UpdateSelectAllReceiversButtonState();
        }

        /// <summary>
        /// Keeps the receiver list, each receiver's specificConnect flag and the native layer's
        /// per-device choice in step. Changes made by code are ignored through the reverting flag;
        /// user changes while sharing are undone.
        /// </summary>
        private void ShareDestinationsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (Destinations == null)
            {
                return;
            }

            if (ShareDestinationsListBoxIsReverting)
            {
                return;
            }

            // While sharing, the user's change is reversed: items just added are deselected and
            // items just removed are reselected, then the popup closes and a message explains that
            // sharing must stop first.
            if (IsSharing)
            {
                ShareDestinationsListBoxIsReverting = true;

                // Reselect changes made to, and not applied until reconnect, selected destinations
                if (e.AddedItems != null)
                {
                    foreach (SQMDNSService destinationItem in e.AddedItems)
                    {
                        destinationItem.specificConnect = false;
                        this.ShareDestinationsListBox.SelectedItems.Remove(destinationItem);
                    }
                }
                if (e.RemovedItems != null)
                {
                    foreach (SQMDNSService destinationItem in e.RemovedItems)
                    {
                        destinationItem.specificConnect = true;
                        this.ShareDestinationsListBox.SelectedItems.Add(destinationItem);
                    }
                }

                ShareDestinationsPopup.IsOpen = false;
                ShowErrorMessage(App.GetLanguageString("ErrorMessage_StopSharingToChangeDestinations"), true);
                ShareDestinationsListBoxIsReverting = false;
            }
            else
            {
                // Single-pick branch. If A, B and C are selected and a change removes B, A and C
                // are switched off in the native layer and cleared from the list, and B becomes
                // the only receiver selected.
                if (ShareDestinationsSelectAll)
                {
                    ShareDestinationsListBoxIsReverting = true;

                    SQMDNSService unavailableDestinationSelected = null;
                    SQMDNSService unavailableDestinationUnselected = null;

                    // Only the first removed item is used. If its SSP query failed it is also kept
                    // for the "not available" message below.
                    if (e.RemovedItems != null)
                    {
                        foreach (SQMDNSService destinationItem in e.RemovedItems)
                        {
                            unavailableDestinationUnselected = destinationItem;
                            if (!destinationItem.SSPQueryFailed)
                            {
                                break;
                            }
                            unavailableDestinationSelected = destinationItem;
                            break;
                        }
                    }
                    // An added receiver whose SSP query failed is kept only to trigger the "not
                    // available" message; it is not removed from the selection.
                    if(e.AddedItems != null)
                    {
                        foreach(SQMDNSService destinationItem in e.AddedItems)
                        {
                            if(destinationItem.SSPQueryFailed)
                            {
                                unavailableDestinationSelected = destinationItem;
                                break;
                            }
                        }
                    }

                    if (unavailableDestinationUnselected != null)
                    {
                        // Can't deselect last (or first) item, reselect the other (single)
                        // selected item

                        // Deselect items in the native, clear in GUI then reselect in native
                        // so that the native layer has the correct device for each operation.
                        foreach (object selectedItem in ShareDestinationsListBox.SelectedItems)
                        {
                            ((SQMDNSService)selectedItem).specificConnect = false;
                            DittoNativeInstance.SetDeviceToSpecificConnect((SQMDNSService)selectedItem, false);
                        }
                        // Clearing the list raises SelectionChanged again, which the reverting
                        // flag set above turns away; the native layer is then told about the
                        // single receiver before the list shows it.
                        ShareDestinationsListBox.SelectedItems.Clear();
                        unavailableDestinationUnselected.specificConnect = true;
                        DittoNativeInstance.SetDeviceToSpecificConnect(unavailableDestinationUnselected, true);
                        ShareDestinationsListBox.SelectedItems.Add(unavailableDestinationUnselected);
                    }

                    // The popup is closed before the modal message opens; the room name is escaped
                    // with ConvertSpecialChars before it goes into the message text.
                    if(unavailableDestinationSelected != null)
                    {
                        string roomName = DittoNativeInstance.GetRoomName();
                        ShareDestinationsPopup.IsOpen = false;
                        ShowErrorMessage("Unable to connect", App.GetLanguageString("ErrorMessage_ThisReceiversNotAvailable").Replace("||ROOMNAME||", ZaltefenWPFObjects.ZaltefenConversion.ConvertSpecialChars(roomName)), true);
                    }

                    // After a single pick, later changes go to the else branch, which switches
                    // receivers on and off one at a time.
                    ShareDestinationsSelectAll = false;
                    ShareDestinationsListBoxIsReverting = false;
                }
                else
                {
                    ShareDestinationsSelectAll = true;

                    SQMDNSService unavailableDestination = null;

                    // Each receiver added is switched on and each one removed is switched off in
                    // the native layer. The last one with a failed SSP query, if any, brings up
                    // the "not available" message.
                    if (e.AddedItems != null)
                    {
                        foreach (SQMDNSService destinationItem in e.AddedItems)
                        {
                            DittoNativeInstance.SetDeviceToSpecificConnect(destinationItem, true);
                            if (destinationItem.SSPQueryFailed)
                            {
                                unavailableDestination = destinationItem;
                            }
                        }
                    }

                    if (e.RemovedItems != null)
                    {
                        foreach (SQMDNSService destinationItem in e.RemovedItems)
                        {
                            DittoNativeInstance.SetDeviceToSpecificConnect(destinationItem, false);
                            if (destinationItem.SSPQueryFailed)
                            {
                                unavailableDestination = destinationItem;
                            }
                        }
                    }

                    if(unavailableDestination != null)
                    {
                        string roomName = DittoNativeInstance.GetRoomName();
                        ShareDestinationsPopup.IsOpen = false;
                        ShowErrorMessage("Unable to connect", App.GetLanguageString("ErrorMessage_ThisReceiversNotAvailable").Replace("||ROOMNAME||", ZaltefenWPFObjects.ZaltefenConversion.ConvertSpecialChars(roomName)), true);
                    }

                    ShareDestinationsSelectAll = false;
                }
                // The toggle button text is rebuilt from the count of receivers whose
                // specificConnect flag is set.
                UpdateShareDestinationsButtonText();
            }

            UpdateSelectAllReceiversButtonState();
        }

        /// <summary>
        /// The report reference window shows the native library's UUID string, which the user can
        /// quote when asking for help.
        /// </summary>
        private void HelpInformationButton_Click(object sender, RoutedEventArgs e)
        {
            Logger.I(TAG, "User clicked the help menu");

            ShowReportReferenceToken(DittoNativeInstance.GetUUIDString());
        }

        private void ApplicationListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selection changes made while code is updating the lists, such as
            // ShowShareSourcePopup clearing them.
            if (InProcessOfUpdatingUiState)
            {
                return;
            }
            
            if (ApplicationListBox.SelectedItem == null)
            {
                return;
            }

            DittoSource item = (DittoSource)ApplicationListBox.SelectedItem;
            if (item.SourceType != DittoSource.SourceTypes.App)
            {
                return;
            }

            // Any child window popup left open from an earlier app is closed before this app is
            // handled.
            this.ShowApplicationWindowPopup(false);

            if (item.ApplicationHasChildWindows)
            {
                // Show the application's windows next to the selected application
                PopulateSourceAppWindows(item);

                // The popup is placed beside the selected row. For example, if ListBoxItemHeight
                // is 30 and the margin is 2 on top and 2 at the bottom, each row takes 34, so the
                // fourth row (index 3) gets an offset of 102.
                double listItemHeight = (double)FindResource("ListBoxItemHeight") + ((Thickness)FindResource("ListBoxItemMargin")).Top + ((Thickness)FindResource("ListBoxItemMargin")).Bottom;
                double verticalOffset = this.ApplicationListBox.SelectedIndex * listItemHeight;

                this.ShowApplicationWindowPopup(true, verticalOffset);
            }
            else
            {
                // An app without child windows is shared as a whole; annotations are reset before
                // the source changes.
                if (AnnotationToolboxInstance != null)
                {
                    AnnotationToolboxInstance.ResetAnnotations();
                }

                // Since no application popup is needed, stop showing the popup by setting selected
                // source and no popup
                SetSelectedSource(item);
                ShowShareSourcePopup(false);
            }
        }

        private void ApplicationWindowListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (InProcessOfUpdatingUiState)
            {
                return;
            }

            // Goes on only while the parent app row is still selected; ShowShareSourcePopup(false)
            // clears that row under the UI-update flag.
            if (ApplicationListBox.SelectedItem == null)
            {
                return;
            }

            DittoSource item = (DittoSource)ApplicationWindowListBox.SelectedItem;
            if (item.SourceType != DittoSource.SourceTypes.App)
            {
                return;
            }

            if (AnnotationToolboxInstance != null)
            {
                AnnotationToolboxInstance.ResetAnnotations();
            }

            // Since no application popup is needed, stop showing the popup by setting selected
            // source and no popup
            SetSelectedSource(item);
            ShowShareSourcePopup(false);
        }

        private void ApplicationWindowPopup_Closed(object sender, EventArgs e)
        {
            ShowApplicationWindowPopup(false);
        }

        private void DebugButton_Click(object sender, RoutedEventArgs e)
        {
            Logger.I(TAG, "[UX] [MainWindow] User clicked Debug button.");
        }

        private void DisplayListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (InProcessOfUpdatingUiState)
            {
                return;
            }

            if (DisplayListBox.SelectedItem == null)
            {
                return;
            }

            DittoSource item = (DittoSource)DisplayListBox.SelectedItem;
            // The display list holds both single displays and the extended desktop entry; anything
            // else is ignored.
            if (item.SourceType != DittoSource.SourceTypes.Display && item.SourceType != DittoSource.SourceTypes.ExtendedDesktop)
            {
                return;
            }

            SetSelectedSource(item);

            if (AnnotationToolboxInstance != null)
            {
                AnnotationToolboxInstance.ResetAnnotations();
            }

            ShowShareSourcePopup(false);
        }

        /// <summary>
        /// The YouTube list has three kinds of rows: one that asks for a new link, one that clears
        /// the recent links, and the recent links themselves.
        /// </summary>
        private void YouTubeListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // do nothing if nothing is selected
            if (YouTubeListBox.SelectedItem == null)
            {
                return;
            }

            DittoSource item = (DittoSource)YouTubeListBox.SelectedItem;

            if (item.IsNewYouTubeUrlButton)
            {
                ShowShareSourcePopup(false);
                ShowTextFieldWindow();
            }
            else if (item.IsClearRecentYouTubeUrlButton)
            {
                // Show a confirmation that the user does want to clear all recent urls
                bool? result = true;

                ZaltefenWPFControls.MessageWindow confirmWindow = new ZaltefenWPFControls.MessageWindow("Clear recent YouTube videos?", "", App.GetLanguageString("Yes"), App.GetLanguageString("No"));
                confirmWindow.Owner = this;
                result = confirmWindow.ShowDialog();

                // Only an explicit Yes clears the list; closing the dialog or answering No leaves
                // the links alone.
                if (result != null && result.HasValue && result.Value)
                {
                    ShowShareSourcePopup(false);
                    DittoNativeInstance.ClearRecentYouTubeLinks();
                }
            }
            else
            {
                ShowShareSourcePopup(false);
                // A link that cannot be resolved shows the media error, which also disconnects.
                // Success is reported later through DTNativeFinishedResolvingYouTubeLinkCallback.
                if (!DittoNativeInstance.ResolveYouTubeLink(item.url))
                {
                    ShowYouTubeMediaError(DittoNativeInstance.GetYouTubeLinkHandlerStatus());
                }
            }
        }

        /// <summary>
        /// The user is asked before closing only when a receiver is connected or connecting.
        /// Answering No, or closing the prompt, cancels the close; Yes disconnects everything
        /// before CloseDitto tears the app down.
        /// </summary>
        private void DittoMainWindow_Closing(object sender, CancelEventArgs e)
        {
            // Returns at once for a window that never loaded or was not allowed to open, such as
            // the early close in the constructor.
            if (this.IsLoaded == false)
            {
                return;
            }

            if (App.AllowToOpen == false)
            {
                return;
            }
            
            bool needToPromptUser = false;
            if (Destinations != null && Destinations.Count > 0)
            {
                foreach (SQMDNSService destination in Destinations)
                {
                    if (destination.isConnected || destination.isConnecting)
                    {
                        needToPromptUser = true;
                        break;
                    }
                }
            }

            if (needToPromptUser)
            {
                bool? promptResult = true;
                ZaltefenWPFControls.MessageWindow promptWindow = new ZaltefenWPFControls.MessageWindow(App.GetLanguageString("WarningMessage_Closing").Replace("||APPNAME||", "Ditto"), "", App.GetLanguageString("Yes"), App.GetLanguageString("No"));
                promptWindow.Owner = this;
                promptResult = promptWindow.ShowDialog();

                if (promptResult == null || !promptResult.Value)
                {
                    e.Cancel = true;
                    return;
                }

                DisconnectAll();
            }

            CloseDitto();
        }

        private void LeaveRoomButton_Click(object sender, RoutedEventArgs e)
        {
            ZaltefenCommonLogger.WriteLine("[UX] [MNWND] User clicked Leave Room button");
            
            // Both Leave Room buttons are disabled while LeaveRoom runs, since it may show a modal
            // prompt, and are enabled again whatever the user answers.
            ShareLeaveRoomButton.IsEnabled = false;
            ErrorLeaveRoomButton.IsEnabled = false;
            
            LeaveRoom();
            
            ShareLeaveRoomButton.IsEnabled = true;
            ErrorLeaveRoomButton.IsEnabled = true;
        }

        private void LoadingCancelButton_Click(object sender, RoutedEventArgs e)
        {
            Logger.I(TAG, "[UX] [MNWND] User clicked Cancel button");
            LoadingCancelButton.IsEnabled = false;
            // IsCancelled makes the config callbacks and DTNativeHasVerifiedDevice drop answers
            // that arrive for the cancelled query. Only RoomCodeConnectButton_Click sets it back
            // to false.
            IsCancelled = true;
            SetAppState(AppStates.Welcome);
            LoadingCancelButton.IsEnabled = true;
        }

        /// <summary>
        /// Restores the saved position, hooks window messages and network changes, then queues the
        /// room code decision at Background priority so it runs after loading finishes.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Logger.I(TAG, "[UX] [MNWND] Main window loaded");

            // Place this window if saved.
            WindowPosition windowPos = ZaltefenWPFObjects.WindowPosition.ParseFromString(GetKVStoreValue("MainWindowPosition", true), ',');
            if (windowPos != null)
            {
                // The saved width and height are replaced with the current ones, since this
                // window's size is fixed and only its position is tracked.
                windowPos.Width = Width;
                windowPos.Height = Height;
                Logger.I(TAG, "[UX] [MNWND] Applying saved position: " + windowPos.ToString());

                if (!windowPos.ApplyPositionToWindow(this))
                {
                    Logger.E(TAG, "[UX] [MNWND] Unable to apply saved position.");
                }
            }

            // Register the power setting changes and hardware changes for the monitor
            IntPtr handle = new WindowInteropHelper(this).Handle;
            // The hook can only be added once the window has a handle, which is why this is done
            // in Loaded rather than in the constructor.
            HwndSource.FromHwnd(handle).AddHook(new HwndSourceHook(WndProc));
            RegisterPowerSettingNotification(handle, ref GUID_CONSOLE_DISPLAY_STATE, DEVICE_NOTIFY_WINDOW_HANDLE);

            // Network availability changes
            NetworkChange.NetworkAvailabilityChanged += new NetworkAvailabilityChangedEventHandler(NetworkChange_NetworkAvailabilityChanged);

            // Check if args were passed in
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                // A copy that is not installed first looks for a Config.json file in the current
                // directory. When one is found and parses, its branding and help information are
                // applied and no room code entry is shown.
                if(!App.IsInstalled)
                {
                    byte[] configInfo = null;
                    if (GetConfigInfoFromFile(out configInfo) && configInfo != null && configInfo.Length > 0)
                    {
                        // A file that is present but cannot be parsed leads to the error screen,
                        // and no room code is tried.
                        if (!ParseConfigInfo(configInfo))
                        {
                            ShowErrorScreen(App.GetLanguageString("ErrorMessage_ConfigInvalid").Replace("||APPNAME||", "Ditto").Replace("||SERVERURL||", DittoConfigSettings.ApiServer), ErrorState.Default);
                            return;
                        }

                        this.ApplyBranding(this.DittoNativeInstance.GetBranding());
                        this.ApplyAdditionalInfo();
                        return;
                    }
                    else
                    {
                        string fileName = AppDomain.CurrentDomain.FriendlyName;
                        // Otherwise the room code may be in the executable's name. For example,
                        // "Ditto_ABC123.exe" loses ".exe", splits on "_" into "Ditto" and
                        // "ABC123", and "ABC123" becomes the code if it is at least
                        // App.MINROOMCODELENGTH long. The ".EXE" test ignores case.
                        if (!string.IsNullOrWhiteSpace(fileName) && fileName.Length > SPACEREPLACEMENT.Length + 3 && fileName.Contains(SPACEREPLACEMENT) && fileName.ToUpperInvariant().EndsWith(".EXE"))
                        {
                            Logger.I(TAG, "[UX] [DT] [RMCD] Room code possibly in file name: " + fileName);

                            // Remove .exe
                            fileName = fileName.Substring(0, fileName.Length - ".EXE".Length);

                            // Strip for sections
                            var sections = fileName.Split(new string[] { SPACEREPLACEMENT }, StringSplitOptions.None);
                            if (sections != null && sections.Length > 0)
                            {
                                Logger.V(TAG, "[UX] [DT] [RMCD] File name has " + sections.Length.ToString() + " parts");
                                int partNumber = 1;
                                foreach (var section in sections)
                                {
                                    Logger.V(TAG, "[UX] [DT] [RMCD] Part " + partNumber.ToString() + ": " + (string.IsNullOrWhiteSpace(section) ? "[NULL]" : section));
                                    partNumber++;
                                }

                                // Exactly two parts are needed; a name with no separator or with
                                // more than one is rejected.
                                if (sections.Length == 2)
                                {
                                    string sectionRoomCode = sections[1];
                                    if (!string.IsNullOrWhiteSpace(sectionRoomCode) && sectionRoomCode.Length >= App.MINROOMCODELENGTH)
                                    {
                                        string spaceString = " ";
                                        // A copied file such as "Ditto_ABC123 (1).exe" gives
                                        // "ABC123 (1)". The code is cut at the first space and
                                        // then at the first parenthesis, which leaves "ABC123".
                                        if (sectionRoomCode.Contains(spaceString))
                                        {
                                            Logger.W(TAG, "[UX] [DT] [RMCD] Room code section has space in name: " + sectionRoomCode);
                                            sectionRoomCode = sectionRoomCode.Substring(0, sectionRoomCode.IndexOf(spaceString));
                                        }
                                        string parenString = "(";
                                        if (sectionRoomCode.Contains(parenString))
                                        {
                                            Logger.W(TAG, "[UX] [DT] [RMCD] Room code section has parenthesis in name: " + sectionRoomCode);
                                            sectionRoomCode = sectionRoomCode.Substring(0, sectionRoomCode.IndexOf(parenString));
                                        }

                                        Logger.I(TAG, "[UX] [DT] [RMCD] Room code detected on file name: " + sectionRoomCode);
                                        ConnectCode = sectionRoomCode;
                                    }
                                    else
                                    {
                                        Logger.W(TAG, "[UX] [DT] [RMCD] Invalid room code in file name (cannot be empty, must be greater than " + App.MINROOMCODELENGTH + " characters)");
                                    }
                                }
                                else
                                {
                                    Logger.W(TAG, "[UX] [DT] [RMCD] Not enough or too many parts to file name to include room code");
                                }
                            }
                            else
                            {
                                Logger.W(TAG, "[UX] [DT] [RMCD] Unable to split file name to detect room code");
                            }
                        }
                    }
                }

                // Every path except the Config.json one resets branding to the defaults and shows
                // room code entry, filled with any code found from the command line or the file
                // name.
                ApplyBranding(null);
                
                ShowRoomCodeEntry(ConnectCode);
                RoomCodeTextBox.Focus();

                // Make the initial network connectivity check to account for app
                // initialization or other NetworkAvailabilityChanged events that may have
                // happened before the app is loaded.
                this.UpdateNetworkReachability();

                // Prepopulate and connect if an URI was passed.
                if (!string.IsNullOrEmpty(ConnectCode))
                {
                    // UpdateNetworkReachability has just called ShowRoomCodeEntry with an empty
                    // string when the network is up, so the text box is empty at this point; the
                    // code found earlier is still queried here, with the welcome screen disabled.
                    WelcomeGrid.IsEnabled = false;
                    GetConfigInfoWithRoomCode(ConnectCode);
                    LoadingGrid.Visibility = System.Windows.Visibility.Visible;
                }
            }));

            this.AnnotationsButton.Visibility = System.Windows.Visibility.Visible;

            // The media control view's seek and rate events are wired here, after
            // InitializeComponent has created the view.
            this.MediaControlView.WantsToSeekToPosition += new DTMediaControlViewWantsToSeekToPositionEvent(this.MediaControlViewWantsToSeekToPosition);
            this.MediaControlView.WantsToSetRate += new DTMediaControlViewWantsToSetRateEvent(this.MediaControlViewWantsToSetRate);
        }

        private void NeedHelpButton_Click(object sender, RoutedEventArgs e)
        {
            Logger.I(TAG, "[UX] [MNWND] User clicked Need Help button");
            
            // Branding decides whether the help button opens the help URL or the help window,
            // which shows the help desk fields set by ApplyAdditionalInfo.
            if (DittoNativeInstance.GetCustomizationInfoButtonOpensHelpURL())
            {
                // Open help url if specified to do so by branding settings
                System.Diagnostics.Process.Start(DittoNativeInstance.GetCustomizationHelpURL());
            }
            else
            {
                // Open Need Help window in all other cases
                HelpWindow helpWindow = new HelpWindow(this.HelpDeskMessage, this.HelpDeskEmail, this.HelpDeskPhone, this.HelpDeskURL);
                helpWindow.Owner = this;
                helpWindow.ShowDialog();
            }
            
        }

        /// <summary>
        /// Network availability events are queued onto the dispatcher before
        /// UpdateNetworkReachability touches any control.
        /// </summary>
        private void NetworkChange_NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                MainWindowInstance.UpdateNetworkReachability();
            }));
        }

        private void TextFieldWindowInstance_Closed(object sender, EventArgs e)
        {
            // An empty text means the user gave no link. Otherwise the link is resolved, and a
            // failure shows the media error.
            if (!String.IsNullOrEmpty(TextFieldWindowInstance.Text) && !DittoNativeInstance.ResolveYouTubeLink(TextFieldWindowInstance.Text))
            {
                ShowYouTubeMediaError(DittoNativeInstance.GetYouTubeLinkHandlerStatus());
            }

            // Cleared so that the next ShowTextFieldWindow creates a new window instead of reusing
            // the closed one.
            TextFieldWindowInstance = null;
        }

        private void PasswordWindowInstance_Closed(object sender, EventArgs e)
        {
            if (PasswordWindowInstance == null)
            {
                return;
            }

            // An empty password is treated as a refusal: sharing is stopped and the UI leaves
            // sharing mode.
            if (!string.IsNullOrEmpty(PasswordWindowInstance.Password))
            {
                if (PasswordWindowInstance.SavePassword == true)
                {
                    // Updates the saves settings list with updated value
                    PasswordWindowInstance.Device.SavedPassword = PasswordWindowInstance.Password;
                    
                    // When saving is chosen, the password is stored on the device object and in
                    // settings before the native layer gets it. Later connects to this device are
                    // then answered in DTNativeWantsPasswordCallback without a prompt.
                    DittoSettings.SetSavedPasswordForDevice(PasswordWindowInstance.Password, PasswordWindowInstance.Device);
                }

                // The password goes to the native layer for the device the window was opened for,
                // whether or not it was saved.
                DittoNativeInstance.SetPasswordForDevice(PasswordWindowInstance.Password, PasswordWindowInstance.Device);
            }
            else
            {
                ExecuteDisconnect();
                SetUiInSharingMode(false);
            }
            
            PasswordWindowInstance = null;
        }

        private void NotificationWindowInstance_Closed(object sender, EventArgs e)
        {
            if (NotificationWindowInstance == null)
            {
                return;
            }

            // The user's answer goes back with the same tag the native library supplied in
            // DTNativeShowNotificationCallback, so it can match the answer to its request.
            DittoNativeInstance.SetResponseForNotification(NotificationWindowInstance.Tag, NotificationWindowInstance.Response);

            NotificationWindowInstance = null;
        }

        /// <summary>
        /// Clearing the reference on close makes the matching Show method create a new window next
        /// time.
        /// </summary>
        private void ReportReferenceTokenInstance_Closed(object sender, EventArgs e)
        {
            if (ReportReferenceTokenInstance == null)
            {
                return;
            }

            ReportReferenceTokenInstance = null;
        }

        private void AboutWindowInstance_Closed(object sender, EventArgs e)
        {
            if (AboutWindowInstance == null)
            {
                return;
            }

            AboutWindowInstance = null;
        }

        private void QRCodeButton_Click(object sender, RoutedEventArgs e)
        {
        }

        private void RoomCodeConnectButton_Click(object sender, RoutedEventArgs e)
        {
            WelcomeGrid.IsEnabled = false;
            Logger.I(TAG, "[UX] [MNWND] User clicked connection code connect button");
            string connectCode = RoomCodeTextBox.Text;

            Logger.D(TAG, "[UX] [MNWND] Connection code: " + (string.IsNullOrEmpty(connectCode) ? "[null]" : connectCode));

            // An empty code only shows a prompt and re-enables the welcome screen; no query is
            // made.
            if(string.IsNullOrEmpty(connectCode))
            {
                string type = null;
                type = "a room code";
                ZaltefenWPFControls.MessageWindow connectCodePrompt = new ZaltefenWPFControls.MessageWindow(App.GetLanguageString("ErrorMessage_PleaseEnter").Replace("||CONNECTTIONCODE||", type));
                connectCodePrompt.Owner = this;
                connectCodePrompt.ShowDialog();
                WelcomeGrid.IsEnabled = true;
                return;
            }

            // IsCancelled is reset before the new query so that its callbacks are not dropped as
            // leftovers of a cancelled one.
            IsCancelled = false;
            this.GetConfigInfoWithRoomCode(connectCode);
            LoadingGrid.Visibility = System.Windows.Visibility.Visible;
            
        }

        private void RecentRoomCodeMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var item = sender as System.Windows.Controls.MenuItem;
            // The menu is laid out by UpdateRecentRoomCodesUI as a header, one item per code, a
            // separator and a clear item. For example, the second code is at index 2 and maps to
            // RecentRoomCodes[1]. That field is replaced together with the menu, so the two stay
            // in step.
            int itemIndex = this.RecentRoomCodesButton.ContextMenu.Items.IndexOf(item);

            // Subtract one for header "Recent Room Codes" text
            var roomCodeInfo = RecentRoomCodes[itemIndex - 1];
            string code = "";
            if (roomCodeInfo.TryGetValue("rc", out code))
            {
                RoomCodeTextBox.Text = code;
                this.RefreshRoomCodeTextBoxText();
            }
        }

        private void ClearRecentRoomCodeMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Show a confirmation that the user does want to clear all recent codes
            bool? result = true;

            ZaltefenWPFControls.MessageWindow confirmWindow = new ZaltefenWPFControls.MessageWindow("Clear recent room codes?", "", App.GetLanguageString("Yes"), App.GetLanguageString("No"));
            confirmWindow.Owner = this;
            result = confirmWindow.ShowDialog();

            // After clearing, the menu is rebuilt; with no codes left its button is hidden.
            if (result != null && result.HasValue && result.Value)
            {
                DittoNativeInstance.ClearRecentRoomCodes();
                UpdateRecentRoomCodesUI();
            }
        }

        private void RecentRoomCodesButton_Click(object sender, RoutedEventArgs e)
        {
            // The menu is rebuilt before it opens so it shows the current list, and it is opened
            // in code because the button does not open it on a left click.
            UpdateRecentRoomCodesUI();
            if(this.RecentRoomCodesButton.ContextMenu != null)
            {
                this.RecentRoomCodesButton.ContextMenu.IsOpen = true;
            }
        }

        /// <summary>
        /// These three handlers keep the "ROOM CODE" watermark visible only while the box is empty.
        /// </summary>
        private void RoomCodeTextBox_FocusChange(object sender, RoutedEventArgs e)
        {
            RefreshRoomCodeTextBoxText();
        }

        private void RoomCodeTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            this.RefreshRoomCodeTextBoxText();
        }

        private void RoomCodeTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            this.RefreshRoomCodeTextBoxText();
        }

        private void ShareDestinationsToggleButton_Click(object sender, RoutedEventArgs e)
        {
            // Center the popup on the toggle button
            double offset = (ShareDestinationsToggleButton.ActualWidth - ShareDestinationsPopup.Width) / 2;
            // The popup is centred under the button. For example, a 200-wide button and a 300-wide
            // popup give an offset of -50, so the popup sticks out 50 on each side.
            ShareDestinationsPopup.HorizontalOffset = offset;

            this.ShowShareDestinationsPopup(true);
        }

        private void ShareSourcePopup_Closed(object sender, EventArgs e)
        {
            this.ShowShareSourcePopup(false);
        }

        /// <summary>
        /// The app list and recent links are refreshed each time the picker opens, so windows
        /// opened since the last time appear.
        /// </summary>
        private void ShareSourceToggleButton_Click(object sender, RoutedEventArgs e)
        {
            this.PopulateSourceYouTubeLinks();
            this.PopulateSourceApps();

            // The YouTube section is shown only when the receivers support YouTube playback.
            if (DittoNativeInstance.DoReceiversSupportYouTubePlayback())
            {
                YouTubeListGrid.Visibility = System.Windows.Visibility.Visible;
                YouTubeListBorder.Visibility = System.Windows.Visibility.Visible;

                this.PopulateSourceYouTubeLinks();
            }
            else
            {
                YouTubeListGrid.Visibility = System.Windows.Visibility.Collapsed;
                YouTubeListBorder.Visibility = System.Windows.Visibility.Collapsed;
            }

            this.ShowShareSourcePopup(true);
        }

        private void StartSharingButton_Click(object sender, RoutedEventArgs e)
        {
            ZaltefenCommonLogger.WriteLine("[UX] [MainWindow] User clicked Start Sharing button");
            
            StartSharingButton.IsEnabled = false;
            // The UI switches to sharing mode only when AttemptToConnect accepts the request;
            // DTNativeDidConnectCallback also sets sharing mode once a device connects.
            if (AttemptToConnect())
            {
                SetUiInSharingMode(true);
            }
            StartSharingButton.IsEnabled = true;
        }

        private void StopSharingButton_Click(object sender, RoutedEventArgs e)
        {
            Logger.I(TAG, "User clicked Stop Sharing button");
            StopSharingButton.IsEnabled = false;
            
            ExecuteDisconnect();
            
            StopSharingButton.IsEnabled = true;
        }

        private void SystemEvents_SessionSwitch(object sender, Microsoft.Win32.SessionSwitchEventArgs e)
        {
            switch (e.Reason)
            {
                // Locking the session stops sharing; unlocking does not resume it and only writes
                // a log line.
                case Microsoft.Win32.SessionSwitchReason.SessionLock:
                    Logger.D(TAG, "[UX] Session locked. Attempting disconnects...");
                    ExecuteDisconnect();
                    break;

                case Microsoft.Win32.SessionSwitchReason.SessionUnlock:
                    Logger.D(TAG, "[UX] Session unlocked");
                    break;
            }
        }

        private void TouchbackToggleButton_Click(object sender, RoutedEventArgs e)
        {
            Logger.I(TAG, "User clicked Touchback Toggle button");

        }

        private void AnnotationsButton_Click(object sender, RoutedEventArgs e)
        {
            Logger.I(TAG, "User clicked Annotations Toggle button");

            // The two images hold the toggle state: a visible disabled image means annotations are
            // off, so a click turns them on and opens the toolbox.
            if (this.AnnotationsButtonDisabledImage.IsVisible)
            {
                this.AnnotationsButtonDisabledImage.Visibility = System.Windows.Visibility.Hidden;
                this.AnnotationsButtonEnabledImage.Visibility = System.Windows.Visibility.Visible;

                this.ShowAnnotationToolboxWindow();
            }
            else
            {
                this.AnnotationsButtonDisabledImage.Visibility = System.Windows.Visibility.Visible;
                this.AnnotationsButtonEnabledImage.Visibility = System.Windows.Visibility.Hidden;

                if (this.AnnotationToolboxInstance != null)
                {
                    this.AnnotationToolboxInstance.Close();
                    this.AnnotationToolboxInstance = null;
                }
            }
        }

        private void VolumeButton_Click(object sender, RoutedEventArgs e)
        {
            this.VolumePopup.IsOpen = !this.VolumePopup.IsOpen;
        }

        private void VolumePopup_Closed(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Ignores changes raised while code updates the UI, before the window has loaded, or from
        /// any control other than the volume slider.
        /// </summary>
        private void VolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (InProcessOfUpdatingUiState
                || !this.IsLoaded
                || sender == null
                || VolumeSlider == null
                || sender != VolumeSlider)
            {
                return;
            }

            SetVolume(VolumeSlider.Value);
        }

        /// <summary>
        /// The window process that hooks the Windows Display State change event.
        /// </summary>
        /// <param name="hwnd"></param>
        /// <param name="msg"></param>
        /// <param name="wParam"></param>
        /// <param name="lParam"></param>
        /// <param name="handled"></param>
        /// <returns></returns>
        private static IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Static hook, so it reaches the window through MainWindowInstance. It always returns
            // zero and marks the power and display messages it handles as handled.
            switch (msg)
            {
                case WM_POWERBROADCAST:
                    if ((int)wParam == PBT_POWERSETTINGCHANGE)
                    {
                        // lParam points to the power setting block; only its GUID and first data
                        // byte are read through the struct layout declared above.
                        POWERBROADCAST_SETTING set = (POWERBROADCAST_SETTING)Marshal.PtrToStructure(lParam, typeof(POWERBROADCAST_SETTING));
                        // Entering away mode (data 1) or a display turned off (data 0) both leave
                        // sharing mode and disconnect every device; other values do nothing.
                        if (set.PowerSetting == GUID_SYSTEM_AWAYMODE)
                        {
                            // Indicates whether the system is entering Away Mode
                            // Data indicates if the system is entering (1) or exiting (0) away mode.
                            if (set.Data == 1)
                            {
                                MainWindowInstance.SetUiInSharingMode(false);
                                MainWindowInstance.DisconnectAll();
                            }
                        }
                        else if (set.PowerSetting == GUID_CONSOLE_DISPLAY_STATE)
                        {
                            // Indicates whether the display has been turned off, or is in a dimmed state.
                            // Data indicates the display state. 
                            //    0 = Off
                            //    1 = On
                            //    2 = Dimmed

                            if (set.Data == 0)
                            {
                                MainWindowInstance.SetUiInSharingMode(false);
                                MainWindowInstance.DisconnectAll();
                            }
                        }
                    }

                    // Set for every power broadcast message, whether or not it was a setting
                    // change.
                    handled = true;
                    break;

                case 0x7e:

                    // WM_DISPLAYCHANGE
                    Zaltefen.APDisplayItems.UpdateDisplays();
                    // The display list is rebuilt after a display change. PopulateSourceDisplays
                    // also closes the toolbox when the count changed, and annotations are reset in
                    // every case.
                    MainWindowInstance.PopulateSourceDisplays();
                    if (MainWindowInstance.AnnotationToolboxInstance != null)
                    {
                        MainWindowInstance.AnnotationToolboxInstance.ResetAnnotations();
                    }
                    handled = true;
                    break;
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Polled every 250 ms in an installed copy. The timer stops while one batch of arguments
        /// is handled and starts again at ContextIdle, after the work queued by this batch has run.
        /// </summary>
        private void CheckPassedCommandLineArgsTimer_Tick(object sender, EventArgs e)
        {
            // Check if any instance has passed in command line args
            var cmdLnArgsPassed = ZaltefenSettings.RetrievePassedCommandLineArgs();

            // If any args are found parse them and stop checking.
            if (cmdLnArgsPassed != null && cmdLnArgsPassed.Length > 0)
            {
                CheckPassedCommandLineArgsTimer.Stop();
                Logger.V(TAG, "Found input from another instance");

                // Parse the commadline arguments
                CmdlnArgs = ZaltefenWindowsEnvironment.ParseCommandlineArguments(cmdLnArgsPassed, "?");
                // Topmost plus Show and Activate bring the window to the front; Topmost is turned
                // off again at Background priority so the window does not stay above others.
                this.Topmost = true;

                this.Show();
                this.Activate();

                // Check for URI connect url.
                string connectionCode = null;
                // A passed code is queried only if LeaveRoom returns true; when sharing, the user
                // may decline to leave and the code is then dropped.
                bool isUriConnect = CheckUriConnectCall(out connectionCode);

                Logger.V(TAG, "Input from another instance processed");

                // Connect if input received is valid for a uri connect
                if (isUriConnect && !String.IsNullOrEmpty(connectionCode) && LeaveRoom())
                {
                    // Use a locked ui approach, because UI may have gnerated an error and/or set
                    // to, and possibly showing, the welcom screen.  Only accept code url.
                    WelcomeGrid.IsEnabled = false;
                    GetConfigInfoWithRoomCode(connectionCode);
                    LoadingGrid.Visibility = System.Windows.Visibility.Visible;
                }

                // Turn off topmost to allow the window to move after it is activated
                // by its own process.
                Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                {
                    this.Topmost = false;
                }));

                // Now that processing and possible UI work is done, check for input again
                // on the next idle to prevent stacking up checks during lots of work being
                // done by the previous input.
                Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new Action(() =>
                {
                    CheckPassedCommandLineArgsTimer.Start();
                }));
            }
        }

        /// <summary>
        /// Shows the MainWindow in media mode from the app-state perspective.  This will sahow a different
        /// UI it will reset some status on/off settings (show volume button), will update the window height,
        /// and update UI settings (turn off annotations).
        /// </summary>
        /// <param name="show">Whether or not to show the media frame</param>
        private void ShowMediaModeUI(bool show)
        {
            // The debug menu adds 20 to the height. The window is 388 high normally and 568 in
            // media mode, or 408 and 588 with the debug menu shown.
            double heightOffset = 0;
            if(DittoConfigSettings.ShowDebugMenuOptions)
            {
                heightOffset = 20;
            }

            // Media mode shows the link's title, author, thumbnail and duration from the native
            // layer and starts the controls at position 0 and rate 0.
            if(show)
            {
                // Hide regular program UI
                string mediaTitle = DittoNativeInstance.GetYouTubeLinkTitle();
                string mediaAuthor = DittoNativeInstance.GetYouTubeLinkAuthor();
                string mediaThumbnail = DittoNativeInstance.GetYouTubeLinkThumbnailUrl();
                double mediaDuration = DittoNativeInstance.GetYouTubeLinkDuration();
                bool mediaIsLive = DittoNativeInstance.GetIsYouTubeLinkLiveVideo();
                this.MediaControlView.Title = mediaTitle;
                this.MediaControlView.Subtitle = mediaAuthor;
                this.MediaControlView.ThumbnailUrl = mediaThumbnail;
                this.MediaControlView.IsLiveVideo = mediaIsLive;
                this.MediaControlView.UpdateTiming(mediaDuration, 0, 0);

                this.VolumeButton.Visibility = System.Windows.Visibility.Collapsed;
                // Media-only sharing has no screen or app source, so the selection is cleared;
                // RefreshShareSourceToggleButton shows "YouTube" while the native layer reports
                // media-only.
                DittoSource.SelectedSource = null;

                // Show media controls
                MediaControlView.Visibility = System.Windows.Visibility.Visible;

                // Increase window height for media controls
                this.Height = kWindowMediaHeight + heightOffset;
            }
            else
            {
                // Show regular program UI
                this.VolumeButton.Visibility = System.Windows.Visibility.Visible;
                // Leaving media mode clears media-only in the native layer. The null check is
                // needed because SetAppState calls this from the constructor before the wrapper
                // exists, and SetSelectedSource calls it whenever a screen or app is picked.
                if (this.DittoNativeInstance != null)
                {
                    this.DittoNativeInstance.SetIsMediaOnly(false);
                }

                // Turn off media controls
                MediaControlView.Visibility = System.Windows.Visibility.Collapsed;

                // Reset window height
                this.Height = kDefaultWindowHeight + heightOffset;
            }

            // Annotations depend on the source type and on media-only, so the button state is
            // rechecked after every switch.
            this.UpdateAnnotationsButtonState();
        }

        private void ShowYouTubeMediaError(DittoNative.DTYouTubeMediaError error)
        {
            string title = "Media Error";
            string body = DittoNativeInstance.DTMediaErrorString((int)error);

            // Sharing is stopped before the modal message, so the receivers do not wait while the
            // dialog is open.
            ExecuteDisconnect();

            ZaltefenWPFControls.MessageWindow mw = new ZaltefenWPFControls.MessageWindow(body, title);
            mw.Owner = this;
            mw.ShowDialog();
        }

        private void UpdateShareDestinationsButtonText()
        {
            string roomName = DittoNativeInstance.GetRoomName();

            int toMirror = NumberOfDestinationsToMirrorTo();
            // A single receiver uses the "ConnectedTo1" string; any other count, including 0, uses
            // "ConnectedTo" with the number filled in. The room name is escaped with
            // ConvertSpecialChars first.
            this.ShareDestinationsToggleButtonText.Text = App.GetLanguageString(toMirror == 1 ? "ConnectedTo1" : "ConnectedTo").Replace("||NUMBER||", toMirror.ToString()).Replace("||ROOMNAME||", ZaltefenWPFObjects.ZaltefenConversion.ConvertSpecialChars(roomName));
        }

        private void UpdateRecentRoomCodesUI()
        {
            List<Dictionary<string, string>> recentRoomCodeObjects = DittoNativeInstance.GetRecentRoomCodes();
            RecentRoomCodes = recentRoomCodeObjects;

            // With no recent codes the button is hidden and the old menu is left in place.
            if (recentRoomCodeObjects != null && recentRoomCodeObjects.Count > 0)
            {
                var contextMenu = new System.Windows.Controls.ContextMenu();
                RecentRoomCodesButton.Visibility = System.Windows.Visibility.Visible;

                // Add title.
                System.Windows.Controls.MenuItem item = new System.Windows.Controls.MenuItem();
                item.Header = "Recent Room Codes";
                item.IsEnabled = false;
                contextMenu.Items.Add(item);

                foreach (var recentRoomCode in recentRoomCodeObjects)
                {
                    string code = "";
                    string name = "";

                    // Each entry is a dictionary with "rn" for the name and "rc" for the code; a
                    // missing key becomes an empty string, so an entry may show as " - " only.
                    if (!recentRoomCode.TryGetValue("rn", out name))
                    {
                        name = "";
                    }

                    if (!recentRoomCode.TryGetValue("rc", out code))
                    {
                        code = "";
                    }

                    code = ZaltefenWPFObjects.ZaltefenConversion.ConvertSpecialChars(code);
                    name = ZaltefenWPFObjects.ZaltefenConversion.ConvertSpecialChars(name);

                    item = new System.Windows.Controls.MenuItem();
                    item.Header = code + " - " + name;
                    item.Click += new RoutedEventHandler(this.RecentRoomCodeMenuItem_Click);

                    contextMenu.Items.Add(item);
                }

                // The separator and clear item come after the codes, which keeps the index
                // arithmetic in RecentRoomCodeMenuItem_Click correct.
                System.Windows.Controls.Separator sep = new System.Windows.Controls.Separator();
                contextMenu.Items.Add(sep);

                item = new System.Windows.Controls.MenuItem();
                item.Header = "Clear Recent Room Codes";
                item.Click += new RoutedEventHandler(this.ClearRecentRoomCodeMenuItem_Click);

                contextMenu.Items.Add(item);
                RecentRoomCodesButton.ContextMenu = contextMenu;
            }
            else
            {
                RecentRoomCodesButton.Visibility = System.Windows.Visibility.Hidden;
            }
        }

        /// <summary>
        /// Rebuilds the receiver list from the native library's current endpoints each time,
        /// marking every receiver chosen again, then redraws the list and reapplies branding and
        /// help info.
        /// </summary>
        private void UpdateDestinationsUI()
        {
            List<SQMDNSService> destinationsFound = DittoNativeInstance.GetEndpointsList();

            if (Destinations == null)
            {
                Destinations = new List<SQMDNSService>();
            }
            Destinations.Clear();

            // Populate the list with the found receivers from Ditto
            foreach (SQMDNSService discoveredDestination in destinationsFound)
            {
                // Names are escaped with ConvertSpecialChars in place on the endpoint objects
                // before they are shown.
                discoveredDestination.DisplayName = ZaltefenConversion.ConvertSpecialChars(discoveredDestination.DisplayName);
                discoveredDestination.specificConnect = true;
                Destinations.Add(discoveredDestination);
            }

            string roomName = DittoNativeInstance.GetRoomName();
            UpdateShareDestinationsButtonText();

            // Change the Select All button state based on the current selection of receivers
            UpdateSelectAllReceiversButtonState();

            ShareDestinationsDropdownIndicator.Visibility = System.Windows.Visibility.Visible;

            // Populate the destinations list box with the list of destinations
            this.ShareDestinationsListBoxIsReverting = true;
            try
            {
                // Items.Clear is only allowed when ItemsSource is not in use; WPF raises an
                // exception otherwise, which the catch swallows. ItemsSource is replaced below in
                // either case. PopulateSourceApps, PopulateSourceAppWindows,
                // PopulateSourceYouTubeLinks and PopulateSourceDisplays use the same pattern.
                if (this.ShareDestinationsListBox.ItemsSource != null || this.ShareDestinationsListBox.Items != null)
                {
                    this.ShareDestinationsListBox.Items.Clear();
                }
                this.ShareDestinationsListBox.ItemsSource = null;
            }
            catch (Exception)
            { }

            if (Destinations == null)
            {
                ShareDestinationsListBox.ItemsSource = Destinations;
                ShareDestinationsListBoxIsReverting = false;
            }
            else
            {
                // The list box shows the receivers sorted by display name, while Destinations
                // keeps the order the native layer reported; AttemptToConnect takes the first
                // entry of Destinations, not of the sorted view.
                ShareDestinationsListBox.ItemsSource = Destinations.OrderBy(f => f.DisplayName);
                // Every receiver is chosen above, so every one shows selected.
                ShareDestinationsListBox.SelectAll();
            }
            ShareDestinationsListBoxIsReverting = false;

            // Each receiver update also reapplies branding and help information, since they come
            // from the same room configuration.
            this.ApplyBranding(DittoNativeInstance.GetBranding());
            this.ApplyAdditionalInfo();
        }

        /// <summary>
        /// Counts the receivers marked for specific connect; for example, 3 receivers with one
        /// turned off gives 2. Connect refuses to start when this is 0.
        /// </summary>
        private int NumberOfDestinationsToMirrorTo()
        {
            int toMirror = 0;
            foreach (var destination in Destinations)
            {
                if (destination.specificConnect)
                {
                    toMirror++;
                }
            }

            return toMirror;
        }
        
        /// <summary>
        /// Applies aspects of the native library's response to use customized support information,
        /// with config overrides for the email, phone and URL.
        /// </summary>
        private void ApplyAdditionalInfo()
        {
            // The room's message falls back to the default from startup when it is empty. Email,
            // phone and URL are replaced by the config overrides when those are set to something
            // other than whitespace.
            string email = DittoNativeInstance.GetHelpDeskEmail();
            string message = DittoNativeInstance.GetHelpDeskInfoMessage();
            string phone = DittoNativeInstance.GetHelpDeskPhone();
            string url = DittoNativeInstance.GetHelpDeskURL();

            if(string.IsNullOrEmpty(message))
            {
                message = DEFAULTHELPMESSAGE;
            }
            
            this.HelpDeskMessage = message;

            if(!string.IsNullOrWhiteSpace(DittoConfigSettings.HelpEmailOverride))
            {
                email = DittoConfigSettings.HelpEmailOverride;
            }

            if (!string.IsNullOrWhiteSpace(DittoConfigSettings.HelpPhoneOverride))
            {
                phone = DittoConfigSettings.HelpPhoneOverride;
            }

            if (!string.IsNullOrWhiteSpace(DittoConfigSettings.HelpURLOverride))
            {
                url = DittoConfigSettings.HelpURLOverride;
            }

            this.HelpDeskEmail = email;
            this.HelpDeskPhone = phone;
            this.HelpDeskURL = url;
            // ApplyCustomization reads more branding from the native layer and applies it through
            // the dispatcher as well.
            this.ApplyCustomization();
        }
        
        /// <summary>
        /// Applies aspects of the native library's reponse to use a customized brand for the application:
        /// a brand name, a banner graphic, and the theme color.
        /// </summary>
        private void ApplyBranding(DTWinBranding branding)
        {
            // Queued at DataBind priority. ApplyCustomization queues work at the same priority,
            // and actions at one priority run in the order they were queued, so when
            // ApplyAdditionalInfo follows this call its brand colour and banner image replace the
            // ones set here.
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.DataBind, new Action(() =>
                {
                    // A null branding becomes a default object; an empty brand name is replaced by
                    // a fixed name, and the colour is always set to the same teal, whatever the
                    // branding held.
                    if (branding == null)
                    {
                        branding = new DTWinBranding();
                    }
                    if (string.IsNullOrEmpty(branding.BrandName))
                    {
                        branding.BrandName = "Sample Vendor";
                    }
                    branding.Color = "#1BCFC9";

                    this.Branding = branding;

                    this.Resources["BrandingColor"] = ZaltefenConversion.ConvertStringToColor(this.Branding.Color);
                    // A base64 banner from the branding is used when present; otherwise the
                    // product variant's banner image is loaded.
                    if (string.IsNullOrWhiteSpace(this.Branding.BannerData))
                    {
                        this.BrandingBannerImage.Source = App.GetProductVariantImageSource("branding-banner.png");
                    }
                    else
                    {
                        this.BrandingBannerImage.Source = ZaltefenWPFObjects.ZaltefenConversion.ConvertBase64StringToImageSource(this.Branding.BannerData);
                    }
                }));
        }

        /// <summary>
        /// Applies aspects of the native library's response to use a customized settings, beyond simple branding.
        /// </summary>
        private void ApplyCommonCustomizations()
        {
            // The strings are read from the native layer now and applied at DataBind priority.
            // ColorConverter expects colour strings such as "#1BCFC9".
            string connectText = this.DittoNativeInstance.GetCustomizationBrandingConnectText();
            string connectTextColor = this.DittoNativeInstance.GetCustomizationBrandingConnectTextColor();

            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.DataBind, new Action(() =>
            {
                RoomCodeWelcomeText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(connectTextColor));
                ConnectCodePromptText.Text = connectText;
                ConnectCodePromptText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(connectTextColor));
            }));
        }

        private void ApplyCustomization()
        {
            string backgroundColorBegin = DittoNativeInstance.GetCustomizationBrandingBackgroundColorBegin();
            string backgroundColorEnd = DittoNativeInstance.GetCustomizationBrandingBackgroundColorEnd();
            string backgroundColorOffsetString = DittoNativeInstance.GetCustomizationBrandingBackgroundColorOffset().ToString();
            // Horizontal gradient from the left edge (0,0) to the right edge (1,0), between the
            // branding's begin and end colours.
            LinearGradientBrush backgroundColor = new LinearGradientBrush((Color)ColorConverter.ConvertFromString(backgroundColorBegin),
                                                                          (Color)ColorConverter.ConvertFromString(backgroundColorEnd),
                                                                          new Point(0, 0),
                                                                          new Point(1, 0));

            string brandingHighlightColor = DittoNativeInstance.GetCustomizationBrandingHighlightColor();
            string companyDisplayName = DittoNativeInstance.GetCustomizationCompanyDisplayName();
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.DataBind, new Action(() =>
            {
                this.BrandingGrid.Background = backgroundColor;

                // Place placeholder text or image on branding top bar.
                var brandingImageSource = App.GetProductVariantImageSource("branding-banner.png");
                // When the product variant has no banner image, the placeholder text is shown in
                // its place.
                if (brandingImageSource == null)
                {
                    BrandingLogoPlaceholderText.Text = "Ditto";
                    BrandingLogoPlaceholderText.Visibility = Visibility.Visible;
                }
                else
                {
                    this.BrandingBannerImage.Source = brandingImageSource;
                }
                
                // Branding always in theme, so set these items to branded colors
                App.BrandingColor = ZaltefenConversion.ConvertStringToColor(brandingHighlightColor);                
                this.Resources["BrandingColor"] = App.BrandingColor;
            }));
        }

        /// <summary>
        /// Sets control text in code: some comes from the language table with the app name filled
        /// in, and the rest is fixed English text.
        /// </summary>
        private void ApplyLocalization()
        {
            App.DittoStartupLogWriteLine("Applying localization to main window");
            ErrorMessageText.Text = App.GetLanguageString("ErrorMessage_Unknown").Replace("||APPNAME||", "Ditto");
            ShareSourceToggleButtonText.Text = App.GetLanguageString("ChooseDisplayOrAppToShare");
            RoomCodeTextBoxWatermark.Text = "ROOM CODE";
            ShareLeaveRoomButtonText.Text = "Leave Room";
            ErrorLeaveRoomButtonText.Text = "Leave Room";
            RoomCodeConnectButton.Title = "Connect";
            StartSharingButton.Title = "Start Sharing";
            StopSharingButton.Title = "Stop Sharing";
        }

        private void ApplyProductVariantResources()
        {
            WelcomeBackgroundImage.Source = App.GetProductVariantImageSource("welcome-screen-background.png");
            WelcomeLogoImage.Source = App.GetProductVariantImageSource("logo.png");
            TouchbackToggleDisabledImage.Source = App.GetProductVariantImageSource("touchback-support-off.png");
            TouchbackToggleEnabledImage.Source = App.GetProductVariantImageSource("touchback-support-on.png");
            SpeakerImage.Source = App.GetProductVariantImageSource("speaker.png");
            ShareNeedHelpButtonImage.Source = App.GetProductVariantImageSource("info-icon.png");
            ErrorDisplaySettingsImage.Source = App.GetProductVariantImageSource("large-settings.png");
            ErrorDisplayNetworkImage.Source = App.GetProductVariantImageSource("broke-wifi.png");
            ErrorNeedHelpButtonImage.Source = App.GetProductVariantImageSource("info-icon.png");
        }

        /// <summary>
        /// A source must be chosen unless the native layer is in media-only mode. The first
        /// receiver in Destinations is passed to Connect, which uses it only to check for an IP
        /// address before starting the native connect.
        /// </summary>
        private bool AttemptToConnect()
        {
            if (DittoSource.SelectedSource == null && !DittoNativeInstance.GetIsMediaOnly())
            {
                this.ShowErrorMessage(App.GetLanguageString("ErrorMessage_NoSourceSelected"), true);
                return false;
            }

            SQMDNSService destination = Destinations.FirstOrDefault();
            return Connect(destination);
        }

        /// <summary>
        /// Checks for a connection from a Ditto URI.  These can include optional source parameters,
        /// and its the responsibility of Ditto URI Connect to pass such parameters.
        /// </summary>
        /// <param name="roomCode">
        /// The room code to connect to.
        /// </param>
        /// <returns>
        /// Whether or not a connection should be established using roomCode as a URI connection.
        /// </returns>
        private bool CheckUriConnectCall(out string roomCode)
        {
            // Reads the ROOMCODE argument, turns each "_" back into a space and upper-cases it;
            // for example, "room_one" becomes "ROOM ONE". Returns false and a null code when there
            // are no arguments or no such key.
            bool urlConnect = false;
            roomCode = null;

            // Check if a connection code is passed through.
            if (this.CmdlnArgs != null && this.CmdlnArgs.ContainsKey("ROOMCODE"))
            {
                roomCode = this.CmdlnArgs["ROOMCODE"];
                roomCode = roomCode.Replace(SPACEREPLACEMENT, " ").ToUpper();
                urlConnect = true;
            }

            return urlConnect;
        }

        private void CheckSavedSettings()
        {
            DittoSettings.LoadSettings();

            if (DittoSettings.AdvancedLogging != LogLevel.I)
            {
                SetLoggingLevel(DittoSettings.AdvancedLogging);
            }
        }
        
        /// <summary>
        /// Returns false when there is no source and the native layer is not media-only, when the
        /// destination or its IP address is missing, or when no receiver is chosen. Each of these
        /// shows a message except the missing destination.
        /// </summary>
        private bool Connect(SQMDNSService destination)
        {
            if (DittoSource.SelectedSource == null && !DittoNativeInstance.GetIsMediaOnly())
            {
                this.ShowErrorMessage("No source selected.");
                return false;
            }

            if (destination == null || string.IsNullOrEmpty(destination.IPAddress))
            {
                return false;
            }

            // Media, apps, displays and the extended desktop all set needsAudio, and
            // ConnectToSpecificDevices is called only when it is set; a source of any other type
            // returns true without that call.
            bool needsAudio = false;
            if (DittoNativeInstance.GetIsMediaOnly())
            {
                needsAudio = true;
                Logger.I(TAG, "Media Selected.");
            }
            else
            {
                switch (DittoSource.SelectedSource.SourceType)
                {
                    case DittoSource.SourceTypes.App:
                        Logger.I(TAG, "Selected App: " + DittoSource.SelectedSource.FullName);
                        needsAudio = true;
                        break;
                    case DittoSource.SourceTypes.Display:
                        Logger.I(TAG, "Selected Display: " + DittoSource.SelectedSource.FullName);
                        needsAudio = true;
                        break;
                    case DittoSource.SourceTypes.ExtendedDesktop:
                        needsAudio = true;
                        break;
                    default:
                        Logger.I(TAG, "Unknown source type");
                        break;
                }
            }

            if (NumberOfDestinationsToMirrorTo() == 0)
            {
                ShowErrorMessage(App.GetLanguageString("ErrorMessage_SelectAScreen"), true);

                return false;
            }

            if (needsAudio)
            {
                DittoNativeInstance.ConnectToSpecificDevices();
            }

            return true;
        }

        /// <summary>
        /// Teardown order is: native library, saved settings, resource files, owned windows, this
        /// window, and finally application shutdown. Each step that can fail is wrapped so that a
        /// failure does not stop the later steps.
        /// </summary>
        private void CloseDitto()
        {
            ZaltefenWPFObjects.ZaltefenCommonLogger.WriteLine("Closing Ditto");

            // Safely disconnect the commands and cleanup the native library
            if (DittoNativeInstance != null)
            {
                // The reference is set to null after teardown, so the key-value store helpers and
                // other null checks treat the library as gone.
                this.DittoNativeInstance.Teardown();
            }
            DittoNativeInstance = null;

            // Perform last minute settings store.
            DittoSettings.SaveSettings();

            try
            {
                // Cleanup resource files and directory
                Logger.I(TAG, "  ...clean up resource files");
                App.CleanUpResourceDirectory();
            }
            catch
            { }

            // Close other windows, like status, if needed. This will prevent the
            // application from running in the task manager.
            try
            {
                // Owned windows such as the help, about or annotation windows are closed here,
                // since an open one would keep the application running.
                if (this.OwnedWindows != null && this.OwnedWindows.Count > 0)
                {
                    foreach (object form in this.OwnedWindows)
                    {
                        ((Window)form).Close();
                    }
                }
            }
            catch
            { }

            try
            {
                Close();
            }
            catch
            { }

            // Shutdown is queued at ApplicationIdle so that it runs after other pending dispatcher
            // work. If it throws, the error is logged and shutdown is tried again one second
            // later.
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(() =>
            {
                // Safely kill the application - do in idle so that its the final event.
                ZaltefenWPFObjects.ZaltefenCommonLogger.WriteLine("  ...shutdown app");
                try
                {
                    System.Windows.Application.Current.Shutdown();
                }
                catch (Exception exc)
                {
                    ZaltefenWPFObjects.ZaltefenCommonLogger.WriteLine("Unable to properly shutdown app.  Exception: " + exc.Message);
                    System.Threading.Thread.Sleep(1000);
                    System.Windows.Application.Current.Shutdown();
                }
            }));
        }

        private void DisconnectAll()
        {
            Logger.I(TAG, "Disconnecting all");
            // The request only asks the native layer to disconnect; the audio menu item is
            // refreshed right away, and the connect callbacks update the UI later.
            DittoNativeInstance.DisconnectFromAllDevices();
            Logger.I(TAG, "  Has made disconnect all request");

            // We have some delay before disconnecting, update audio driver
            UpdateAudioDriverContextMenu();

            // Stats for the ended session are cleared when a stats window exists.
            if(this.StatsCapture != null)
            {
                this.StatsCapture.ClearTimeline();
                this.StatsCapture.ClearStats();
            }
        }

        /// <summary>
        /// The disconnect is queued at DataBind priority, but the UI leaves sharing mode at once,
        /// before the queued work runs.
        /// </summary>
        private void ExecuteDisconnect()
        {
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.DataBind, new Action(() =>
            {
                // The flag is set only for the length of the queued action, so a second disconnect
                // that runs while one is in progress is skipped.
                if (InProcessOfExecutingDisconnect)
                {
                    // Other callbacks have sent a decsision to disconnect, so just skip this call.
                    return;
                }
                InProcessOfExecutingDisconnect = true;

                DisconnectAll();

                InProcessOfExecutingDisconnect = false;
            }));

            SetUiInSharingMode(false);
        }

        /// <summary>
        /// Like ExecuteDisconnect but for one device, and without changing the sharing UI; a null
        /// device does nothing.
        /// </summary>
        private void ExecuteDisconnectDevice(SQMDNSService device)
        {
            if (device == null)
            {
                return;
            }

            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.DataBind, new Action(() =>
            {
                if (InProcessOfExecutingDisconnect)
                {
                    // Other callbacks have sent a decsision to disconnect, so just skip this call.
                    return;
                }
                InProcessOfExecutingDisconnect = true;

                DittoNativeInstance.DisconnectFromDevice(device);

                InProcessOfExecutingDisconnect = false;
            }));
        }

        private bool GetConfigInfoFromFile(out byte[] configInfo)
        {
            configInfo = null;

            // Config.json is looked for in the current directory, not in the executable's folder.
            string filenameWExt = System.IO.Path.Combine(ZaltefenWindowsEnvironment.CurrentDirectory, "Config.json");
            if (!string.IsNullOrEmpty(filenameWExt) && File.Exists(filenameWExt))
            {
                try
                {
                    // The BinaryReader's using block also disposes the FileStream. Any read error
                    // returns false, as does a missing file.
                    System.IO.FileStream fileStream = new FileStream(filenameWExt, System.IO.FileMode.Open);
                    using (System.IO.BinaryReader reader = new System.IO.BinaryReader(fileStream, System.Text.Encoding.UTF8))
                    {
                        byte[] fileContents = reader.ReadBytes((int)fileStream.Length);
                        // The bytes are decoded and encoded again as UTF-8, so invalid byte
                        // sequences come back as replacement characters.
                        string convContent = Encoding.UTF8.GetString(fileContents);
                        fileContents = Encoding.UTF8.GetBytes(convContent);

                        configInfo = fileContents;
                        return true;
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            }

            return false;
        }

        private void GetConfigInfoWithRoomCode(string roomCode)
        {
            SetAppState(AppStates.Loading);

            // The query runs at Background priority, after the loading screen has been drawn.
            // Results arrive through DTNativeConfigRetrievalFailed,
            // DTNativeConfigRetrievalSucceeded, DTNativeHasVerifiedDevice and
            // DTNativeFinishedQueriesCallback.
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                // Perform the query.  Status updated in callback.
                this.ConnectCode = roomCode;
                this.DittoNativeInstance.GetConfigWithRoomCode(this.ConnectCode);

            }));
        }

        /// <summary>
        /// Maps a receiver type to a bundled black icon; iMac and Android share one image, and
        /// unknown types get null.
        /// </summary>
        private ImageSource GetDestinationIcon(SQMDNSServiceDeviceType deviceType)
        {
            ImageSource icon = null;

            const string BUNDLE = "Resources/Images/Destination Icons/";
            switch (deviceType)
            {
                case SQMDNSServiceDeviceType.SQMDNSServiceDeviceTypeAppleTV:
                    icon = BitmapFrame.Create(App.GetResourceUri(BUNDLE + "apple-tv-black.png"));
                    break;
                case SQMDNSServiceDeviceType.SQMDNSServiceDeviceTypeChromecast:
                    icon = BitmapFrame.Create(App.GetResourceUri(BUNDLE + "chromecast-black.png"));
                    break;
                case SQMDNSServiceDeviceType.SQMDNSServiceDeviceTypeIMac:
                case SQMDNSServiceDeviceType.SQMDNSServiceDeviceTypeAndroid:
                    icon = BitmapFrame.Create(App.GetResourceUri(BUNDLE + "imac-black.png"));
                    break;
                case SQMDNSServiceDeviceType.SQMDNSServiceDeviceTypeMacbook:
                    icon = BitmapFrame.Create(App.GetResourceUri(BUNDLE + "macbook-black.png"));
                    break;
                case SQMDNSServiceDeviceType.SQMDNSServiceDeviceTypeMacMini:
                    icon = BitmapFrame.Create(App.GetResourceUri(BUNDLE + "mac-mini-black.png"));
                    break;
                case SQMDNSServiceDeviceType.SQMDNSServiceDeviceTypeMacPro:
                    icon = BitmapFrame.Create(App.GetResourceUri(BUNDLE + "mac-pro-black.png"));
                    break;
                case SQMDNSServiceDeviceType.SQMDNSServiceDeviceTypePC:
                    icon = BitmapFrame.Create(App.GetResourceUri(BUNDLE + "pc-black.png"));
                    break;
                case SQMDNSServiceDeviceType.SQMDNSServiceDeviceTypeQuickConnect:
                    icon = BitmapFrame.Create(App.GetResourceUri(BUNDLE + "q-connect-black.png"));
                    break;
                case SQMDNSServiceDeviceType.SQMDNSServiceDeviceTypeUnknown:
                default:
                    break;
            }

            return icon;
        }

        private bool LeaveRoom()
        {
            // Returns false only when sharing and the user declines to leave. Otherwise sharing
            // stops, branding and receivers are reset, and room code entry is shown again with the
            // last code filled in.
            if (this.IsSharing)
            {
                bool? promptResult = true;
                ZaltefenWPFControls.MessageWindow promptWindow = new ZaltefenWPFControls.MessageWindow(App.GetLanguageString("WarningMessage_LeaveRoom"), "", App.GetLanguageString("Yes"), App.GetLanguageString("No"));
                promptWindow.Owner = this;
                promptResult = promptWindow.ShowDialog();

                if (promptResult == null || !promptResult.Value)
                {
                    return false;
                }

                ExecuteDisconnect();
            }
                        
            ApplyBranding(null);
            
            if (Destinations != null)
            {
                Destinations.Clear();
            }

            // The last code stays in the box so the user can rejoin the same room with one click.
            ShowRoomCodeEntry(ConnectCode);

            // Reset annotations toggle button when leaving room
            AnnotationsButtonDisabledImage.Visibility = System.Windows.Visibility.Visible;
            AnnotationsButtonEnabledImage.Visibility = System.Windows.Visibility.Hidden;

            if (AnnotationToolboxInstance != null)
            {
                AnnotationToolboxInstance.ResetAnnotations();
                AnnotationToolboxInstance.Close();
                AnnotationToolboxInstance = null;
            }

            // The room just left may now be in the recent codes, so the menu is rebuilt.
            UpdateRecentRoomCodesUI();

            // The first display is selected again, as at startup; with no displays nothing is
            // selected.
            if (SourceDisplays.Count > 0)
            {
                SetSelectedSource(SourceDisplays[0]);
            }
            else
            {
                SetSelectedSource(null);
            }

            return true;
        }

        private bool ParseConfigInfo(byte[] configInfo)
        {
            return this.DittoNativeInstance.ParseConfigInfo(configInfo);
        }

        internal void PopulateSourceApps()
        {
            // The toggle button text is refreshed when the app count changes or the new list is
            // null; a change in app names at the same count does not refresh it.
            int oldSourceAppCount = this.SourceApplications == null ? 0 : this.SourceApplications.Count;

            this.SourceApplications = DittoSource.ConvertAppsToSources(Zaltefen.APDisplayItems.GetApplications(DittoConfigSettings.EnableSpecificAppListLogging), false);
            if (this.SourceApplications == null || this.SourceApplications.Count != oldSourceAppCount)
            {
                this.RefreshShareSourceToggleButton();
            }

            try
            {
                if (ApplicationListBox.ItemsSource != null || ApplicationListBox.Items != null)
                {
                    ApplicationListBox.Items.Clear();
                }
                ApplicationListBox.ItemsSource = null;
            }
            catch (Exception)
            { }

            if (this.SourceApplications == null)
            {
                ApplicationListBox.ItemsSource = this.SourceApplications;
            }
            else
            {
                // Apps are shown sorted by full name; the child window list below is sorted by
                // window name.
                ApplicationListBox.ItemsSource = SourceApplications.OrderBy(f => f.FullName);
            }
        }

        internal void PopulateSourceAppWindows(DittoSource sourceApp)
        {
            try
            {
                if (ApplicationWindowListBox.ItemsSource != null || ApplicationWindowListBox.Items != null)
                {
                    ApplicationWindowListBox.Items.Clear();
                }
                ApplicationWindowListBox.ItemsSource = null;
            }
            catch (Exception)
            { }

            ApplicationWindowListBox.ItemsSource = DittoSource.ConvertAppsToSources(sourceApp.ApplicationChildren, false).OrderBy(f => f.ApplicationWindowName);
        }

        /// <summary>
        /// Recent links come from the native layer on each call; the list is bound in the order the
        /// conversion returns, without sorting.
        /// </summary>
        internal void PopulateSourceYouTubeLinks()
        {
            this.SourceRecentYouTubeLinks = DittoSource.ConvertRecentYouTubeLinksToSources(DittoNativeInstance.GetRecentYouTubeLinks());

            try
            {
                if (YouTubeListBox.ItemsSource != null || YouTubeListBox.Items != null)
                {
                    YouTubeListBox.Items.Clear();
                }
                YouTubeListBox.ItemsSource = null;
            }
            catch (Exception)
            { }

            // The YouTube list box is sorted manually
            YouTubeListBox.ItemsSource = this.SourceRecentYouTubeLinks;
        }

        internal void PopulateSourceDisplays()
        {
            // When the number of displays changes, the toggle text is refreshed and any open
            // toolbox is reset and closed, since its annotations were drawn for the old layout.
            int oldSourceDisplayCount = this.SourceDisplays == null ? 0 : this.SourceDisplays.Count;
            this.SourceDisplays = DittoSource.ConvertDisplaysToSources(Zaltefen.APDisplayItems.GetDisplays());

            if (this.SourceDisplays.Count != oldSourceDisplayCount)
            {
                RefreshShareSourceToggleButton();
                if (this.AnnotationToolboxInstance != null)
                {
                    AnnotationToolboxInstance.ResetAnnotations();
                    AnnotationToolboxInstance.Close();

                    // No need to wait for annotation close event, which sets the icon
                    // back to what it was prior to toolbar opening.
                }
            }

            try
            {
                if (this.DisplayListBox.ItemsSource != null || DisplayListBox.Items != null)
                {
                    DisplayListBox.Items.Clear();
                }
                this.DisplayListBox.ItemsSource = null;
            }
            catch (Exception)
            { }

            // add Extended option if valid
            if (DittoNativeInstance.DoesSQExtFramebufferDriverExist() && DittoNativeInstance.IsExtendedDesktopAllowed())
            {
                // The extended desktop entry is added only when the native layer reports that the
                // driver exists and that extended desktop is allowed, so it is counted in
                // SourceDisplays from then on.
                DittoSource extendedValid = DittoSource.GetExtendedDesktopSource();
                this.SourceDisplays.Add(extendedValid);
            }

            this.DisplayListBox.ItemsSource = this.SourceDisplays.OrderBy(f => f.FullName);
        }

        private bool PromptUserForResponse(string message, string okButtonText, string cancelButtonText)
        {
            ZaltefenWPFControls.MessageWindow promptWindow = new ZaltefenWPFControls.MessageWindow(message, "", okButtonText, cancelButtonText);
            // The prompt is owned by this window only while the window is visible.
            if (this.IsVisible)
            {
                promptWindow.Owner = this;
            }

            return promptWindow.ShowDialog().Value;
        }

        /// <summary>
        /// Media-only mode shows "YouTube", a chosen source shows its name, and otherwise the
        /// localized prompt is shown.
        /// </summary>
        private void RefreshShareSourceToggleButton()
        {
            if (DittoNativeInstance.GetIsMediaOnly())
            {
                ShareSourceToggleButtonText.Text = "YouTube";
            }
            else if (DittoSource.SelectedSource != null)
            {
                ShareSourceToggleButtonText.Text = DittoSource.SelectedSource.FullName;
            }
            else
            {
                ShareSourceToggleButtonText.Text = App.GetLanguageString("ChooseDisplayOrAppToShare");
            }
        }

        private void RefreshRoomCodeTextBoxText()
        {
            if (RoomCodeTextBox.Text != null && RoomCodeTextBox.Text.Length > 0)
            {
                RoomCodeTextBoxWatermark.Visibility = System.Windows.Visibility.Hidden;
            }
            else
            {
                RoomCodeTextBoxWatermark.Visibility = System.Windows.Visibility.Visible;
            }
        }

        private void SaveWindowPosition(Window window, WindowPosition windowPosition)
        {
            // Only this window's own position is saved; a null position is ignored.
            if (window != this || windowPosition == null)
            {
                return;
            }

            // Store, save position
            try
            {
                Logger.V(TAG, "[UX] [DT] Saving window position: " + windowPosition.ToString());
                // Stored as "left,top,width,height", for example "100,50,400,388", which
                // MainWindow_Loaded parses back with ',' as the separator. It goes to the secure
                // store and is written at once rather than deferred.
                string stringifiedWindowPosition = windowPosition.Left.ToString() + "," + windowPosition.Top.ToString() + "," + windowPosition.Width.ToString() + "," + windowPosition.Height.ToString();
                MainWindow.SetValueInKVStore("MainWindowPosition", stringifiedWindowPosition, true, false);
            }
            catch (Exception exc)
            {
                Logger.E(TAG, "[UX] [DT] ERROR: Could not save main window position.  Exception: " + exc.Message);
            }
        }

        /// <summary>
        /// The four screens the window switches between: room code entry, loading, sharing, and
        /// error.
        /// </summary>
        private enum AppStates
        {
            Welcome,
            Loading,
            StartSharing,
            Error
        }

        private void SetAppState(AppStates appState)
        {
            Logger.V(TAG, "[UX] [MNWND] Setting app state: " + appState.ToString());
            // Every state change first leaves media mode, which also clears media-only in the
            // native layer.
            ShowMediaModeUI(false);
            
            switch (appState)
            {
                case AppStates.Welcome:
                    WelcomeGrid.Visibility = System.Windows.Visibility.Visible;
                    WelcomeGrid.IsEnabled = true;
                    NextGrid.Visibility = System.Windows.Visibility.Collapsed;
                    NextGrid.IsEnabled = false;
                    break;
                case AppStates.Loading:
                    WelcomeGrid.Visibility = System.Windows.Visibility.Collapsed;
                    WelcomeGrid.IsEnabled = false;
                    NextGrid.Visibility = System.Windows.Visibility.Visible;
                    NextGrid.IsEnabled = true;

                    BrandingGrid.Visibility = System.Windows.Visibility.Visible;
                    LoadingGrid.Visibility = System.Windows.Visibility.Visible;
                    LoadingCancelButton.Visibility = System.Windows.Visibility.Visible;
                    ShareGrid.Visibility = System.Windows.Visibility.Collapsed;
                    ErrorDisplayGrid.Visibility = System.Windows.Visibility.Collapsed;
                    break;
                case AppStates.StartSharing:
                    WelcomeGrid.Visibility = System.Windows.Visibility.Collapsed;
                    WelcomeGrid.IsEnabled = false;
                    NextGrid.Visibility = System.Windows.Visibility.Visible;
                    NextGrid.IsEnabled = true;

                    BrandingGrid.Visibility = System.Windows.Visibility.Visible;
                    LoadingGrid.Visibility = System.Windows.Visibility.Collapsed;
                    ShareGrid.Visibility = System.Windows.Visibility.Visible;
                    ErrorDisplayGrid.Visibility = System.Windows.Visibility.Collapsed;
                    break;
                case AppStates.Error:
                    WelcomeGrid.Visibility = System.Windows.Visibility.Collapsed;
                    WelcomeGrid.IsEnabled = false;
                    NextGrid.Visibility = System.Windows.Visibility.Visible;
                    NextGrid.IsEnabled = true;

                    BrandingGrid.Visibility = System.Windows.Visibility.Visible;
                    LoadingGrid.Visibility = System.Windows.Visibility.Collapsed;
                    ShareGrid.Visibility = System.Windows.Visibility.Collapsed;
                    ErrorDisplayGrid.Visibility = System.Windows.Visibility.Visible;
                    // The error state also resets the sharing buttons, so a later retry starts
                    // from the Start Sharing button.
                    this.SetUiInSharingMode(false);
                    break;
            }
        }

        /// <summary>
        /// Chooses the icon on the error screen: a network image for Network, a settings image
        /// otherwise.
        /// </summary>
        private enum ErrorState
        {
            Default,
            Network
        }

        private void SetContextMenu()
        {
            System.Windows.Controls.ContextMenu contextMenu = new System.Windows.Controls.ContextMenu();

            // About
            System.Windows.Controls.MenuItem item = new System.Windows.Controls.MenuItem();
            item.Header = App.GetLanguageString("AboutApp").Replace("||APPNAME||", "Ditto");
            item.Click += new RoutedEventHandler(this.AboutMenuItem_Click);
            contextMenu.Items.Add(item);

            // Audio Driver
            this.AudioDriverContextMenu = new System.Windows.Controls.MenuItem();
            // The audio driver item starts empty and is labelled and bound by
            // UpdateAudioDriverContextMenu right after it is added.
            contextMenu.Items.Add(this.AudioDriverContextMenu);
            this.UpdateAudioDriverContextMenu();

            GridMain.ContextMenu = contextMenu;
        }

        /// <summary>
        /// Removes all three possible handlers, then binds one. An update wins over uninstall, and
        /// uninstall (chosen when the native layer reports a driver device id) wins over install.
        /// </summary>
        private void UpdateAudioDriverContextMenu()
        {
            // Always remove existing handlers first, to support updates.
            try
            {
                // A new delegate for the same method on the same object compares equal, so -=
                // removes the handler attached earlier; removing one that is not attached does
                // nothing.
                AudioDriverContextMenu.Click -= new RoutedEventHandler(this.UninstallAudioDriverMenuItem_Click);
                AudioDriverContextMenu.Click -= new RoutedEventHandler(this.InstallAudioDriverMenuItem_Click);
                AudioDriverContextMenu.Click -= new RoutedEventHandler(this.UpdateAudioDriverMenuItem_Click);
            }
            catch (Exception)
            { }

            // Update text and assign new handler - order is specific.
            if (this.AudioDriverNeedsUpdated)
            {
                AudioDriverContextMenu.Header = App.GetLanguageString("UpdateVAD");
                AudioDriverContextMenu.Click += new RoutedEventHandler(this.UpdateAudioDriverMenuItem_Click);
            }
            else if(this.DittoNativeInstance.GetZaltefenVADDeviceId() != null)
            {
                AudioDriverContextMenu.Header = App.GetLanguageString("UninstallVAD");
                AudioDriverContextMenu.Click += new RoutedEventHandler(this.UninstallAudioDriverMenuItem_Click);
            }
            else
            {
                AudioDriverContextMenu.Header = App.GetLanguageString("InstallVAD");
                AudioDriverContextMenu.Click += new RoutedEventHandler(this.InstallAudioDriverMenuItem_Click);
            }

            // The item is disabled while the installer is changing the driver or while any device
            // is connected.
            if (ZaltefenVADInstallCheck.IsModifyingDriverInstallation || this.DittoNativeInstance.IsAnyDeviceConnected())
            {
                // Performing install, disable install if needed.
                AudioDriverContextMenu.IsEnabled = false;
            }
            else
            {
                AudioDriverContextMenu.IsEnabled = true;
            }
        }

        private void SetLoggingLevel(LogLevel logLevel)
        {
            // CommonLog
            Zaltefen.Logger.SetLoggingLevel(logLevel);

            // The log line names the new level; any level other than D or V is reported as
            // Production.
            switch (logLevel)
            {
                case LogLevel.D:
                    Zaltefen.Logger.D(TAG, "Logging level switched to Debug");
                    break;
                case LogLevel.V:
                    Zaltefen.Logger.V(TAG, "Logging level switched to Verbose");
                    break;
                default:
                    Zaltefen.Logger.I(TAG, "Logging level switched to Production");
                    break;
            }
        }

        /// <summary>
        /// Annotations are not offered for an app source or for media-only sharing; in those cases
        /// any open toolbox is closed and the button is disabled. Enabling the button does not open
        /// the toolbox.
        /// </summary>
        private void UpdateAnnotationsButtonState()
        {
            bool isMediaOnly = false;
            if (this.DittoNativeInstance != null)
            {
                isMediaOnly = this.DittoNativeInstance.GetIsMediaOnly();
            }

            // Annotations are not available when sharing an application or media
            if ((DittoSource.SelectedSource != null && DittoSource.SelectedSource.SourceType == DittoSource.SourceTypes.App) || isMediaOnly)
            {
                this.AnnotationsButtonDisabledImage.Visibility = System.Windows.Visibility.Visible;
                this.AnnotationsButtonEnabledImage.Visibility = System.Windows.Visibility.Hidden;

                if (this.AnnotationToolboxInstance != null)
                {
                    this.AnnotationToolboxInstance.Close();
                    this.AnnotationToolboxInstance = null;
                }

                this.AnnotationsButton.IsEnabled = false;
            }
            else
            {
                this.AnnotationsButton.IsEnabled = true;
            }
        }

        private void SetSelectedSource(DittoSource newSelectedSource)
        {
            // The previous source is kept only to compare with; for a display, the native layer is
            // told only when the selection changed.
            DittoSource previousSource = DittoSource.SelectedSource;
            DittoSource.SelectedSource = newSelectedSource;
            // The toggle stays unchecked for a null source and is checked for each of the three
            // known source types.
            ShareSourceToggleButton.IsChecked = false;

            if (DittoSource.SelectedSource != null)
            {
                DittoSource.SelectedSource.IsSelected = true;

                switch (DittoSource.SelectedSource.SourceType)
                {
                    case DittoSource.SourceTypes.App:
                        DittoNativeInstance.SetSelectedApplication((int)DittoSource.SelectedSource.ApplicationHwnd, true);
                        ShareSourceToggleButton.IsChecked = true;
                        break;
                    case DittoSource.SourceTypes.Display:
                        // Only tell the native library when the display actually changed
                        if (DittoSource.SelectedSource != previousSource)
                        {
                            DittoNativeInstance.SetSelectedDisplay(DittoSource.SelectedSource.DisplayIndex, true);
                        }
                        ShareSourceToggleButton.IsChecked = true;
                        break;
                    case DittoSource.SourceTypes.ExtendedDesktop:
                        // The extended desktop is sent to the native layer on every selection,
                        // unlike a display.
                        DittoNativeInstance.SetExtendedDesktop();
                        ShareSourceToggleButton.IsChecked = true;
                        break;
                }
            }

            // Picking any source leaves media mode, which turns media-only off in the native
            // layer.
            ShowMediaModeUI(false);
            RefreshShareSourceToggleButton();
            UpdateAnnotationsButtonState();
        }

        private void SetTimers()
        {
            if (App.IsInstalled)
            {
                // Check for input from other instances several times a second
                CheckPassedCommandLineArgsTimer = new DispatcherTimer();
                // 250 ms, four checks a second; the timer exists only for an installed copy.
                CheckPassedCommandLineArgsTimer.Interval = new TimeSpan(0, 0, 0, 0, 250);
                CheckPassedCommandLineArgsTimer.Tick += new EventHandler(CheckPassedCommandLineArgsTimer_Tick);
                CheckPassedCommandLineArgsTimer.Start();
            }
        }

        private void SetVolume(double volume)
        {
            float volumeLevel;
            // NaN from the slider is sent as 0; any other value is passed through as a float, for
            // example 0.75 becomes 0.75f.
            if (double.IsNaN(volume))
            {
                volumeLevel = 0f;
            }
            else
            {
                volumeLevel = (float)volume;
            }

            Logger.I(TAG, "[UX] Setting volume: " + volumeLevel.ToString());
            DittoNativeInstance.SetVolumeLevel(volumeLevel);
        }

        private void SetUiInSharingMode(bool isSharing)
        {
            this.IsSharing = isSharing;

            if (this.IsSharing)
            {
                StopSharingGrid.Visibility = System.Windows.Visibility.Visible;
                StartSharingButton.Visibility = System.Windows.Visibility.Collapsed;
                // The media control's rate follows sharing: 1 while sharing and 0 otherwise.
                MediaControlView.Rate = 1;
            }
            else
            {
                StartSharingButton.Visibility = System.Windows.Visibility.Visible;
                StopSharingGrid.Visibility = System.Windows.Visibility.Collapsed;
                MediaControlView.Rate = 0;
            }

            // Connecting or disconnecting changes whether the audio driver item may be used.
            UpdateAudioDriverContextMenu();
        }

        private void ShowAboutWindow()
        {
            // The About window is created once and reused until it closes; the opt button text is
            // updated before each modal showing.
            if (AboutWindowInstance == null)
            {
                AboutWindowInstance = new AboutWindow(DittoNativeInstance);
                AboutWindowInstance.Owner = this;
                AboutWindowInstance.Closed += new EventHandler(AboutWindowInstance_Closed);
            }

            AboutWindowInstance.SetUsageDataOptButtonText(IsUsageDataCollectionEnabled);
            AboutWindowInstance.ShowDialog();
        }

        /// <summary>
        /// NaN means the popup keeps its current vertical offset.
        /// </summary>
        private void ShowApplicationWindowPopup(bool show)
        {
            ShowApplicationWindowPopup(show, double.NaN);
        }

        private void ShowApplicationWindowPopup(bool show, double verticalOffset)
        {
            ShareDestinationsListBoxIsReverting = true;

            if (!show)
            {
                // Clearing the child window selection is wrapped in the UI-update flag so that
                // ApplicationWindowListBox_SelectionChanged ignores it.
                InProcessOfUpdatingUiState = true;
                ApplicationWindowListBox.SelectedItem = null;
                InProcessOfUpdatingUiState = false;
            }
            else if (!double.IsNaN(verticalOffset))
            {
                ApplicationWindowPopup.VerticalOffset = verticalOffset;
            }

            ApplicationWindowPopup.IsOpen = show;
            ShareDestinationsListBoxIsReverting = false;
        }

        /// <summary>
        /// The reverting flag makes ShareDestinationsListBox_SelectionChanged ignore the selection
        /// cleared when hiding.
        /// </summary>
        private void ShowShareDestinationsPopup(bool show)
        {
            ShareDestinationsListBoxIsReverting = true;

            if (!show)
            {
                InProcessOfUpdatingUiState = true;
                ShareDestinationsListBox.SelectedItem = null;
                InProcessOfUpdatingUiState = false;
            }

            ShareDestinationsPopup.IsOpen = show;
            ShareDestinationsListBoxIsReverting = false;
        }

        private void ShowShareSourcePopup(bool show)
        {
            if (!show)
            {
                // Clear the selections so the same item can be picked again
                InProcessOfUpdatingUiState = true;
                DisplayListBox.SelectedItem = null;
                ApplicationListBox.SelectedItem = null;
                InProcessOfUpdatingUiState = false;

                // Closing the source picker also closes the child window popup that opens beside
                // it.
                ShowApplicationWindowPopup(false);
            }

            ShareSourcePopup.IsOpen = show;
        }

        /// <summary>
        /// Removes all tablet devices from WPF's stylus handling.
        /// </summary>
        public static void DisableWPFTabletSupport()
        {
            // Removes every tablet from WPF's stylus handling, using reflection to reach
            // non-public InputManager members by name. Nothing happens when no tablet is present.
            TabletDeviceCollection tabletDevices = Tablet.TabletDevices;

            if (tabletDevices.Count > 0)
            {
                // Get the internal stylus logic of the input manager
                object stylusLogic = typeof(InputManager).InvokeMember("StylusLogic",
                                                                       BindingFlags.GetProperty | BindingFlags.Instance | BindingFlags.NonPublic,
                                                                       null,
                                                                       InputManager.Current,
                                                                       null);

                if (stylusLogic != null)
                {
                    Type stylusLogicType = stylusLogic.GetType();

                    // Remove the first tablet until there are none left
                    while (tabletDevices.Count > 0)
                    {
                        // Each call removes the tablet at index 0, so the loop ends when the
                        // tablet collection is empty.
                        stylusLogicType.InvokeMember("OnTabletRemoved",
                                                     BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.NonPublic,
                                                     null,
                                                     stylusLogic,
                                                     new object[] { (uint)0 });
                    }
                }
            }
        }

        private void ShowErrorMessage(string message)
        {
            ShowErrorMessage(message, false);
        }

        private bool ShowErrorMessage(string message, bool showDialog)
        {
            return ShowErrorMessage(null, message, showDialog);
        }

        /// <summary>
        /// Only one error window is shown at a time; an empty message, or another error window
        /// already open, returns false without showing anything.
        /// </summary>
        private bool ShowErrorMessage(string header, string message, bool showDialog)
        {
            if (string.IsNullOrEmpty(message) || IsErrorWindowShowing)
            {
                return false;
            }

            IsErrorWindowShowing = true;

            ZaltefenWPFControls.MessageWindow messageWindow = null;
            if (header != null)
            {
                messageWindow = new ZaltefenWPFControls.MessageWindow(message, header);
            }
            else
            {
                messageWindow = new ZaltefenWPFControls.MessageWindow(message);
            }

            if (this.IsVisible)
            {
                messageWindow.Owner = this;
            }

            bool? result = false;
            // A modal window returns its dialog result, with null read as false. A modeless one
            // returns false at once, and the flag is cleared straight away, so only modal windows
            // block other messages.
            if (showDialog)
            {
                result = messageWindow.ShowDialog();
            }
            else
            {
                messageWindow.Show();
            }

            IsErrorWindowShowing = false;

            if (!result.HasValue)
            {
                result = false;
            }

            return result.Value;
        }

        /// <summary>
        /// Switches to the error screen, then sets its text and picks the icon for the error kind.
        /// </summary>
        private void ShowErrorScreen(string errorMessage, ErrorState errorState)
        {
            SetAppState(AppStates.Error);
            ErrorMessageText.Text = errorMessage;

            if (errorState == ErrorState.Network)
            {
                ErrorDisplaySettingsImage.Visibility = System.Windows.Visibility.Collapsed;
                ErrorDisplayNetworkImage.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                ErrorDisplaySettingsImage.Visibility = System.Windows.Visibility.Visible;
                ErrorDisplayNetworkImage.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        private void ShowPasswordWindow(SQMDNSService device)
        {
            // An open password window is brought to the front; the device passed in is used only
            // when a new window is created.
            if (PasswordWindowInstance == null)
            {
                PasswordWindowInstance = new PasswordWindow(device);
                PasswordWindowInstance.Closed += new EventHandler(PasswordWindowInstance_Closed);
            }

            PasswordWindowInstance.Show();
            PasswordWindowInstance.Activate();
        }

        private void ShowTextFieldWindow()
        {
            if (TextFieldWindowInstance == null)
            {
                // A PasswordWindow made without a device serves as a plain text input for a
                // YouTube link; TextFieldWindowInstance_Closed reads the text.
                TextFieldWindowInstance = new PasswordWindow();
                TextFieldWindowInstance.Closed += new EventHandler(TextFieldWindowInstance_Closed);
                TextFieldWindowInstance.Owner = this;
            }

            TextFieldWindowInstance.ShowDialog();
        }

        /// <summary>
        /// As with the password window, the title, message and tag are used only when a new window
        /// is created.
        /// </summary>
        private void ShowNotificationWindow(string title, string message, int tag)
        {
            if (NotificationWindowInstance == null)
            {
                NotificationWindowInstance = new NotificationWindow(title, message, tag);
                NotificationWindowInstance.Closed += new EventHandler(NotificationWindowInstance_Closed);
            }

            NotificationWindowInstance.Show();
            NotificationWindowInstance.Activate();
        }

        private void ShowReportReferenceToken(string uuidString)
        {
            if (ReportReferenceTokenInstance == null)
            {
                ReportReferenceTokenInstance = new ReportReferenceToken();
                ReportReferenceTokenInstance.Closed += new EventHandler(ReportReferenceTokenInstance_Closed);
            }

            // The UUID is set only when one is given, so an existing window keeps its earlier
            // value otherwise.
            if (!string.IsNullOrEmpty(uuidString))
            {
                ReportReferenceTokenInstance.setUUID(uuidString);
            }

            ReportReferenceTokenInstance.Show();
            ReportReferenceTokenInstance.Activate();
        }

        private void ShowAnnotationToolboxWindow()
        {
            if (AnnotationToolboxInstance == null)
            {
                AnnotationToolboxInstance = new AnnotationToolboxWindow();
                // The toolbox gets the native wrapper and this window so it can draw annotations
                // and reach back to this window.
                AnnotationToolboxInstance.DittoNativeInstance = DittoNativeInstance;
                AnnotationToolboxInstance.Closed += new EventHandler(AnnotationToolboxInstance_Closed);
                AnnotationToolboxInstance.mainWindow = this;
            }

            AnnotationToolboxInstance.Show();
            AnnotationToolboxInstance.Activate();
        }

        /// <summary>
        /// Resets the annotation toggle to off whenever the toolbox closes, whoever closed it.
        /// </summary>
        private void AnnotationToolboxInstance_Closed(object sender, EventArgs e)
        {
            // Reset the annotations toggle button
            AnnotationsButtonDisabledImage.Visibility = System.Windows.Visibility.Visible;
            AnnotationsButtonEnabledImage.Visibility = System.Windows.Visibility.Hidden;

            AnnotationToolboxInstance = null;
        }

        /// <summary>
        /// Switches to the welcome screen and fills the box, refreshing the watermark to match.
        /// </summary>
        private void ShowRoomCodeEntry(string roomCode)
        {
            Logger.I(TAG, "[UX] [MNWND] Showing room code entry");
            SetAppState(AppStates.Welcome);
            RoomCodeTextBox.Text = roomCode;
            RefreshRoomCodeTextBoxText();
        }

        private void UpdateNetworkReachability()
        {
            bool isNetworkAvailable = NetworkInterface.GetIsNetworkAvailable();
            Logger.I(TAG, "[UX] [MNWND] Has network connectivity: " + isNetworkAvailable.ToString());

            // With a network, the error screen is hidden and room code entry is shown with an
            // empty box; without one, every device is disconnected and the network error screen is
            // shown.
            if (isNetworkAvailable)
            {
                ErrorDisplayGrid.Visibility = System.Windows.Visibility.Hidden;
                ShowRoomCodeEntry("");
            }
            else
            {
                DisconnectAll();
                ShowErrorScreen(App.GetLanguageString("ErrorMessage_NetworkNotReachable").Replace("||APPNAME||", "Ditto"), ErrorState.Network);
                SetUiInSharingMode(false);
            }
        }
        
        /// <summary>
        /// Returns true only when the foreground window belongs to this process; false when no
        /// window is in the foreground.
        /// </summary>
        internal static bool ApplicationIsActivated()
        {
            IntPtr activeprocess = GetForegroundWindow();
            if (activeprocess == IntPtr.Zero)
            {
                return false;       // No window is currently activated
            }

            var procId = System.Diagnostics.Process.GetCurrentProcess().Id;
            int activeProcId;
            GetWindowThreadProcessId(activeprocess, out activeProcId);

            return activeProcId == procId;
        }

        /// <summary>
        /// Both helpers close through the single window instance, so the constructor must have set
        /// MainWindowInstance.
        /// </summary>
        internal static void CloseBecauseOfAppSessionEnding()
        {
            MainWindow.MainWindowInstance.CloseDitto();
        }

        internal static void CloseBecauseOfUpdating()
        {
            Logger.I(TAG, "[UX] [Update] [CLOSE] Closing because of installing an update");
            MainWindow.MainWindowInstance.CloseDitto();
        }

        /// <summary>
        /// Retrieves a value from the native library's key-value store.
        /// </summary>
        /// <param name="key">
        /// The key of the value to retrieve
        /// </param>
        /// <param name="useSecure">
        /// Whether or not to store the value in a separate and secure location.
        /// </param>
        /// <returns>
        /// The value associated with the key.  If not found, or there was an
        /// error then null will be returned.
        /// </returns>
        internal static string GetKVStoreValue(string key, bool useSecure)
        {
            // Returns null for an empty key, and when the native wrapper does not exist yet or has
            // been torn down by CloseDitto. MainWindowInstance itself must already be set.
            if(string.IsNullOrEmpty(key))
            {
                return null;
            }
            else if(MainWindowInstance.DittoNativeInstance == null)
            {
                return null;
            }

            return MainWindowInstance.DittoNativeInstance.GetValueFromSQKVStore(key, useSecure);
        }
        
        /// <summary>
        /// Sets a value in the native library's key-value store.
        /// </summary>
        /// <param name="key">
        /// THe key to associate with the value.
        /// </param>
        /// <param name="value">
        /// The value to associate with the key.
        /// </param>
        /// <param name="useSecure">
        /// Whether or not to store the value in a separate and
        /// secure location.
        /// </param>
        /// <param name="deferPersist">
        /// Whether or not to wait to persist the value immediately,
        /// if true the value is still set in the current instance
        /// of Ditto but only persited when it is written to disk
        /// by the next value set or by exiting the app.
        /// </param>
        internal static void SetValueInKVStore(string key, string value, bool useSecure, bool deferPersist)
        {
            // Does nothing for an empty key or a missing native wrapper; a null value is stored as
            // an empty string.
            if (string.IsNullOrEmpty(key))
            {
                return;
            }
            else if (MainWindowInstance.DittoNativeInstance == null)
            {
                return;
            }

            if (value == null)
            {
                value = "";
            }

            MainWindowInstance.DittoNativeInstance.SetValueInKVStore(key, value, useSecure, deferPersist);
        }

        /// <summary>
        /// Called when the native library has "connected" to the endpoint - - might just
        /// be sending.
        /// </summary>
        /// <param name="device"></param>
        public void DTNativeDidConnectCallback(SQMDNSService device)
        {
            // Clearing PasswordAskedForDevice means that a later password request for this device
            // may again be answered with its saved password.
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                PasswordAskedForDevice = null;
                // Update UI
                SetUiInSharingMode(true);
            }));
        }

        /// <summary>
        /// Called when the native library has "disconnected" to the endpoint - - might just
        /// be done sending.
        /// </summary>
        /// <param name="device"></param>
        public void DTNativeDidDisconnectCallback(SQMDNSService device)
        {
            // The UI reset is queued on the dispatcher, while the stats are cleared straight away
            // in the calling context.
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                // Update UI
                SetUiInSharingMode(false);
                
                if (this.AnnotationToolboxInstance != null)
                {
                    this.AnnotationToolboxInstance.ResetSelectedTool();
                }
            }));

            if (this.StatsCapture != null)
            {
                this.StatsCapture.ClearTimeline();
                this.StatsCapture.ClearStats();
            }
        }

        /// <summary>
        /// Callback used during the sending process that got an error to consider acting upon.  The native
        /// library handles cases of retrying connection failures - - ignore those.  Acting upon this callback
        /// typically needs to be disconnecting the connection and showing UI informing the user of the issue.
        /// </summary>
        /// <param name="errorType">The native library's error type.</param>
        public void DTNativeDisplayErrorCallback(DittoNative.DTNativeErrorType errorType, SQMDNSService device)
        {
            // Failures to connect, a missing receiver, send failures and network loss show the
            // error screen; a receiver stop shows a modal message only.
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                switch (errorType)
                {
                    case DittoNative.DTNativeErrorType.DTNativeErrorTypeFailedToConnect:
                        ShowErrorScreen(App.GetLanguageString("ErrorMessage_FailedToConnect").Replace("||RECEIVERNAME||", DittoNativeInstance.GetGenericReceiverTerm()), ErrorState.Network);
                        break;
                    case DittoNative.DTNativeErrorType.DTNativeErrorTypeEndpointNotFound:
                        ShowErrorScreen(App.GetLanguageString("ErrorMessage_UnableToFindReceiver").Replace("||APPNAME||", "Ditto"), ErrorState.Network);
                        break;
                    case DittoNative.DTNativeErrorType.DTNativeErrorTypeReceiverStop:
                        ShowErrorMessage(App.GetLanguageString("ErrorMessage_ReceiverStop").Replace("||RECEIVERNAME||", DittoNativeInstance.GetGenericReceiverTerm()), true);
                        break;
                    case DittoNative.DTNativeErrorType.DTNativeErrorTypeSendFailure:
                        // Only show the error screen when no other device is still connected
                        if (DittoNativeInstance.GetConnectedDeviceCount() <= 1)
                        {
                            ShowErrorScreen(App.GetLanguageString("ErrorMessage_ReceiverStop").Replace("||RECEIVERNAME||", DittoNativeInstance.GetGenericReceiverTerm()), ErrorState.Network);
                        }
                        break;
                    case DittoNative.DTNativeErrorType.DTNativeErrorTypeNetworkNotReachable:
                        ShowErrorScreen(App.GetLanguageString("ErrorMessage_NetworkNotReachable").Replace("||APPNAME||", "Ditto"), ErrorState.Network);
                        break;
                    case DittoNative.DTNativeErrorType.DTNativeErrorTypeUnknown:
                    default:
                        ShowErrorScreen(App.GetLanguageString("ErrorMessage_Unknown").Replace("||APPNAME||", "Ditto"), ErrorState.Default);
                        break;
                }
            }));

            // A send failure also disconnects the device that failed; ExecuteDisconnectDevice
            // queues that work itself.
            if (errorType.Equals(DittoNative.DTNativeErrorType.DTNativeErrorTypeSendFailure) && device != null)
            {
                ExecuteDisconnectDevice(device);
            }
        }

        /// <summary>
        /// Called when the native library reports that the content the app was trying to transmit is no longer
        /// available, such as an app window being closed.
        /// </summary>
        public void DTNativeLostContentCallback(string message)
        {
            // The guard is set before the work is queued and cleared inside it, so further reports
            // that arrive while one is waiting are dropped.
            if (InProcessOfHandlingLostContent)
            {
                return;
            }
            InProcessOfHandlingLostContent = true;

            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.DataBind, new Action(() =>
            {
                // When a shared app's window is gone, the first display is selected again, sharing
                // mode ends and the app list is refreshed. For the extended desktop, only the
                // exact driver start failure message is reported to the user.
                if (DittoSource.SelectedSource.SourceType == DittoSource.SourceTypes.App)
                {
                    this.ShowErrorMessage(App.GetLanguageString("ErrorMessage_LostAppContent"), true);

                    // Reset UI to viable state.
                    if (SourceDisplays.Count > 0)
                    {
                        SetSelectedSource(SourceDisplays[0]);
                    }
                    else
                    {
                        SetSelectedSource(null);
                    }
                    SetUiInSharingMode(false);

                    // Attempt to repopulate items that were lost
                    this.PopulateSourceApps();
                }
                else if (DittoSource.SelectedSource.SourceType == DittoSource.SourceTypes.ExtendedDesktop && message.Equals("Failed to start extended display driver."))
                {
                    this.ShowErrorMessage(App.GetLanguageString("ErrorMessage_FailedToInitExtDriver"), true);
                }

                this.InProcessOfHandlingLostContent = false;
            }));
        }

        /// <summary>
        /// Called when the native library wants the platform to supply the password for a receiver.
        /// </summary>
        /// <param name="device"></param>
        public void DTNativeWantsPasswordCallback(SQMDNSService device)
        {
            // Queued on the dispatcher; the device is remembered after each request so that a
            // second request before it connects goes to the user.
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                // Look for saved password, and use it if available
                string password = DittoSettings.GetSavedPasswordForDevice(device);

                // A saved password is sent without asking, once: when the receiver asks again before
                // it connects, the password window asks the user.
                if (string.IsNullOrEmpty(password) || device == PasswordAskedForDevice)
                {
                    ShowPasswordWindow(device);
                }
                else
                {
                    DittoNativeInstance.SetPasswordForDevice(password, device);
                }
                PasswordAskedForDevice = device;
            }));
        }

        /// <summary>
        /// Called when the native library reports on an error with a receiver that could not be resolved
        /// by the native library or resolved by the calling platform.
        /// </summary>
        /// <param name="errorMessage">
        /// A brief error message to tell the user about.
        /// </param>
        public void DTNativeHasNegotiationsError(string errorMessage)
        {
            // The native library's own message is shown on the error screen as it is.
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.DataBind, new Action(() =>
            {
                ShowErrorScreen(errorMessage, ErrorState.Default);
            }));
        }

        /// <summary>
        /// Called when the native library has finished sending an answer back from Ditto Admin to a Ditto notification.
        /// </summary>
        /// <param name="notificationResponse">Whetehr or not Ditto received a notification response.</param>
        public void DTNativeDidReceiveNotificationResponseCallback(bool notificationResponse)
        {
            // The value is stored even with no About window open; an open window is updated
            // through a blocking Invoke.
            this.IsUsageDataCollectionEnabled = notificationResponse;
            if(this.AboutWindowInstance != null)
            {
                this.Dispatcher.Invoke(new Action(() =>
                    {
                        this.AboutWindowInstance.SetUsageDataOptButtonText(notificationResponse);
                    }));
            }
        }
        
        public void DTNativeAnnotationWindowDidEscape()
        {
            if (AnnotationToolboxInstance != null) 
            {
                // Escaping from an annotation window resets the toolbox's selected tool, if a
                // toolbox is open.
                Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => 
                { 
                    AnnotationToolboxInstance.ResetSelectedTool();
                }));
            }
        }

        public void DTNativeHasStatsCaptureReport(DittoNative.StatsReport report)
        {
            // Reports go straight to the stats window without passing through the dispatcher.
            if (this.StatsCapture != null)
            {
                this.StatsCapture.UpdateReport(report);
            }
        }

        public void DTNativeHasStatsCaptureUUID(string uuid)
        { 
            // A non-empty UUID opens the report reference window through a blocking Invoke; an
            // empty one shows a Windows Forms message box instead.
            if(uuid != "")
            {
                this.Dispatcher.Invoke(() => 
                { 
                    this.ShowReportReferenceToken(uuid);
                });
                return;
            }

            System.Windows.Forms.MessageBox.Show("Report Submission Error");
        }

        /// <summary>
        /// Handles query failures.
        /// </summary>
        /// <param name="address">
        /// IPv4, QCode, Room Code, whatever was used to direct connect to.
        /// </param>
        public void DTNativeQueryDidFail(string address, DittoNative.WinDTSenderQueryConnectionType connectionType)
        {
            Logger.I(TAG, "[UX] [MNWND] Query failed.");

            // This method will always show information as the user hopefully is in control with a direct connect
            // option.
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                // The message starts from a general network hint and is prefixed with the address,
                // the QR code or the room name depending on the connection type; any other type
                // keeps the general text.
                string info = "Please ensure you are connected to the correct network and ensure that the receiver is online.";
                switch (connectionType)
                {
                    case DittoNative.WinDTSenderQueryConnectionType.WinDTSenderQueryConnectionTypeIPv4:
                    case DittoNative.WinDTSenderQueryConnectionType.WinDTSenderQueryConnectionTypeIPv6:
                    case DittoNative.WinDTSenderQueryConnectionType.WinDTSenderQueryConnectionTypeQCC:
                        info = "\"" + address + "\" is not currently available.  " + info;
                        break;
                    case DittoNative.WinDTSenderQueryConnectionType.WinDTSenderQueryConnectionTypeQRCode:
                        info = "The QR code scanned is not currently available.  " + info;
                        break;
                    case DittoNative.WinDTSenderQueryConnectionType.WinDTSenderQueryConnectionTypeRoomCode:
                        info = "Room \"" + address + "\" is not currently available.  " + info;
                        break;

                }
                ZaltefenWPFControls.MessageWindow.ShowDialog(info, "Unable to connect", this);
            }));

        }

        /// <summary>
        /// Handles query success. - - NOT USED FOR NOW.
        /// </summary>
        /// <param name="address">
        /// The address that succeeded.
        /// </param>
        /// <param name="friendlyName">
        /// If available, the friendly name of the receiver endpoint.
        /// </param>
        public void DTNativeQueryDidSucceed(string address, DittoNative.WinDTSenderQueryConnectionType connectionType, string friendlyName)
        {
            // A successful query only writes a log line; the receivers are shown through the other
            // callbacks.
            Logger.I(TAG, "[UX] [MNWND] Query succeeded.");
        }

        /// <summary>
        /// Called by the native library when the ready state changes.
        /// </summary>
        /// <param name="status">
        /// The current status and state of the native library's sender.
        /// </param>
        public void DTNativeStatusChangedCallback(DittoNative.WinDTSenderStatus status)
        {
            Logger.I(TAG, "[UX] [MNWND] Controller status changed: " + status.ToString().Replace("WinDTSenderStatus", ""));

            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.DataBind, new Action(() =>
            {
                // Verifying and connecting show the loading screen, ready or mirroring show the
                // sharing screen, and none or ready-to-connect go back to room code entry; other
                // statuses are only logged.
                switch (status)
                {
                    case DittoNative.WinDTSenderStatus.WinDTSenderStatusVerifyingConnectionInfo:
                    case DittoNative.WinDTSenderStatus.WinDTSenderStatusConnecting:
                        SetAppState(AppStates.Loading);
                        break;
                    case DittoNative.WinDTSenderStatus.WinDTSenderStatusReadyToMirror:
                    case DittoNative.WinDTSenderStatus.WinDTSenderStatusMirroring:
                        SetAppState(AppStates.StartSharing);
                        break;
                    case DittoNative.WinDTSenderStatus.WinDTSenderStatusNone:
                    case DittoNative.WinDTSenderStatus.WinDTSenderStatusReadyToConnect:
                        SetAppState(AppStates.Welcome);
                        break;
                    default:
                        Logger.W(TAG, "[UX] [MNWND] Unhandled status: " + status.ToString().Replace("WinDTSenderStatus", ""));
                        break;
                }
            }));
        }

        /// <summary>
        /// Called when the native library has queued all of the queries from a configuration.
        /// </summary>
        /// <param name="allQueriesFailed">
        /// All of the possible query endpoints have failed.
        /// </param>
        public void DTNativeFinishedQueriesCallback(bool allQueriesFailed)
        {
            Logger.I(TAG, "[UX] [MNWND] Finished queries callback, all failed: " + allQueriesFailed.ToString());
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                // When every query failed, the error screen names the room. Otherwise the
                // receivers are rebuilt, an error icon shows if some were not found, and the
                // sharing screen is shown.
                if (allQueriesFailed)
                {
                    string roomName = DittoNativeInstance.GetRoomName();
                    ShowErrorScreen(App.GetLanguageString("ErrorMessage_NoReceiversAvailable").Replace("||ROOMNAME||", ZaltefenWPFObjects.ZaltefenConversion.ConvertSpecialChars(roomName)), ErrorState.Default);
                }
                else
                {
                    UpdateDestinationsUI();
                    
                    ShareDestinationsErrorImage.Visibility = DittoNativeInstance.IsOneOrMoreReceiversNotFound() ? Visibility.Visible : Visibility.Collapsed;

                    // Show the sharing screen now that the destinations are updated
                    SetAppState(AppStates.StartSharing);
                }
            }));
        }

        /// <summary>
        /// Called when the native library has asked the platform to display a notification.
        /// </summary>
        /// <param name="title">
        /// The title of the notification.
        /// </param>
        /// <param name="message">
        /// The message of the notification
        /// </param>
        /// <param name="tag">
        /// The unique identifier for the notificaiton.
        /// </param>
        public void DTNativeShowNotificationCallback(string title, string message, int tag)
        {
            // Queued on the dispatcher; the tag is passed to the notification window so the answer
            // can be sent back with it.
            Logger.I(TAG, "[UX] [MNWND] Controller show notification: " + title);

            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                this.ShowNotificationWindow(title, message, tag);
            }));
        }

        public void DTNativeAudioDeviceListChangedCallback()
        {            
        }
        public void DTNativeAudioZaltefenVADDeviceAddedCallback()
        {
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                {
                    // A newly added driver device clears any pending update, so the rebuilt menu
                    // offers uninstall.
                    if (this.AudioDriverNeedsUpdated)
                    {
                        this.AudioDriverNeedsUpdated = false;
                    }
                    // Update the uninstall context menu to allow for a uninstall
                    this.UpdateAudioDriverContextMenu();
                }));
        }

        public void DTNativeAudioZaltefenVADDeviceRemovedCallback()
        {
            // With the driver device gone, the menu falls back to install unless an update is
            // still pending.
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                {
                    // Update the install context menu to allow for a re-install
                    this.UpdateAudioDriverContextMenu();
                }));
        }

        public void DTNativeMediaHasErrorCallback(DittoNative.DTYouTubeMediaError error)
        {
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                // A report of no error is ignored; any other error stops sharing and shows the
                // media error.
                if (error != DittoNative.DTYouTubeMediaError.DTYouTubeMediaErrorNone)
                {
                    ShowYouTubeMediaError(error);
                }
            }));
        }

        public void DTNativeFinishedResolvingYouTubeLinkCallback(DittoNative.DTYouTubeMediaError error)
        {
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                // The toggle text is refreshed first, so it shows "YouTube" once the native layer
                // is in media-only mode.
                RefreshShareSourceToggleButton();

                if (error != DittoNative.DTYouTubeMediaError.DTYouTubeMediaErrorNone)
                {
                    ShowYouTubeMediaError(error);
                }
                else
                {
                    ShowMediaModeUI(DittoNativeInstance.GetIsMediaOnly());
                }
            }));
        }

        public void DTNativeMediaUpdatedCallback(double rate, double duration, double position)
        {
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                // Passes the native player's duration, position and rate to the media control view
                // on the dispatcher.
                this.MediaControlView.UpdateTiming(duration, position, rate);
            }));
        }

        public void DTNativeMediaFinishedPlayingCallback()
        {
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                // Sharing stops when playback ends, and the controls and native position go back
                // to 0 so that the next play starts from the beginning.
                ExecuteDisconnect();

                this.MediaControlView.Rate = 0;
                this.MediaControlView.Position = 0;
                this.DittoNativeInstance.SetMediaPosition(0);
            }));
        }

        /// <summary>
        /// Callback to indicate whether or not the native library was able to obtain configuration
        /// information from the configuration provided to it by the layer.
        /// </summary>
        /// <param name="statusCode">
        /// The status code obtained from the config query.
        /// </param>
        public void DTNativeConfigRetrievalFailed(int statusCode)
        {
            // Ignored after the user cancelled. A 504 status selects the time-out message, any
            // other status the general failure message, and the code is put back in the entry box.
            if (IsCancelled)
            {
                return;
            }

            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.DataBind, new Action(() =>
            {
                string info = App.GetLanguageString("ErrorMessage_FailedRoomCode").Replace("||ROOMCODE||", ConnectCode);
                if (statusCode == 504)
                {
                    info = App.GetLanguageString("ErrorMessage_FailedRoomCodeTimeOut").Replace("||ROOMCODE||", ConnectCode);
                }

                ZaltefenWPFControls.MessageWindow.ShowDialog(info, this);
                LoadingGrid.Visibility = System.Windows.Visibility.Collapsed;
                ShowRoomCodeEntry(ConnectCode);
            }));
        }

        /// <summary>
        /// Callback to indicate whether or not the native library was able to obtain configuration
        /// information from the configuration provided to it by the layer.
        /// </summary>
        public void DTNativeConfigRetrievalSucceeded()
        {
            // Ignored after the user cancelled. With no receivers known yet, the display list is
            // refreshed and the loading screen stays up until receivers arrive through the other
            // callbacks; otherwise branding and help information are applied.
            if (IsCancelled)
            {
                return;
            }

            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.DataBind, new Action(() =>
            {
                // Account for possibly waiting for some drivers to install
                if (Destinations == null || Destinations.Count == 0)
                {
                    this.PopulateSourceDisplays();
                    // Display prevous loaded screen
                    SetAppState(AppStates.Loading);
                    return;
                }

                this.ApplyBranding(this.DittoNativeInstance.GetBranding());
                this.ApplyAdditionalInfo();
            }));
        }

        /// <summary>
        /// Called by the native library as configuration queries have discovered single 
        /// endpoints so that the platform does not have to wait until all queries are
        /// complete to update its UI, such as an endpoint picker.
        /// </summary>
        /// <param name="device">
        /// The device discovered.
        /// </param>
        public void DTNativeHasVerifiedDevice(SQMDNSService device)
        {
            // Each verified receiver rebuilds the whole list and switches to the sharing screen.
            // The not-found icon stays hidden until DTNativeFinishedQueriesCallback decides
            // whether to show it.
            if (IsCancelled)
            {
                return;
            }

            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.DataBind, new Action(() =>
            {
                UpdateDestinationsUI();
                ShareDestinationsErrorImage.Visibility = Visibility.Collapsed;
                SetAppState(AppStates.StartSharing);
            }));
        }
    }
}
