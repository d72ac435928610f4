// Replacement for Xceed.Wpf.Toolkit's ColorCanvas (the package is not served here): a colour
// picker with alpha, red, green and blue sliders, a preview and the colour's hex text. Only the
// members Ditto uses: SelectedColor, SelectedColorChanged and HexadecimalString.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    public class ColorCanvas : ContentControl
    {
        public static readonly DependencyProperty SelectedColorProperty = DependencyProperty.Register(
            "SelectedColor", typeof(Color), typeof(ColorCanvas),
            new FrameworkPropertyMetadata(Colors.Black, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedColorChanged));

        public static readonly RoutedEvent SelectedColorChangedEvent = EventManager.RegisterRoutedEvent(
            "SelectedColorChanged", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<Color>), typeof(ColorCanvas));

        readonly Slider[] sliders = new Slider[4];
        readonly Border preview = new Border { Height = 32, Margin = new Thickness(0, 4, 0, 4) };
        readonly TextBox hex = new TextBox();
        bool updating;

        public ColorCanvas()
        {
            var panel = new StackPanel { Margin = new Thickness(8), MinWidth = 220 };
            string[] names = { "A", "R", "G", "B" };
            for (int i = 0; i < 4; i++)
            {
                var row = new DockPanel();
                row.Children.Add(new TextBlock { Text = names[i], Width = 16 });
                sliders[i] = new Slider { Minimum = 0, Maximum = 255, IsSnapToTickEnabled = true, TickFrequency = 1 };
                sliders[i].ValueChanged += (sender, e) => { if (!updating) SelectedColor = FromSliders(); };
                row.Children.Add(sliders[i]);
                panel.Children.Add(row);
            }
            hex.LostFocus += (sender, e) =>
            {
                try { SelectedColor = (Color)ColorConverter.ConvertFromString(hex.Text); }
                catch (System.FormatException) { hex.Text = HexadecimalString; }
            };
            panel.Children.Add(preview);
            panel.Children.Add(hex);
            Content = panel;
            ShowColor(SelectedColor);
        }

        public Color SelectedColor
        {
            get { return (Color)GetValue(SelectedColorProperty); }
            set { SetValue(SelectedColorProperty, value); }
        }

        /// <summary>The selected colour as #AARRGGBB.</summary>
        public string HexadecimalString
        {
            get { return SelectedColor.ToString(); }
        }

        public event RoutedPropertyChangedEventHandler<Color> SelectedColorChanged
        {
            add { AddHandler(SelectedColorChangedEvent, value); }
            remove { RemoveHandler(SelectedColorChangedEvent, value); }
        }

        Color FromSliders()
        {
            return Color.FromArgb((byte)sliders[0].Value, (byte)sliders[1].Value, (byte)sliders[2].Value, (byte)sliders[3].Value);
        }

        void ShowColor(Color color)
        {
            updating = true;
            sliders[0].Value = color.A;
            sliders[1].Value = color.R;
            sliders[2].Value = color.G;
            sliders[3].Value = color.B;
            preview.Background = new SolidColorBrush(color);
            hex.Text = color.ToString();
            updating = false;
        }

        static void OnSelectedColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var canvas = (ColorCanvas)d;
            canvas.ShowColor((Color)e.NewValue);
            canvas.RaiseEvent(new RoutedPropertyChangedEventArgs<Color>((Color)e.OldValue, (Color)e.NewValue, SelectedColorChangedEvent));
        }
    }
}
