/*
 * Shows a reference ID that the caller passes in through setUUID. The call must come before the
 * window loads for the ID to appear, otherwise a placeholder message is shown. The copy button
 * puts a non-empty ID on the clipboard through Windows Forms.
 */
using System.Windows;

namespace Ditto
{
    /// <summary>
    /// Interaction logic for ReportReferenceToken.xaml
    /// </summary>
    public partial class ReportReferenceToken : Window
    {
        private string uuid = "";
        
        public ReportReferenceToken()
        {
            InitializeComponent();
        }

        public void setUUID(string uuid)
        {
            this.uuid = uuid;
        }

        private void CloseButton_click(object sender, System.EventArgs e)
        {
            Close();
        }

        private void CopyButton_click(object sender, System.EventArgs e)
        {
            if(uuid != "")
            {
                System.Windows.Forms.Clipboard.SetText(uuid);
            }
        }

        private void ReportReferenceToken_Loaded(object sender, RoutedEventArgs e)
        {
            if(uuid != null && uuid != "")
            {
                UUIDTextBlock.Text = this.uuid;
            }
            else
            {
                UUIDTextBlock.Text = "No logs and IDs have been sent yet!";
            }
        }
    }
}
