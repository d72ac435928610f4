/*
 * Tests what gets shared: the display list, a lost application window, YouTube playback with its
 * recents and position updates, and stats capture. Apart from the display test, each test joins
 * the sample room and connects only to "Demo TV", then watches the recorded callbacks.
 */
using System;
using System.IO;
using System.Linq;
using DittoNative;
using Xunit;
using Zaltefen;

namespace Ditto.Tests
{
    /// <summary>
    /// What is shared: displays, application windows and YouTube media, and the stats, through
    /// DittoNative as MainWindow drives it.
    /// </summary>
    public class SourceTests
    {
        [Fact]
        public void DisplaysAreListedWithTheirIndexAndResolution()
        {
            var displays = APDisplayItems.GetDisplays();
            Assert.NotEmpty(displays);
            // Display indexes must run 0, 1, 2, … in list order, with no gaps.
            Assert.Equal(Enumerable.Range(0, displays.Count), displays.Select(d => d.DisplayIndex));
            Assert.All(displays, d => Assert.True(d.ResolutionWidth > 0 && d.ResolutionHeight > 0));
        }

        [Fact]
        public void ASharedWindowThatIsGoneIsReportedAsLostContent()
        {
            using var r = new Recorder();
            Assert.NotNull(APDisplayItems.GetApplications(false));
            r.JoinSampleRoom();
            // The id passed is expected to name no open window, so after connecting, the sender
            // reports lost content with a non-empty message.
            r.Native.SetSelectedApplication(0x7fff0001, true);
            r.Native.SetAllDevicesToSpecificConnect(false);
            r.Native.SetDeviceToSpecificConnect(r.Native.GetEndpointsList().Single(e => e.Name == "Demo TV"), true);
            r.Native.ConnectToSpecificDevices();
            r.WaitFor(nameof(r.DTNativeDidConnectCallback));

            Assert.NotEmpty((string)r.WaitFor(nameof(r.DTNativeLostContentCallback))[0]);
        }

        [Fact]
        public void AYouTubeLinkIsResolvedRememberedAndPlayedToItsEnd()
        {
            using var r = new Recorder();
            var endpoints = r.JoinSampleRoom();
            r.Native.SetAllDevicesToSpecificConnect(false);
            r.Native.SetDeviceToSpecificConnect(endpoints.Single(e => e.Name == "Demo TV"), true);
            // Checked after choosing TV, since support depends on the chosen receivers.
            Assert.True(r.Native.DoReceiversSupportYouTubePlayback());

            // True means resolution started; the result comes later through the callback.
            Assert.True(r.Native.ResolveYouTubeLink("https://youtu.be/dQw4w9WgXcQ?t=5"));
            Assert.Equal(DTYouTubeMediaError.DTYouTubeMediaErrorNone, r.WaitFor(nameof(r.DTNativeFinishedResolvingYouTubeLinkCallback))[0]);
            Assert.True(r.Native.GetIsMediaOnly());
            Assert.Equal("dQw4w9WgXcQ", r.Native.GetYouTubeLinkTitle());
            Assert.Contains("dQw4w9WgXcQ", r.Native.GetYouTubeLinkThumbnailUrl());
            double duration = r.Native.GetYouTubeLinkDuration();
            Assert.True(duration > 0);
            // The link is stored exactly as given, query string included.
            Assert.Equal("https://youtu.be/dQw4w9WgXcQ?t=5", r.Native.GetRecentYouTubeLinks()[0]["url"]);

            r.Native.ConnectToSpecificDevices();
            // Index 0 is the rate: 1.0 once playing starts, then 0.0 after `SetMediaRate(0)`.
            Assert.Equal(1.0, r.WaitFor(nameof(r.DTNativeMediaUpdatedCallback))[0]);
            r.Native.SetMediaRate(0);
            Assert.Equal(0.0, r.WaitFor(nameof(r.DTNativeMediaUpdatedCallback))[0]);

            // A position 60 s past the end is clamped, so index 2 of the next update equals the
            // duration, and playback then reports it has finished.
            r.Native.SetMediaPosition(duration + 60);
            Assert.Equal(duration, r.WaitFor(nameof(r.DTNativeMediaUpdatedCallback))[2]);
            r.WaitFor(nameof(r.DTNativeMediaFinishedPlayingCallback));

            r.Native.ClearRecentYouTubeLinks();
            Assert.Empty(r.Native.GetRecentYouTubeLinks());
        }

        [Fact]
        public void StatsArriveWhileSharingAndACaptureAnswersWithItsId()
        {
            using var r = new Recorder();
            r.Native.StartStatsCapture();
            r.Native.StopStatsCapture();
            // Stopping a capture with nothing being shared answers with an empty id.
            Assert.Equal("", r.WaitFor(nameof(r.DTNativeHasStatsCaptureUUID))[0]);

            r.JoinSampleRoom();
            r.Native.SetAllDevicesToSpecificConnect(false);
            r.Native.SetDeviceToSpecificConnect(r.Native.GetEndpointsList().Single(e => e.Name == "Demo TV"), true);
            r.Native.StartStatsCapture();
            r.Native.ConnectToSpecificDevices();
            // Two reports arrive, the local one first and then TV's, each holding a single node.
            var local = (StatsReport)r.WaitFor(nameof(r.DTNativeHasStatsCaptureReport))[0];
            var remote = (StatsReport)r.WaitFor(nameof(r.DTNativeHasStatsCaptureReport))[0];
            Assert.Equal("Local", local.Nodes.Single().Label);
            Assert.Equal("Demo TV", remote.Nodes.Single().Label);
            Assert.True(local.LocalTimeSeconds > 0);
            Assert.Equal(2, local.Nodes[0].FrameLifetimeSnapshot.Length);
            Assert.True(local.Nodes[0].FrameLifetimeSnapshotIndex > 0);

            r.Native.StopStatsCapture();
            string uuid = (string)r.WaitFor(nameof(r.DTNativeHasStatsCaptureUUID))[0];
            // The returned id names the saved capture file, `StatsCapture-<id>.json`, in
            // `OutputFolder`.
            Assert.True(File.Exists(Path.Combine(r.OutputFolder, "StatsCapture-" + uuid + ".json")));
        }
    }
}
