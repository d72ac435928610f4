using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Ditto
{
    /// <summary>
    /// Picks the annotation tool (or none), the stroke and fill colours, and clears what was
    /// drawn. The native side keeps the tool and colours; the colours are saved in DittoSettings.
    /// </summary>
    public partial class AnnotationToolboxWindow : Window
    {
        internal DittoNative.DittoNative DittoNativeInstance;
        internal MainWindow mainWindow;

        public AnnotationToolboxWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (mainWindow != null && mainWindow.IsVisible)
            {
                Owner = mainWindow;
            }
            ApplyColors();
        }

        /// <summary>
        /// However it is closed, the tool goes back to none.
        /// </summary>
        private void Window_Closed(object sender, System.EventArgs e)
        {
            if (DittoNativeInstance != null)
            {
                DittoNativeInstance.SetAnnotationTool(0);
            }
        }

        /// <summary>
        /// Hands the saved colours to the native side and shows them on the buttons.
        /// </summary>
        private void ApplyColors()
        {
            Color stroke = ToMediaColor(DittoSettings.AnnotationStrokeColor);
            Color fill = ToMediaColor(DittoSettings.AnnotationFillColor);
            StrokeColorSwatch.Background = new SolidColorBrush(stroke);
            FillColorSwatch.Background = new SolidColorBrush(fill);
            if (DittoNativeInstance != null)
            {
                DittoNativeInstance.SetAnnotationStrokeColor(stroke.ToString());
                DittoNativeInstance.SetAnnotationFillColor(fill.ToString());
            }
        }

        private static Color ToMediaColor(System.Drawing.Color color)
        {
            return Color.FromArgb(color.A, color.R, color.G, color.B);
        }

        private void Tool_Checked(object sender, RoutedEventArgs e)
        {
            if (DittoNativeInstance != null)
            {
                DittoNativeInstance.SetAnnotationTool(int.Parse((string)((RadioButton)sender).Tag));
            }
        }

        /// <summary>
        /// Opens the colour picker on the current colour; the colour it shows when closed is kept.
        /// </summary>
        private System.Drawing.Color PickColor(System.Drawing.Color current)
        {
            ColorPickerWindow picker = new ColorPickerWindow { Owner = this, Title = "Color" };
            picker.PickerCanvas.SelectedColor = ToMediaColor(current);
            picker.ShowDialog();
            Color picked = picker.PickerCanvas.SelectedColor;
            return System.Drawing.Color.FromArgb(picked.A, picked.R, picked.G, picked.B);
        }

        private void StrokeColorButton_Click(object sender, RoutedEventArgs e)
        {
            DittoSettings.AnnotationStrokeColor = PickColor(DittoSettings.AnnotationStrokeColor);
            DittoSettings.SaveSettings();
            ApplyColors();
        }

        private void FillColorButton_Click(object sender, RoutedEventArgs e)
        {
            DittoSettings.AnnotationFillColor = PickColor(DittoSettings.AnnotationFillColor);
            DittoSettings.SaveSettings();
            ApplyColors();
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            if (DittoNativeInstance != null)
            {
                DittoNativeInstance.ClearAnnotations();
            }
        }

        /// <summary>
        /// Puts the tool back to none; the native overlay closes with it.
        /// </summary>
        public void ResetSelectedTool()
        {
            ToolPanel.Children.OfType<RadioButton>().First().IsChecked = true;
        }

        /// <summary>
        /// Clears what was drawn and puts the tool back to none.
        /// </summary>
        public void ResetAnnotations()
        {
            if (DittoNativeInstance != null)
            {
                DittoNativeInstance.ClearAnnotations();
            }
            ResetSelectedTool();
        }
    }
}
