/*
 * Collects a device password, a four-digit PIN or free text, and leaves the result in public
 * fields for the caller to read after the window closes. The device constructor picks PIN or
 * password mode from device.HasPin and builds a localized prompt, while the parameterless
 * constructor sets up text-entry mode. The four PIN boxes carry tags 1 to 4 and pass focus between
 * each other through the key and text handlers. GetPassword validates the input and sets Password
 * and SavePassword only on success, so both keep their defaults when the user cancels.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Ditto
{
    /// <summary>
    /// Interaction logic for PasswordWindow.xaml
    /// </summary>
    public partial class PasswordWindow : Window
    {
        /// <summary>
        /// Holds the PIN string or the lowercased password word, which is inserted into the prompt
        /// and into the validation message.
        /// </summary>
        string PWText;

        public bool IsTextEntryWindow = false;

        public Zaltefen.SQMDNSService Device;
        public string Password;
        public bool SavePassword;
        /// <summary>
        /// In text mode, Cancel empties this field, so an empty value after closing means the user
        /// cancelled or entered nothing.
        /// </summary>
        public string Text { get { return TextField.Text; } set { TextField.Text = value; } }

        public PasswordWindow()
        {
            this.InitializeComponent();
            this.Icon = App.GetIcon();
            ApplyLocalization();
            this.Activated += PasswordWindow_Activated;
            Title = "";

            PasswordGrid.Visibility = Visibility.Collapsed;
            PINGrid.Visibility = Visibility.Collapsed;
            TextFieldGrid.Visibility = Visibility.Visible;
            SavePasswordCheckBox.Visibility = Visibility.Collapsed;

            SizeToContent = SizeToContent.Height;
            MinWidth = 400;
            IsTextEntryWindow = true;
            PromptText.Text = "Enter a YouTube link.";
        }

        public PasswordWindow(Zaltefen.SQMDNSService device)
        {
            this.InitializeComponent();
            this.Icon = App.GetIcon();
            ApplyLocalization();
            this.Activated += PasswordWindow_Activated;

            Device = device;

            if (device.HasPin)
            { 
                PWText = App.GetLanguageString("PIN");
                Title = PWText;
                PasswordGrid.Visibility = Visibility.Collapsed;
                PINGrid.Visibility = Visibility.Visible;
                TextFieldGrid.Visibility = Visibility.Collapsed;
            }
            else
            { 
                PWText = App.GetLanguageString("Password").ToLower();
                Title = App.GetLanguageString("Password");
                PasswordGrid.Visibility = Visibility.Visible;
                PINGrid.Visibility = Visibility.Collapsed;
                TextFieldGrid.Visibility = Visibility.Collapsed;
            }

            // The ||PASSWORDTYPE|| and ||DEVICE|| placeholders are replaced with PWText and the
            // converted device name. The device-specific prompt replaces the generic one only when
            // Name is non-empty.
            string message = message = App.GetLanguageString("PleaseEnterThePassword").Replace("||PASSWORDTYPE||", PWText);          

            if (!String.IsNullOrEmpty(Device.Name))
                message = App.GetLanguageString("PleaseEnterThePasswordFor").Replace("||PASSWORDTYPE||", PWText).Replace("||DEVICE||", ZaltefenWPFObjects.ZaltefenConversion.ConvertSpecialChars(Device.Name));

            PromptText.Text = message;

        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            TextField.Text = "";
            Close();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Text mode skips validation, and the caller reads Text after the window closes.
            if (IsTextEntryWindow)
            {
                Close();
                return;
            }

            GetPassword();
        }

        private void PasswordField_KeyDown(object sender, KeyEventArgs e)
        {
            // Return submits the same way as OK, including validation.
            if (e.Key == Key.Return)
            {
                GetPassword();
            }
         }

        void PasswordWindow_Activated(object sender, EventArgs e)
        {
            if (IsTextEntryWindow)
                TextField.Focus();
            else if (Device != null && Device.HasPin)
                PIN1TextBox.Focus();
            else
                PasswordField.Focus();

            // The handler is removed after the first activation so that later reactivations don't
            // pull focus back to the first field.
            this.Activated -= PasswordWindow_Activated;

        }

        private void PINTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Space and minus keys are swallowed so they can never enter a PIN box.
            switch (e.Key)
            {
                case Key.Space:
                case Key.Subtract:
                case Key.OemMinus:
                    e.Handled = true;
                    return;
                 
            }

            // Only these four keys get custom handling. Any other key returns unhandled and types
            // normally.
            switch (e.Key)
            {
                case Key.Back:
                case Key.Delete:
                case Key.Left:
                case Key.Right:
                    break;
                default:
                    return;
            }

            // This is an exact type check, so a subclass of NumericTextBox is ignored.
            if (sender == null || sender.GetType() != typeof(ZaltefenWPFControls.NumericTextBox))
                return;

            var textBox = (ZaltefenWPFControls.NumericTextBox)sender;

            if (textBox.IsEnabled == false || textBox.Tag == null)
                return;

            var tag = textBox.Tag.ToString();

            ZaltefenWPFControls.NumericTextBox PreviousTxtBox = null;
            ZaltefenWPFControls.NumericTextBox NextTxtBox = null;

            // The tag gives the box's position: box 1 has no previous box and box 4 has no next
            // one. Any other tag leaves both null, so Back, Left and Right return unhandled.
            switch (tag)
            {
                case "1":
                    NextTxtBox = PIN2TextBox;
                    break;
                case "2":
                    PreviousTxtBox = PIN1TextBox;
                    NextTxtBox = PIN3TextBox;
                    break;
                case "3":
                    PreviousTxtBox = PIN2TextBox;
                    NextTxtBox = PIN4TextBox;
                    break;
                case "4":
                    PreviousTxtBox = PIN3TextBox;
                    break;
            }

            switch (e.Key)
            {
                case Key.Delete:
                    // Disabling the box around the clear makes PINTextBox_TextChanged return early
                    // for this change.
                    textBox.IsEnabled = false;
                    textBox.Text = null;
                    textBox.IsEnabled = true;
                    break;
                case Key.Back:
                    // If the box still holds a digit, Backspace is left to the default handler,
                    // which deletes it. Only an empty box moves focus to the previous box and
                    // clears it, for example from box 3 back to box 2.
                    if (!String.IsNullOrWhiteSpace(textBox.Text) || PreviousTxtBox == null)
                        return;
                    PreviousTxtBox.Focus();
                    PreviousTxtBox.IsEnabled = false;
                    PreviousTxtBox.Text = null;
                    PreviousTxtBox.IsEnabled = true;
                    break;
                  case Key.Left:
                    if (PreviousTxtBox == null)
                        return;
                    PreviousTxtBox.Focus();
                    break;
                case Key.Right:
                    if (NextTxtBox == null)
                        return;
                    NextTxtBox.Focus();
                    break;
            }

            // This line is reached only after custom handling ran, so the default key action is
            // suppressed.
            e.Handled = true;
        }

        private void PINTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender == null || sender.GetType() != typeof(ZaltefenWPFControls.NumericTextBox))
                return;

            var textBox = (ZaltefenWPFControls.NumericTextBox)sender;

            if (textBox.IsEnabled == false || textBox.Tag == null)
                return;

            var tag = textBox.Tag.ToString();

            ZaltefenWPFControls.NumericTextBox NextTxtBox = null;

            switch (tag)
            {
                case "1":
                    NextTxtBox = PIN2TextBox;
                    break;
                case "2":
                    NextTxtBox = PIN3TextBox;
                    break;
                case "3":
                    NextTxtBox = PIN4TextBox;
                    break;
            }

            // Entering a digit advances focus, so typing in box 2 moves to box 3, while box 4 has
            // no next box and keeps focus. Clearing a box does nothing here.
            if (!String.IsNullOrWhiteSpace(textBox.Text))
            {
                if(NextTxtBox != null)
                    NextTxtBox.Focus();
                return;
            }

        }

        private void ApplyLocalization()
        {
            OkButton.Content = App.GetLanguageString("OK");
            CancelButton.Content = App.GetLanguageString("Cancel");
        }

        private void GetPassword()
        {
            string str = null;
            // The PIN is the four boxes joined in order, so digits 1, 2, 3 and 4 give "1234".
            if (Device != null && Device.HasPin)
                str = PIN1TextBox.Text + PIN2TextBox.Text + PIN3TextBox.Text + PIN4TextBox.Text;
            else
                str = PasswordField.Password;

            // Whitespace-only input is rejected. In PIN mode, a missing digit leaves fewer than
            // four characters and is rejected too. In both cases a message is shown and the window
            // stays open.
            if (String.IsNullOrWhiteSpace(str) || (Device.HasPin && str.Length < 4))
            {
                ZaltefenWPFControls.MessageWindow.ShowDialog("Please enter a " + PWText, this);
                return;
            }

            Password = str;
            // IsChecked is a nullable bool, so the indeterminate state counts as not saving.
            SavePassword = SavePasswordCheckBox.IsChecked == true;
            Close();
        }

    }
}
