/*
 * Holds the statistics shown for a capture session and turns raw native report numbers into
 * display strings for data binding. Setting LocalReport or RemoteReport stores that report's first
 * node and PTP fields. It then raises change events for the matching group of formatted
 * properties, which read the stored node each time they are fetched. The timeline setters do the
 * same for three formatted timeline values. The selected lifecycle is loaded from DittoSettings in
 * the constructor and written back and saved on every change.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace Ditto
{
    /// <summary>
    /// A plain data holder with public fields and no logic. Drift and transit are signed, while the
    /// other values are unsigned.
    /// </summary>
    public class TimestampEntry
    {
        public ulong FrameIndex;
        public ulong ReadyTime;
        public ulong ReadyTimestamp;
        public long TimeDrift;
        public long TransitTime;
        public ulong[] Timestamps;
    }

    public class StatsCaptureViewModel : INotifyPropertyChanged
    {
        #region Variable Declarations

        /// <summary>
        /// These are the choices for SelectedLifecycle, and the default backing value matches the
        /// first entry.
        /// </summary>
        public List<string> Lifecycles { get; } = new List<string>
        {
            "Encoded",
            "Decoded",
        };

        /// <summary>
        /// The three label lists share their first eight stage names. The decoded and encoded lists
        /// add Decrypt and then end with Decode or Announce.
        /// </summary>
        public static List<string> DecodedTimelineLabels { get; } = new List<string>
        {
            "Grab",
            "Scale",
            "Convert",
            "Encode",
            "Queue",
            "Encrypt",
            "Transmit",
            "Transit",
            "Decrypt",
            "Decode",
        };

        public static List<string> EncodedTimelineLabels { get; } = new List<string>
        {
            "Grab",
            "Scale",
            "Convert",
            "Encode",
            "Queue",
            "Encrypt",
            "Transmit",
            "Transit",
            "Decrypt",
            "Announce",
        };

        public static List<string> EmptyTimelineLabels { get; } = new List<string>
        {
            "Grab",
            "Scale",
            "Convert",
            "Encode",
            "Queue",
            "Encrypt",
            "Transmit",
            "Transit",
        };

        private string selectedLifecycle = "Encoded";

        public string SelectedLifecycle
        {
            get
            {
                return selectedLifecycle;
            }
            set
            {
                // Every assignment, even of the same value, writes the setting to DittoSettings
                // and saves it before notifying.
                selectedLifecycle = value;
                DittoSettings.StatsLifecycle = value;
                DittoSettings.SaveSettings();

                NotifyPropertyChanged("SelectedLifecycle");
            }
        }

        private DittoNative.StatsReport localReport = new DittoNative.StatsReport();
        private DittoNative.StatsReport remoteReport = new DittoNative.StatsReport();

        private DittoNative.StatsReportNode localNode = new DittoNative.StatsReportNode();
        private DittoNative.StatsReportNode remoteNode = new DittoNative.StatsReportNode();

        private bool localHasPTP = false;
        private bool remoteHasPTP = false;

        private long localPtpDrift = 0;
        private long remotePtpDrift = 0;

        public long localPtpTravelTime = 0;
        public long remotePtpTravelTime = 0;

        private ulong timelineFrameNumber = 0;
        private ulong timelineLatency = 0;
        private ulong timelineMaxLatency = 0;
        private bool statsCaptureRunning = false;

        public DittoNative.StatsReport LocalReport
        {
            get
            {
                return localReport;
            }
            set
            {
                localReport = value;

                // An empty node array or a null first node is replaced with a fresh node, so the
                // formatted getters never read a null node.
                if (value.Nodes.Length == 0 || value.Nodes[0] == null)
                {
                    localNode = new DittoNative.StatsReportNode();
                }
                else
                {
                    localNode = value.Nodes[0];
                }

                localHasPTP = localReport.HasPTP;
                localPtpDrift = localReport.PTPDrift;

                // Negative travel times are clamped here, so -40 becomes 0 before
                // LocalTransitLatency formats it.
                localPtpTravelTime = localReport.PTPTravelTime < 0 ? 0 : localReport.PTPTravelTime;

                // Raises change events for the local group only and leaves the remote group
                // untouched.
                NotifyLocalChanged();
            }
        }

        public DittoNative.StatsReport RemoteReport
        {
            get
            {
                return remoteReport;
            }
            set
            {
                remoteReport = value;

                if (value.Nodes.Length == 0 || value.Nodes[0] == null)
                {
                    remoteNode = new DittoNative.StatsReportNode();
                }
                else
                {
                    remoteNode = value.Nodes[0];
                }

                remoteHasPTP = remoteReport.HasPTP;
                remotePtpDrift = remoteReport.PTPDrift;

                // Uses the same clamping to 0 as the local side.
                remotePtpTravelTime = remoteReport.PTPTravelTime < 0 ? 0 : remoteReport.PTPTravelTime;

                NotifyRemoteChanged();
            }
        }

        /// <summary>
        /// These getters format the current node on every read. They stay current only if the
        /// matching Notify method runs after the node changes.
        /// </summary>
        public string DecryptLatency { get { return FormatLatency(remoteNode.DecryptLatency); } }
        public string AnnounceLatency { get { return FormatLatency(remoteNode.AnnounceLatency); } }
        public string DecodeLatency { get { return FormatLatency(remoteNode.DecodeLatency); } }
        public string DecryptAnnounceLatency { get { return FormatLatency(remoteNode.DecryptAnnounceLatency); } }
        public string DecryptDecodeLatency { get { return FormatLatency(remoteNode.DecryptDecodeLatency); } }
        public string RXRate { get { return FormatBitrate(remoteNode.RecvBytesPerSecond); } }
        public string RXFrames { get { return FormatFrameRate(remoteNode.RecvFramesPerSecond); } }
        public string AnnounceRate { get { return FormatFrameRate(remoteNode.AnnouncesPerSecond); } }
        public string DecodeRate { get { return FormatFrameRate(remoteNode.DecodesPerSecond); } }

        public string ConvertLatency { get { return FormatLatency(localNode.ColorConvertLatency); } }
        public string DequeuesRate { get { return FormatFrameRate(localNode.CaptureDequeuesPerSecond); } }
        public string EncodeLatency { get { return FormatLatency(localNode.EncodeLatency); } }
        public string EncodesRate { get { return FormatFrameRate(localNode.EncoderSubmissionsPerSecond); } }
        public string EncryptLatency { get { return FormatLatency(localNode.EncryptLatency); } }
        public string EnqueuesRate { get { return FormatFrameRate(localNode.CaptureEnqueuesPerSecond); } }
        public string GrabLatency { get { return FormatLatency(localNode.GrabScreenLatency); } }
        public string GrabEncodeLatency { get { return FormatLatency(localNode.GrabScreenToEncodeLatency); } }
        public string GrabTransmitLatency { get { return FormatLatency(localNode.GrabScreenToTransmitLatency); } }
        public string QueueLatency { get { return FormatLatency(localNode.QueueLatency); } }
        public string ScaleLatency { get { return FormatLatency(localNode.ScaleLatency); } }
        /// <summary>
        /// Reads the clamped PTP travel time stored by the LocalReport setter rather than a node
        /// field.
        /// </summary>
        public string LocalTransitLatency { get { return FormatLatency(localPtpTravelTime); } }
        public string TransmitLatency { get { return FormatLatency(localNode.TransmitLatency); } }
        public string TXRate { get { return FormatBitrate(localNode.SendBytesPerSecond); } }
        public string TXFrames { get { return FormatFrameRate(localNode.SendFramesPerSecond); } }
        public string RemoteTransitLatency { get { return FormatLatency(remotePtpTravelTime); } }

        // Timeline Stats
        public ulong TimelineFrameNumber
        {
            get
            {
                return timelineFrameNumber;
            }
            set
            {
                // Each timeline setter notifies all three formatted timeline properties but not
                // the raw ulong ones, so bindings need to target the Formatted names.
                timelineFrameNumber = value;
                NotifyTimelineChanged();
            }
        }

        public string TimelineFrameNumberFormatted { get { return FormatNumber(timelineFrameNumber); } }

        public ulong TimelineLatency
        {
            get
            {
                return timelineLatency;

            }
            set
            {
                timelineLatency = value;
                NotifyTimelineChanged();
            }
        }

        public string TimelineLatencyFormatted { get { return FormatLatency(timelineLatency); } }

        public ulong TimelineMaxLatency
        {
            get
            {
                return timelineMaxLatency;
            }
            set
            {
                timelineMaxLatency = value;
                NotifyTimelineChanged();
            }
        }

        public string TimelineMaxLatencyFormatted { get { return FormatLatency(timelineMaxLatency); } }

        /// <summary>
        /// Raises no change notification, unlike StatsCaptureString.
        /// </summary>
        public bool StatsCaptureRunning { get { return statsCaptureRunning; } set { statsCaptureRunning = value; } }

        private string statsCaptureString = "Capture";

        public string StatsCaptureString
        {
            get { return statsCaptureString; }
            set
            {
                statsCaptureString = value;
                NotifyPropertyChanged("StatsCaptureString");
            }
        }
        #endregion

        #region Formatting

        public StatsCaptureViewModel()
        {
            // Assigns the backing field and bypasses the setter, so construction neither saves
            // settings nor raises events.
            selectedLifecycle = DittoSettings.StatsLifecycle;
        }

        /// <summary>
        /// Input is bytes per second; thresholds are decimal and Kbps/Mbps count bits: 0 gives
        /// "0.00 Kbps", 500 gives "500.00 Bps", 2,500,000 gives "20.00 Mbps". "N2" uses the current
        /// culture's separators.
        /// </summary>
        string FormatBitrate(double rate)
        {
            if (rate == 0)
                return "0.00 Kbps";
            else if (rate < 1000)
                return rate.ToString("N2") + " Bps";
            else if (rate < 1000000)
                return (rate * 8 / 1000).ToString("N2") + " Kbps";
            else
                return (rate * 8 / 1000000).ToString("N2") + " Mbps";
        }

        string FormatFrameRate(double rate)
        {
            return rate.ToString("N2");
        }

        string FormatLatency(long latency)
        {
            // Negative values are clamped to 0 before the unsigned overload runs, so -5 formats as
            // "0 µs".
            return FormatLatency((ulong) (latency < 0 ? 0 : latency));
        }

        string FormatLatency(ulong latency)
        {
            // The input counts microseconds, and the larger units truncate by integer division:
            // 999 gives "999 µs", 1,999 gives "1 ms" and 2,500,000 gives "2 s".
            if (latency < 1000)
                return string.Format("{0} µs", latency);
            else if (latency < 1000 * 1000)
                return string.Format("{0} ms", latency / 1000);
            else
                return string.Format("{0} s", latency / (1000 * 1000));
        }

        string FormatNumber(ulong number)
        {
            // N0 adds culture-specific group separators and no decimals, so 1234567 gives
            // "1,234,567" in an English culture.
            return number.ToString("N0");
        }
        #endregion

        #region Notifications
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// These strings must match the property names exactly. A misspelled name raises an event
        /// that no binding listens for.
        /// </summary>
        void NotifyLocalChanged()
        {
            NotifyPropertyChanged("ConvertLatency");
            NotifyPropertyChanged("EncodeLatency");
            NotifyPropertyChanged("EncryptLatency");
            NotifyPropertyChanged("GrabLatency");
            NotifyPropertyChanged("GrabEncodeLatency");
            NotifyPropertyChanged("GrabTransmitLatency");
            NotifyPropertyChanged("QueueLatency");
            NotifyPropertyChanged("ScaleLatency");
            NotifyPropertyChanged("TransmitLatency");
            NotifyPropertyChanged("TXRate");
            NotifyPropertyChanged("TXFrames");
            NotifyPropertyChanged("EncodesRate");
            NotifyPropertyChanged("EnqueuesRate");
            NotifyPropertyChanged("DequeuesRate");
            NotifyPropertyChanged("LocalTransitLatency");
        }

        void NotifyRemoteChanged()
        {
            NotifyPropertyChanged("DecryptLatency");
            NotifyPropertyChanged("AnnounceLatency");
            NotifyPropertyChanged("DecodeLatency");
            NotifyPropertyChanged("DecryptAnnounceLatency");
            NotifyPropertyChanged("DecryptDecodeLatency");
            NotifyPropertyChanged("RXRate");
            NotifyPropertyChanged("RXFrames");
            NotifyPropertyChanged("AnnounceRate");
            NotifyPropertyChanged("DecodeRate");
            NotifyPropertyChanged("RemoteTransitLatency");
        }

        private void NotifyTimelineChanged()
        {
            NotifyPropertyChanged("TimelineFrameNumberFormatted");
            NotifyPropertyChanged("TimelineLatencyFormatted");
            NotifyPropertyChanged("TimelineMaxLatencyFormatted");
        }

        void NotifyPropertyChanged(string property)
        {
            // When no handler is attached the event is skipped instead of being invoked on null.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }
        #endregion
    }
}
