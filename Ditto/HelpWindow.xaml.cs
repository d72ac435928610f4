/*
 * A help window that shows a message and up to three contact options: email, phone and web. Each
 * nonblank contact value shows its button, and the constructor stores both a display form and a
 * link form. Email and phone buttons open a popup with the display text, and that popup's link
 * button launches the stored link. The URL button launches its link at once. Launching goes
 * through the shell with Process.Start; on failure it logs and shows an error dialog.
 */
using System.Windows;
using System.Windows.Controls;
using ZaltefenWPFObjects;
using ZaltefenWPFControls;
using Ditto;
using System;
using System.Diagnostics;

namespace Ditto
{
    /// <summary>
    /// Interaction logic for HelpWindow.xaml
    /// </summary>
    public partial class HelpWindow : Window
    {

        #region FIELDS
        /// <summary>
        /// Link of the popup currently showing; set by ShowPopupLink and used by the popup's link
        /// button.
        /// </summary>
        private String CurrentPopupLink;
        private String HelpDeskEmail;
        private String HelpDeskEmailLink;

        private String HelpDeskPhone;
        private String HelpDeskPhoneLink;

        private String HelpDeskURL;
        #endregion


        #region CONSTRUCTOR
        public HelpWindow(String helpInfoMessage, String helpDeskEmail, String helpDeskPhone, String helpDeskURL)
        {
            ZaltefenCommonLogger.WriteLine("[UX] [HELPWND] New help window");
            InitializeComponent();

            // Product sepecific assets
            this.Icon = App.GetProductVariantImageSource("Icon.ico");
            this.Title = "Ditto";
            InfoMessageBackgroundImage.Source = App.GetProductVariantImageSource("help-screen-bg.png");

            // Text
            InfoMessageText.Text = helpInfoMessage;

            // Hide the buttons
            ButtonGrid.Visibility = Visibility.Collapsed;
            EmailButton.Visibility = Visibility.Collapsed;
            PhoneButton.Visibility = Visibility.Collapsed;
            URLButton.Visibility = Visibility.Collapsed;

            // Email button
            if (String.IsNullOrWhiteSpace(helpDeskEmail) == false)
            {
                ZaltefenCommonLogger.WriteLine("[UX] [HELPWND] Email option");
                ButtonGrid.Visibility = Visibility.Visible;
                EmailButton.Visibility = Visibility.Visible;


                String EmailProto = "mailto:";
                if (helpDeskEmail.StartsWith(EmailProto, StringComparison.CurrentCultureIgnoreCase) == true)
                {
                    helpDeskEmail = helpDeskEmail.Substring(EmailProto.Length, helpDeskEmail.Length - EmailProto.Length);
                }


                HelpDeskEmail = helpDeskEmail;
                HelpDeskEmailLink = EmailProto + helpDeskEmail;
            }

            // Phone button
            if (String.IsNullOrWhiteSpace(helpDeskPhone) == false)
            {
                ZaltefenCommonLogger.WriteLine("[UX] [HELPWND] Phone option");
                ButtonGrid.Visibility = Visibility.Visible;
                PhoneButton.Visibility = Visibility.Visible;


                String PhoneProto = "tel:";
                if (helpDeskPhone.StartsWith(PhoneProto, StringComparison.CurrentCultureIgnoreCase) == true)
                {
                    helpDeskPhone = helpDeskPhone.Substring(PhoneProto.Length, helpDeskPhone.Length - PhoneProto.Length);
                }

                // The display form keeps the caller's formatting after any tel: prefix is removed.
                HelpDeskPhone = helpDeskPhone;

                // Only the link form loses spaces, parentheses and hyphens; "(555) 123-4567" links
                // as "tel:5551234567". Other characters, such as dots or a plus sign, are kept.
                helpDeskPhone = helpDeskPhone.Replace(" ", "");
                helpDeskPhone = helpDeskPhone.Replace("(", "");
                helpDeskPhone = helpDeskPhone.Replace(")", "");
                helpDeskPhone = helpDeskPhone.Replace("-", "");

                HelpDeskPhoneLink = PhoneProto + helpDeskPhone;
            }

            // URL button
            if (String.IsNullOrWhiteSpace(helpDeskURL) == false)
            {
                ZaltefenCommonLogger.WriteLine("[UX] [HELPWND] URL option");
                ButtonGrid.Visibility = Visibility.Visible;
                URLButton.Visibility = Visibility.Visible;

                if (helpDeskURL.StartsWith("http://", StringComparison.CurrentCultureIgnoreCase) == false && helpDeskURL.StartsWith("https://", StringComparison.CurrentCultureIgnoreCase) == false)
                {
                    helpDeskURL = "http://" + helpDeskURL;
                }
                HelpDeskURL = helpDeskURL;
            }
        }
        #endregion

        
        #region EVENTS
        private void EmailButton_Click(object sender, RoutedEventArgs e)
        {
            ZaltefenCommonLogger.WriteLine("[UX] [HELPWND] User clicked email button");
            ShowPopupLink(true, HelpDeskEmail, HelpDeskEmailLink);
        }

        private void PopupCloseButton_Click(object sender, RoutedEventArgs e)
        {
            ZaltefenCommonLogger.WriteLine("[UX] [HELPWND] User clicked close popup");
            ShowPopupLink(false);
        }

        private void PopupLinkButton_Click(object sender, RoutedEventArgs e)
        {
            ZaltefenCommonLogger.WriteLine("[UX] [HELPWND] User clicked popup link");
            ProcessLink(CurrentPopupLink);
        }

        private void PhoneButton_Click(object sender, RoutedEventArgs e)
        {
            ZaltefenCommonLogger.WriteLine("[UX] [HELPWND] User clicked phone button");
            ShowPopupLink(true, HelpDeskPhone, HelpDeskPhoneLink);
        }

        private void URLButton_Click(object sender, RoutedEventArgs e)
        {
            ZaltefenCommonLogger.WriteLine("[UX] [HELPWND] User clicked URL button");
            // The URL is launched directly with no popup, unlike email and phone.
            ProcessLink(HelpDeskURL);
        }
        #endregion


        #region HELPER METHODS
        private void ProcessLink(String link)
        {
            try
            {
                // Process.Start with a single string goes through the shell, which opens mailto:,
                // tel: and http links with their registered handlers.
                Process.Start(link);
            }
            catch (Exception E)
            {
                // Failures are logged twice, once for the link and once for the exception message,
                // before the user sees a generic dialog.
                ZaltefenCommonLogger.WriteLine("[UX] [HELPWND] ERROR.  Unable to process link: " + link, ZaltefenCommonLogger.ZaltefenCommonLoggingLevel.Error);   
                ZaltefenCommonLogger.WriteLine("[UX] [HELPWND] Exception: " + E.Message, ZaltefenCommonLogger.ZaltefenCommonLoggingLevel.Error);
                MessageWindow.ShowDialog("Unable to open link.  Please try again.  If problem persists, please contact your IT administrator.", this);
            }
        }
        private void ShowPopupLink(bool show)
        {
            // Clears the stored link and the popup text and collapses the popup.
            ShowPopupLink(false, null, null);  
        }

        private void ShowPopupLink(bool show, String displayLink, String link)
        {
            // The link and text are replaced even when hiding, so a closed popup keeps no link.
            this.CurrentPopupLink = link;
            this.PopupLinkText.Text = displayLink;
            if (show == true)
            {
                PopupGrid.Visibility = Visibility.Visible;
            }
            else
            {
                PopupGrid.Visibility = Visibility.Collapsed;
            }
        }
        #endregion

    }
}
