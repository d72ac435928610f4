/*
 * Wraps a button in a user control with a bindable title, font size, background, pressed
 * background and default-button flag. Each is backed by a dependency property registered on this
 * control, so XAML can set and bind them. Only IsDefault is copied into the inner Button from
 * code, through its CLR setter and again when the control loads.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Ditto
{
    /// <summary>
    /// Interaction logic for StandardDittoButton.xaml
    /// </summary>
    public partial class StandardDittoButton : UserControl
    {
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title", typeof(string), typeof(StandardDittoButton), new UIPropertyMetadata(null));

        public string Title
        {
            get
            {
                return (string)GetValue(TitleProperty);
            }
            set
            {
                SetValue(TitleProperty, value);
            }
        }

        /// <summary>
        /// This property is registered on this control under the inherited property's name, with 12
        /// as its default. The CLR property hides the one inherited from Control.
        /// </summary>
        public static readonly DependencyProperty FontSizeProperty = DependencyProperty.Register("FontSize", typeof(double), typeof(StandardDittoButton), new UIPropertyMetadata(12.0));

        public double FontSize
        {
            get
            {
                return (double)GetValue(FontSizeProperty);
            }
            set
            {
                SetValue(FontSizeProperty, value);
            }
        }

        /// <summary>
        /// The default brushes are parsed from hex strings once, when the type registers. Every
        /// instance without its own value shares that brush.
        /// </summary>
        public static readonly DependencyProperty BackgroundProperty = DependencyProperty.Register("Background", typeof(Brush), typeof(StandardDittoButton), new UIPropertyMetadata((new BrushConverter().ConvertFrom("#1BCFC9")) as SolidColorBrush));

        public Brush Background
        {
            get
            {
                return (Brush)GetValue(BackgroundProperty);
            }
            set
            {
                SetValue(BackgroundProperty, value);
            }
        }

        public static readonly DependencyProperty PressedBackgroundProperty = DependencyProperty.Register("PressedBackground", typeof(Brush), typeof(StandardDittoButton), new UIPropertyMetadata((new BrushConverter().ConvertFrom("#295777")) as SolidColorBrush));

        public Brush PressedBackground
        {
            get
            {
                return (Brush)GetValue(PressedBackgroundProperty);
            }
            set
            {
                SetValue(PressedBackgroundProperty, value);
            }
        }


        public static readonly DependencyProperty IsDefaultProperty = DependencyProperty.Register("IsDefault", typeof(bool), typeof(StandardDittoButton), new UIPropertyMetadata(false));

        public bool IsDefault
        {
            get
            {
                return (bool)GetValue(IsDefaultProperty);
            }
            set
            {
                SetValue(IsDefaultProperty, value);
                // Button can be null before the XAML content exists. In that case the Loaded
                // handler copies the value over later.
                if (Button != null)
                    Button.IsDefault = value;
            }
        }

        public StandardDittoButton()
        {
            InitializeComponent();
        }

        private void StandardDittoButton_Loaded(object sender, RoutedEventArgs e)
        {
            // XAML and bindings set the dependency property directly and bypass the CLR setter.
            // Reassigning it here pushes the final value into the inner Button once the control
            // has loaded.
            IsDefault = IsDefault;
        }
    }
}
