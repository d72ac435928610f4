/*
 * A media transport bar: it shows title, subtitle, thumbnail, play/pause, 15-second skips, a seek
 * slider and elapsed/remaining time, and it reports user intent through two events rather than
 * acting on playback itself. The host pushes state in through UpdateTiming and the properties, and
 * the control raises WantsToSeekToPosition and WantsToSetRate when the user acts. A user rate
 * change is held as a pending rate, so incoming UpdateTiming values cannot flip the play/pause
 * icon back before the core has caught up. While the slider is held down, a separate pending
 * position drives the labels, incoming positions are ignored, and the pending value is sent on
 * mouse-up.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.IO;

namespace Ditto
{
    /// <summary>
    /// Raised with the target position, in the same units as Position and Duration, for the host to
    /// perform the seek.
    /// </summary>
    public delegate void DTMediaControlViewWantsToSeekToPositionEvent(double position);
    /// <summary>
    /// Raised with the requested rate; this control only ever sends 1.0 (play) or 0.0 (pause).
    /// </summary>
    public delegate void DTMediaControlViewWantsToSetRateEvent(double rate);

    /// <summary>
    /// Interaction logic for DTMediaControlView.xaml
    /// </summary>
    public partial class DTMediaControlView : UserControl
    {
        #region EVENTS
        public event DTMediaControlViewWantsToSeekToPositionEvent WantsToSeekToPosition;
        public event DTMediaControlViewWantsToSetRateEvent WantsToSetRate;
        #endregion

        #region FIELDS
        private const string TAG = "MCV";

        private string _Title;
        private string _Subtitle;
        private string _ThumbnailUrl;

        /// <summary>
        /// Last rate applied to the UI; any value above zero shows the pause icon.
        /// </summary>
        private double _Rate;
        /// <summary>
        /// Rate the user just asked for, kept until UpdateTiming sees the core report it or a
        /// different value.
        /// </summary>
        private double _PendingRate;
        private double _Position;
        /// <summary>
        /// Slider position during a drag; it is sent on mouse-up and then reset to 0.
        /// </summary>
        private double _PendingPosition;
        private double _Duration;

        /// <summary>
        /// True from slider mouse-down to mouse-up, and blocks UpdateTiming from moving the slider
        /// under the user.
        /// </summary>
        private bool IsSliderMouseDown;
        /// <summary>
        /// Set by the PendingRate setter; UpdateTiming clears it to end the hold on incoming rates.
        /// </summary>
        private bool HasPendingRate;

        private bool _IsLiveVideo;
        #endregion

        #region PROPERTIES

        public String Title
        {
            get
            {
                return _Title;
            }
            set
            {
                _Title = value;
                // A null title is shown as an empty string.
                MediaTitleText.Text = string.IsNullOrEmpty(_Title) ? "" : _Title;
            }
        }

        public String Subtitle
        {
            get
            {
                return _Subtitle;
            }
            set
            {
                _Subtitle = value;
                MediaSubTitleText.Text = string.IsNullOrEmpty(_Subtitle) ? "" : _Subtitle;
            }
        }

        public String ThumbnailUrl
        {
            get
            {
                return _ThumbnailUrl;
            }
            set
            {
                _ThumbnailUrl = value;
                // A null or empty URL shows the bundled placeholder image.
                if (string.IsNullOrEmpty(_ThumbnailUrl))
                {
                    this.MediaThumbnailImage.Source = BitmapFrame.Create(new Uri("pack://application:,,,/Resources/Images/Media/stream-media-off@2x-2.png", UriKind.RelativeOrAbsolute));
                }
                else
                {
                    try
                    {
                        // A relative or malformed URL throws here, and the catch below falls back
                        // to the placeholder.
                        Uri ImageUri = new Uri(_ThumbnailUrl, UriKind.Absolute);

                        BitmapImage ThumbnailImage = new BitmapImage();
                        ThumbnailImage.BeginInit();
                        ThumbnailImage.UriSource = ImageUri;
                        // OnLoad reads the whole image when EndInit runs, so nothing stays tied to
                        // the source afterwards.
                        ThumbnailImage.CacheOption = BitmapCacheOption.OnLoad;
                        ThumbnailImage.EndInit();
                        MediaThumbnailImage.Source = ThumbnailImage;
                    }
                    catch (Exception E)
                    {
                        this.MediaThumbnailImage.Source = BitmapFrame.Create(new Uri("pack://application:,,,/Resources/Images/Media/stream-media-off@2x-2.png", UriKind.RelativeOrAbsolute));
                    }
                }
            }
        }

        public double Rate
        {
            get
            {
                return _Rate;
            }
            set
            {
                _Rate = value;
                // Zero or a negative rate counts as paused and shows the play icon.
                if (_Rate > 0)
                {
                    PlayPauseButtonImage.Source = BitmapFrame.Create(new Uri("pack://application:,,,/Resources/Images/Media/pause@2x.png", UriKind.RelativeOrAbsolute));
                }
                else
                {
                    PlayPauseButtonImage.Source = BitmapFrame.Create(new Uri("pack://application:,,,/Resources/Images/Media/play@2x.png", UriKind.RelativeOrAbsolute));
                }
            }
        }

        public double PendingRate
        {
            get
            {
                return _PendingRate;
            }
            set
            {
                _PendingRate = value;
                // -1 is the value that clears the pending state; it stores 0 and lets UpdateTiming
                // apply core rates directly again.
                if (_PendingRate == -1)
                {
                    _PendingRate = 0;
                    HasPendingRate = false;
                }
                else
                {
                    HasPendingRate = true;
                }
            }
        }

        public double Position
        {
            get
            {
                return _Position;
            }
            set
            {
                // Setting the slider value raises ValueChanged, but that handler only reacts while
                // the mouse is down.
                _Position = value;

                MediaSliderText1.Text = GetTimeStringWithSeconds(_Position, false);
                // Remaining time uses the new position; for example, Duration 300 and Position 120
                // show "-03:00".
                MediaSliderText2.Text = GetTimeStringWithSeconds(Duration - Position, true);
                MediaSlider.Value = _Position;
            }
        }

        public double PendingPosition
        {
            get
            {
                return _PendingPosition;
            }
            set
            {
                // Only the labels follow a pending position; the slider itself is already where
                // the user dragged it.
                _PendingPosition = value;

                MediaSliderText1.Text = GetTimeStringWithSeconds(_PendingPosition, false);
                MediaSliderText2.Text = GetTimeStringWithSeconds(Duration - _PendingPosition, true);
            }
        }

        public double Duration
        {
            get
            {
                return _Duration;
            }
            set
            {
                _Duration = value;
                // Keeps the slider range matched to the media length; UpdateTiming also sets
                // Maximum, except during a drag.
                MediaSlider.Maximum = _Duration;
            }
        }

        public bool IsLiveVideo
        {
            get
            {
                return _IsLiveVideo;
            }
            set
            {
                _IsLiveVideo = value;
                // Live media has no fixed end, so the skip buttons and remaining time are hidden
                // and seeking is disabled.
                if (_IsLiveVideo)
                {
                    MediaSkipForwardButton.Visibility = System.Windows.Visibility.Collapsed;
                    MediaSkipBackButton.Visibility = System.Windows.Visibility.Collapsed;
                    MediaSliderText2.Visibility = System.Windows.Visibility.Collapsed;
                    LiveLabel.Visibility = System.Windows.Visibility.Visible;
                    MediaSlider.IsEnabled = false;
                }
                else
                {
                    MediaSkipForwardButton.Visibility = System.Windows.Visibility.Visible;
                    MediaSkipBackButton.Visibility = System.Windows.Visibility.Visible;
                    MediaSliderText2.Visibility = System.Windows.Visibility.Visible;
                    LiveLabel.Visibility = System.Windows.Visibility.Collapsed;
                    MediaSlider.IsEnabled = true;
                }
            }
        }
        #endregion

        #region CONSTRUCTOR
        public DTMediaControlView()
        {
            InitializeComponent();
        }
        #endregion

        #region EVENT HANDLERS
        private void MediaSkipBackButton_Click(object sender, RoutedEventArgs e)
        {
            // Change the core position
            double NewPosition = Position - 15;
            // Clamps at the start; at Position 10, the skip sends 0 rather than -5.
            if(NewPosition < 0)
            {
                NewPosition = 0;
            }
            // The host is told first, then the local Position updates the labels and slider
            // without waiting for the next UpdateTiming.
            if(WantsToSeekToPosition != null)
            {
                WantsToSeekToPosition(NewPosition);
            }
            Position = NewPosition;
            
        }

        private void MediaSkipForwardButton_Click(object sender, RoutedEventArgs e)
        {
            // Change the core position
            double NewPosition = Position + 15;
            // Clamps at the end; at Position 100 with Duration 110, the skip sends 110.
            if (NewPosition > Duration)
            {
                NewPosition = Duration;
            }
            if (WantsToSeekToPosition != null)
            {
                WantsToSeekToPosition(NewPosition);
            }
            Position = NewPosition;
        }

        private void MediaPlayPauseButton_Click(object sender, RoutedEventArgs e)
        {
            // Any nonzero rate counts as playing, so the toggle pauses it; a rate of 0 resumes at
            // 1.0.
            double NewRate = Rate == 0 ? 1.0 : 0.0;
            // The icon changes right away, before the core confirms.
            Rate = NewRate;

            // Tell the server, which will tell other clients to sync up
            PendingRate = NewRate;
            if (WantsToSetRate != null)
            {
                WantsToSetRate(NewRate);
            }
        }

        private void MediaSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Value changes from code, such as the Position setter or UpdateTiming, are ignored
            // here.
            if(IsSliderMouseDown == true)
            {
                // Update the UI with the PendingPosition
                PendingPosition = e.NewValue;
            }
        }

        void MediaSlider_PreviewMouseMove(object sender, MouseEventArgs args)
        {
            // While the button is held after a slider press, this raises a left-button-down on the
            // thumb, so a press on the track that then moves becomes a thumb drag.
            if (args.LeftButton == MouseButtonState.Pressed && IsSliderMouseDown)
            {
                // PART_Track is the slider template's track; if the template has none, the move is
                // ignored.
                var track = MediaSlider.Template.FindName("PART_Track", MediaSlider) as Track;
                if (track != null)
                {
                    Thumb thumb = track.Thumb;
                    var eventArgs = new MouseButtonEventArgs(args.MouseDevice, args.Timestamp, MouseButton.Left);
                    eventArgs.RoutedEvent = UIElement.MouseLeftButtonDownEvent;
                    eventArgs.Source = args.Source;
                    thumb.RaiseEvent(eventArgs);
                }
            }
        }

        private void MediaSlider_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            IsSliderMouseDown = true;
            // Starts the pending position at the slider's current value, so a click with no drag
            // sends that value back on release.
            PendingPosition = MediaSlider.Value;
        }

        private void MediaSlider_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Clearing this first lets UpdateTiming move the slider again from the next update.
            IsSliderMouseDown = false;
            // Update the core
            if (WantsToSeekToPosition != null)
            {
                // The seek is only requested once, at release, not for every value passed during
                // the drag.
                WantsToSeekToPosition(PendingPosition);
            }
            
            // Bugfix: Debian will see a position change and not a wantstoseektoposition event, thus not notifying the master client of the time contraction, which led to us setting the Position to the SliderPosition (which is zero)
            _PendingPosition = 0;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // handledEventsToo is true, so this handler still runs when the slider's own parts
            // mark the mouse-down as handled.
            MediaSlider.AddHandler(PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(MediaSlider_MouseLeftButtonDown), true);
        }
        #endregion

        #region UTILITY
        /// <summary>
        /// Called by the host with the core's timing. It applies the rate under the pending-rate
        /// rules, stores the duration, and refreshes slider and labels unless a drag is in
        /// progress.
        /// </summary>
        public void UpdateTiming(double duration, double position, double rate)
        {
            // Don't bother if these are already the same values
            if (duration == _Duration && position == _Position && rate == _Rate)
            {
                return;
            }

            // Try to smooth out the rate change
            // Since we want to manually change the rate, we're going to ignore what the core says until it catches up
            if (HasPendingRate == true && PendingRate == rate)
            {
                HasPendingRate = false;
                Rate = rate;
            }
            else if(HasPendingRate == true && PendingRate != rate)
            {
                HasPendingRate = false;
            }
            else if (HasPendingRate == false)
            {
                Rate = rate;
            }

            // The duration is a true raw value
            _Duration = duration;

            // Position depends if the slider is shifting
            if (IsSliderMouseDown == false)
            {
                // If the slider is not being shifted, then update positions
                _Position = position;
                MediaSlider.Minimum = 0;
                // A live slider is pinned full, range 0 to 1 at value 1, whatever position the
                // core reports.
                if (IsLiveVideo == true)
                {
                    MediaSlider.Maximum = 1;
                    MediaSlider.Value = 1;
                }
                else
                {
                    MediaSlider.Maximum = duration;
                    MediaSlider.Value = position;
                }

                // Update the labels
                MediaSliderText1.Text = GetTimeStringWithSeconds(_Position, false);
                // While the slider is held, these labels keep showing the pending position set by
                // ValueChanged.
                MediaSliderText2.Text = GetTimeStringWithSeconds(Duration - Position, true);
            }
        }

        /// <summary>
        /// Formats a seconds value as [h:]mm:ss, adding a leading "-" when reverseDuration is true.
        /// It rounds up to whole seconds, so 3725.2 becomes 3726 and gives "1:02:06", while 59.1
        /// gives "01:00".
        /// </summary>
        public String GetTimeStringWithSeconds(double duration, bool reverseDuration)
        {
            String DurationString = "";

            // Calc the hours and minutes
            int EntireDuration = (int)Math.Ceiling(duration);
            int NumSeconds = EntireDuration % 60;
            int NumMinutes = (EntireDuration / 60) % 60;
            // Hours are not wrapped, so 90000 seconds gives 25 hours.
            int NumHours = (EntireDuration / 60 / 60);

            // Add a negative
            if (reverseDuration == true)
            {
                DurationString = DurationString + "-";
            }

            // Add the hours
            if (NumHours > 0)
            {
                // Hours have no zero padding and are left out when zero; minutes and seconds
                // always have two digits.
                DurationString = DurationString + NumHours.ToString() + ":";
            }

            String MinutesString = String.Format("{0:D2}", NumMinutes);
            DurationString = DurationString + MinutesString + ":";

            String SecondsString = String.Format("{0:D2}", NumSeconds);
            DurationString = DurationString + SecondsString;

            return DurationString;
        }
        #endregion
    }
}
