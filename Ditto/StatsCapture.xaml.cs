/*
 * Shows native stats reports in a window bound to a StatsCaptureViewModel and draws the latest
 * frame's stage timeline from them. Report updates and clears are queued onto the UI thread with
 * Dispatcher.BeginInvoke, so callers on other threads never touch controls directly. UpdateReport
 * stores each report as local or remote and then rebuilds the timeline, which SetupTimeline draws
 * as proportional bars. The capture button switches the native capture and the view model's
 * running flag together.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Ditto
{
    /// <summary>
    /// Shows the native stats reports (local and remote) and the stage timeline of the latest
    /// frame, and starts and stops a stats capture. Reports arrive on the native worker thread.
    /// </summary>
    public partial class StatsCapture : Window
    {
        /// <summary>
        /// May be null, and CaptureButton_Click then does nothing.
        /// </summary>
        private readonly DittoNative.DittoNative DittoNativeInstance;
        private readonly StatsCaptureViewModel ViewModel = new StatsCaptureViewModel();
        /// <summary>
        /// The colours from the last SetupTimeline call are kept so that UpdateTimeline and
        /// ClearTimeline redraw with them. Both start as teal, so every stage has one colour until
        /// other colours are passed in.
        /// </summary>
        private Color TimelineBegin = Colors.Teal;
        private Color TimelineEnd = Colors.Teal;

        public StatsCapture(ref DittoNative.DittoNative nativeInstance)
        {
            InitializeComponent();
            this.DittoNativeInstance = nativeInstance;
            this.DataContext = this.ViewModel;
        }

        /// <summary>
        /// One bar per stage, from its start to its end time, coloured from begin to end.
        /// </summary>
        public void SetupTimeline(string[] labels, Tuple<ulong, ulong>[] timeFrames, Color begin, Color end)
        {
            TimelineBegin = begin;
            TimelineEnd = end;
            TimelineGrid.Children.Clear();
            TimelineLabels.Children.Clear();
            // Time is scaled to the largest end time, with a minimum of 1 so the divisions below
            // never divide by zero. An empty frame list also gives 1.
            ulong span = timeFrames.Length == 0 ? 1 : Math.Max(1, timeFrames.Max(f => f.Item2));
            for (int i = 0; i < labels.Length; ++i)
            {
                // This is the label's position from 0 to 1. With 5 labels, i = 2 gives 0.5, and a
                // single label gives 0.
                double share = labels.Length < 2 ? 0 : (double)i / (labels.Length - 1);
                // Each channel is interpolated in a straight line and alpha is always 255. For
                // example, begin R 0, end R 200 and share 0.5 give R 100.
                Color color = Color.FromArgb(255, (byte)(begin.R + (end.R - begin.R) * share), (byte)(begin.G + (end.G - begin.G) * share), (byte)(begin.B + (end.B - begin.B) * share));
                TimelineLabels.Children.Add(new TextBlock { Text = labels[i], FontSize = 10, Foreground = new SolidColorBrush(color), TextAlignment = TextAlignment.Center });
                // A label with no matching time frame is listed, but it gets no bar.
                if (i < timeFrames.Length)
                {
                    // ActualWidth is 0 until layout has run, so the window width minus 40 is used
                    // instead.
                    double width = TimelineGrid.ActualWidth > 0 ? TimelineGrid.ActualWidth : Width - 40;
                    Rectangle bar = new Rectangle { Fill = new SolidColorBrush(color), HorizontalAlignment = HorizontalAlignment.Left, ToolTip = labels[i] };
                    // The bar starts at a distance proportional to its start time. With width 400,
                    // span 100 and a frame from 25 to 75, the margin is 100 and the bar is 200
                    // wide.
                    bar.Margin = new Thickness(width * timeFrames[i].Item1 / span, 0, 0, 0);
                    // A bar is at least 1 pixel wide, so a stage of zero length still shows.
                    bar.Width = Math.Max(1, width * (timeFrames[i].Item2 - timeFrames[i].Item1) / span);
                    TimelineGrid.Children.Add(bar);
                }
            }
        }

        /// <summary>
        /// A report whose node is the local one updates the local figures; any other comes from a
        /// receiver. The timeline follows the frame the local and remote snapshots share.
        /// </summary>
        public void UpdateReport(DittoNative.StatsReport report)
        {
            // The update is queued on the UI thread and runs later, not before this method
            // returns.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // A report with no nodes counts as remote.
                bool isLocal = report.Nodes.Length > 0 && report.Nodes[0].Label == "Local";
                if (isLocal)
                {
                    ViewModel.LocalReport = report;
                }
                else
                {
                    ViewModel.RemoteReport = report;
                }
                UpdateTimeline();
            }));
        }

        private void UpdateTimeline()
        {
            DittoNative.StatsReportNode local = ViewModel.LocalReport.Nodes.FirstOrDefault();
            DittoNative.StatsReportNode remote = ViewModel.RemoteReport.Nodes.FirstOrDefault();
            // At least two stamps are needed to make one stage, and the timeline is left as it was
            // otherwise.
            if (local == null || local.FrameLifetimeSnapshot.Length < 2)
            {
                return;
            }
            // Remote stamps are added only when they describe the same frame as the local ones.
            bool hasRemote = remote != null && remote.FrameLifetimeSnapshot.Length > 0 && remote.FrameLifetimeSnapshotIndex == local.FrameLifetimeSnapshotIndex;
            ulong[] stamps = hasRemote ? local.FrameLifetimeSnapshot.Concat(remote.FrameLifetimeSnapshot).ToArray() : local.FrameLifetimeSnapshot;
            var labels = !hasRemote ? StatsCaptureViewModel.EmptyTimelineLabels : ViewModel.SelectedLifecycle == "Decoded" ? StatsCaptureViewModel.DecodedTimelineLabels : StatsCaptureViewModel.EncodedTimelineLabels;
            // n stamps give n − 1 stages, capped by the number of labels. For example, 4 local and
            // 3 remote stamps give 6 stages when there are at least 6 labels.
            int count = Math.Min(labels.Count, stamps.Length - 1);
            Tuple<ulong, ulong>[] frames = new Tuple<ulong, ulong>[count];
            for (int i = 0; i < count; ++i)
            {
                // Each stage runs from stamp i to stamp i + 1, measured from the first stamp.
                frames[i] = Tuple.Create(stamps[i] - stamps[0], stamps[i + 1] - stamps[0]);
            }
            SetupTimeline(labels.ToArray(), frames, TimelineBegin, TimelineEnd);

            // The latency is the span from the first stamp to the last stamp used.
            ulong latency = stamps[count] - stamps[0];
            ViewModel.TimelineFrameNumber = local.FrameLifetimeSnapshotIndex;
            ViewModel.TimelineLatency = latency;
            // The highest latency is kept across reports until ClearTimeline sets it back to 0.
            ViewModel.TimelineMaxLatency = Math.Max(ViewModel.TimelineMaxLatency, latency);
        }

        public void ClearTimeline()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                SetupTimeline(StatsCaptureViewModel.EmptyTimelineLabels.ToArray(), new Tuple<ulong, ulong>[] { }, TimelineBegin, TimelineEnd);
                ViewModel.TimelineFrameNumber = 0;
                ViewModel.TimelineLatency = 0;
                ViewModel.TimelineMaxLatency = 0;
            }));
        }

        public void ClearStats()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                ViewModel.LocalReport = new DittoNative.StatsReport();
                ViewModel.RemoteReport = new DittoNative.StatsReport();
            }));
        }

        /// <summary>
        /// Starts a capture, or stops the running one; its id comes back to the main window
        /// through DTNativeHasStatsCaptureUUID.
        /// </summary>
        private void CaptureButton_Click(object sender, RoutedEventArgs e)
        {
            if (DittoNativeInstance == null)
            {
                return;
            }
            // One click stops a running capture, and the next click starts a new one.
            if (ViewModel.StatsCaptureRunning)
            {
                DittoNativeInstance.StopStatsCapture();
                ViewModel.StatsCaptureRunning = false;
                ViewModel.StatsCaptureString = "Capture";
            }
            else
            {
                DittoNativeInstance.StartStatsCapture();
                ViewModel.StatsCaptureRunning = true;
                ViewModel.StatsCaptureString = "Stop";
            }
        }
    }
}
