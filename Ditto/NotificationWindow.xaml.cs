/*
 * Shows a prompt with a caller-supplied title and message and localized Confirm and Deny buttons.
 * It records in Response which button closed it: 1 for Confirm, 2 for Deny, and 0 if the window
 * was closed some other way. The caller reads Response and Tag after the window closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Ditto
{
    /// <summary>
    /// Interaction logic for NotificationWindow.xaml
    /// </summary>
    public partial class NotificationWindow : Window
    {

        /// <summary>
        /// Stores the caller-supplied value unchanged. This field hides the inherited
        /// FrameworkElement.Tag when the code uses the NotificationWindow type.
        /// </summary>
        public int Tag;
        public int Response;

        public NotificationWindow(string title,string message, int tag)
        {
            this.InitializeComponent();
            this.Icon = App.GetIcon();
            ApplyLocalization();
            Activated += NotificationWindow_Activated;

            this.Tag = tag;
            Response = 0;

            TitleText.Text = title;
            PromptText.Text = message;

        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Response = 2;
            Close();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Response = 1;
            Close();
        }
        void NotificationWindow_Activated(object sender, EventArgs e)
        {
            // The handler detaches on the first activation, so it runs at most once per window.
            this.Activated -= NotificationWindow_Activated;
        }

        private void ApplyLocalization()
        {
            OkButton.Content = App.GetLanguageString("Confirm");
            CancelButton.Content = App.GetLanguageString("Deny");
        }
    }
}
