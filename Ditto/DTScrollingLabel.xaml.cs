/*
 * A label whose text scrolls left once on mouse hover when it is too wide for the control.
 * UpdateScrollable compares the first text block's width with the control's width, and shows the
 * second text block only when scrolling is needed. It runs when Text is set, on load, and on every
 * layout pass. Hovering starts one animation of the Stack's Canvas.Left, and its completion
 * handler removes the animation and puts the text back at 0.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Input;

namespace Ditto
{
    /// <summary>
    /// Interaction logic for DTScrollingLabel.xaml
    /// </summary>
    public partial class DTScrollingLabel
    {
        #region PROPERTIES

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set
            {
                SetValue(TextProperty, value);
                // Only runs when Text is set through this property; the layout handler covers
                // other changes to the value.
                UpdateScrollable();
            }
        }

        #endregion

        #region FIELDS

        private double _textWidth, _containerWidth;
        
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof (string), typeof (DTScrollingLabel), new UIPropertyMetadata(""));

        bool _IsAnimating;
        bool _ShouldScroll;
        #endregion
        
        #region CONSTRUCTOR
        public DTScrollingLabel()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }
        #endregion

        #region EVENT HANDLERS

        private void UpdateScrollable()
        {
            _textWidth = TextBlock1.ActualWidth;
            _containerWidth = ActualWidth;
            // Text exactly as wide as the control still counts as needing to scroll.
            _ShouldScroll = (_textWidth < _containerWidth) ? false : true;
            TextBlock2.Visibility = _ShouldScroll ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            UpdateScrollable();
        }

        private void OnMouseEnter(object sender, MouseEventArgs e)
        {
            // A hover during a scroll, or on text that fits, does nothing.
            if (_IsAnimating == true || _ShouldScroll == false)
            {
                return;
            }

            _IsAnimating = true;
            _textWidth = TextBlock1.ActualWidth;

            double from = 0.0;
            // Moves left by the text width plus the second block's left margin; for example, a 300
            // wide text with a margin of 40 gives -340.
            double to = (_textWidth + TextBlock2.Margin.Left) * -1.0;
            if (to >= 0)
            {
                // No need for us since the content is small
                return;
            }

            // No animation runs if the text and margin fit inside MainGrid.
            double fullDistance = _textWidth + TextBlock2.Margin.Left - MainGrid.ActualWidth;
            if (fullDistance <= 0)
            {
                // No need for us since the content is small
                _IsAnimating = false;
                return;
            }

            double speed = 20.0; // pixels per second
            // Speed is fixed, so duration grows with width; the -340 example runs for 17 seconds.
            double duration = -to / speed;

            DoubleAnimation anim = new DoubleAnimation
            {
                From = from,
                To = to,
                Duration = new Duration(TimeSpan.FromSeconds(duration)),
                AutoReverse = false,
                RepeatBehavior = new RepeatBehavior(1),
            };
            anim.Completed += Animation_Completed;

            // We also show the rectangle when we want it so that the user doesn't see the text wrapping
            OverlayRectangle.Visibility = Visibility.Visible;

            Stack.BeginAnimation(Canvas.LeftProperty, anim);
        }

        private void Animation_Completed(object sender, EventArgs e)
        {
            // We also hide the rectangle again once the text is back in place
            OverlayRectangle.Visibility = Visibility.Collapsed;

            // Removing the animation lets the local Canvas.Left value show again, and it is then
            // set back to 0.
            Stack.BeginAnimation(Canvas.LeftProperty, null);
            Canvas.SetLeft(Stack, 0);
            _IsAnimating = false;
        }

        private void OnMouseLeave(object sender, MouseEventArgs e)
        {
        }
        private void ScrollingLabel_LayoutUpdated(object sender, EventArgs e)
        {
            // Runs after every layout pass, so widths read after layout changes are current.
            UpdateScrollable();
        }
        #endregion
    }
}
