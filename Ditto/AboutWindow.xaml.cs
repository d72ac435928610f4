/*
 * Shows the application's About window, filling in branding, version, usage-data opt-in state and
 * an acknowledgements page. The constructor sets the icon, the product and company text and the
 * localized title, and shows the update button only for installed copies. The Loaded handler reads
 * the version and the log-collection settings from the native instance, then loads the
 * acknowledgements HTML from an embedded resource. Once that page has loaded, web and mail links
 * in it open outside the window. The buttons hand off to the updater, the log folder and the
 * native notification.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using DittoNative;
using Path = System.IO.Path;
using mshtml;
using ZaltefenWPFControls;

namespace Ditto
{
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow : Window
    {
        /// <summary>
        /// Native instance passed in by the caller; the Loaded handler and the usage-data button
        /// both call it, so it must not be null.
        /// </summary>
        private DittoNative.DittoNative DittoNativeInstance;

        public AboutWindow(DittoNative.DittoNative nativeInstance)
        {
            this.InitializeComponent();
            this.DittoNativeInstance = nativeInstance;
            Icon = App.GetIcon();
            IconImage.Source = App.GetIcon();
            DesignedAndDevelopedByCompanyText.Text = App.CompanyName;
            VersionProductText.Text = "Ditto";
            VersionProductRegisteredText.Text = "®";
            DesignedAndDevelopedRegisteredText.Text = "®";
            this.ApplyLocalization();
            // When not installed, the button keeps whatever visibility the markup gives it.
            if (App.IsInstalled)
            {
                CheckForUpdatesButton.Visibility = Visibility.Visible;
            }
        }

        private void AboutWindow_Closed(object sender, EventArgs e)
        {

        }

        private void AboutWindow_Loaded(object sender, RoutedEventArgs e)
        {
            SetVersionNumber();
            // When the native side overrides log-collection usage, the opt button is collapsed;
            // otherwise its text follows the current response.
            if (this.DittoNativeInstance.GetIsOverridingLogCollectionDataUsage())
            {
                UsageDataOpt.Visibility = Visibility.Collapsed;
            }
            else
            {
                SetUsageDataOptButtonText(this.DittoNativeInstance.GetLogCollectionResponse());
            }
            this.InitializeAcknowledgements();
        }

        private void CheckForUpdates_Click(object sender, RoutedEventArgs e)
        {
            CheckForUpdates();
        }

        private void LocateLogFileButton_Click(object sender, RoutedEventArgs e)
        {
            OpenLogFileAndFolder();
        }

        private void UsageDataOptButton_Click(object sender, RoutedEventArgs e)
        {
            this.DittoNativeInstance.ActivateLogCollectionNotification();
        }

        /// <summary>
        /// Applies localization settings and applies the results to static text.
        /// </summary>
        private void ApplyLocalization()
        {
            // The placeholder is replaced with the product name, so a string such as "About
            // ||APPNAME||" becomes "About Ditto".
            Title = App.GetLanguageString("AboutApp").Replace("||APPNAME||", "Ditto");
            this.CheckForUpdatesButtonText.Text = App.GetLanguageString("CheckForUpdates");
        }

        /// <summary>
        /// Looks for updates to the application and notifies the user
        /// </summary>
        private void CheckForUpdates()
        {
            // The dialog appears only when the check returns false; setting Owner keeps it modal
            // over this window.
            if (DittoUpdater.CheckForUpdates(true) == false)
            {
                MessageWindow window = new MessageWindow("No updates available at this time.")
                {
                    Owner = this
                };

                window.ShowDialog();
            }
        }

        /// <summary>
        /// Initializes our acknowledgements control to show our acknowledgements 
        /// </summary>
        private void InitializeAcknowledgements()
        {
            // With "Ditto" containing no spaces, this yields
            // "Ditto.Resources.Variants.Ditto.Acknowledgments.html".
            string acknowledgementsDocument = "Ditto.Resources.Variants." + "Ditto".Replace(" ", "_") + ".Acknowledgments.html";

            // load our resource file from the assembly
            Stream sourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(acknowledgementsDocument);
            
            // GetManifestResourceStream returns null when no resource has that exact name.
            AcknowledgementsWebBrowser.NavigateToStream(sourceStream);
        }

        /// <summary>
        /// Once the acknowledgements are shown, a link clicked in them opens in the default
        /// browser instead of inside the window.
        /// </summary>
        private void AcknowledgementsWebBrowser_LoadCompleted(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            // Removing before adding keeps one subscription even if LoadCompleted fires again, so
            // a link click never starts the browser twice; subscribing only after loading lets the
            // initial stream navigation through.
            AcknowledgementsWebBrowser.Navigating -= AcknowledgementsWebBrowser_Navigating;
            AcknowledgementsWebBrowser.Navigating += AcknowledgementsWebBrowser_Navigating;
        }

        private void AcknowledgementsWebBrowser_Navigating(object sender, System.Windows.Navigation.NavigatingCancelEventArgs e)
        {
            // Only http, https and mailto links are cancelled and handed to the shell; a null Uri
            // or any other scheme navigates normally inside the control.
            if (e.Uri != null && (e.Uri.Scheme == Uri.UriSchemeHttp || e.Uri.Scheme == Uri.UriSchemeHttps || e.Uri.Scheme == Uri.UriSchemeMailto))
            {
                e.Cancel = true;
                Process.Start(e.Uri.AbsoluteUri);
            }
        }

        private void OpenLogFileAndFolder()
        {
            try
            {
                // The folder opens first, then the log file; if opening the folder throws, the
                // file is never tried.
                Process.Start(ZaltefenWPFObjects.ZaltefenWindowsEnvironment.GetDefaultOutputFileDirectory(DittoRegistrySettings.UseRoamingFolder));
                Process.Start(Path.Combine(ZaltefenWPFObjects.ZaltefenWindowsEnvironment.GetDefaultOutputFileDirectory(DittoRegistrySettings.UseRoamingFolder), "Ditto.log"));
            }
            catch
            {

            }
        }

        private void SetVersionNumber()
        {
            // Reads the version number from the assembly file.
            FileVersionInfo version = FileVersionInfo.GetVersionInfo(App.ThisAssembly.Location);
            string value = (" " + version.FileMajorPart.ToString() + "." + version.FileMinorPart.ToString() + "." + version.FileBuildPart.ToString());
            value += " (" + version.FileVersion + ")";

            VersionText.Text = value;
        }

        public void SetUsageDataOptButtonText(bool enabled)
        {
            // True means collection is on, so the button offers opting out; false offers opting
            // in.
            if (enabled)
            {
                this.UsageDataOptText.Text = App.GetLanguageString("UsageDataOptOut");
            }
            else
            {
                this.UsageDataOptText.Text = App.GetLanguageString("UsageDataOptIn");
            }
        }
    }
}
