/*
 * Code-behind for a WPF window that hosts a color picker canvas. Its only behavior is to log the
 * picker's hexadecimal string at info level, under the TAG name, each time the selected color
 * changes.
 */
namespace Ditto
{
    using Zaltefen;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    /// <summary>
    /// Interaction logic for ColorPickerWindow.xaml
    /// </summary>
    public partial class ColorPickerWindow : Window
    {
        private const string TAG = "ColorPickerWindow";

        public ColorPickerWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Logs PickerCanvas.HexadecimalString rather than e.NewValue, so the logged text uses
        /// whatever format the canvas produces.
        /// </summary>
        private void PickerCanvas_SelectedColorChanged(object sender, RoutedPropertyChangedEventArgs<Color> e)
        {
            Logger.I(TAG, "Selected Color changed: " + PickerCanvas.HexadecimalString);
        }
    }
}
