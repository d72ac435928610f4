using System;
using System.IO;
using System.Linq;
using DittoNative;
using Xunit;
using Zaltefen;

namespace Ditto.Tests
{
    /// <summary>
    /// What is shared: displays, application windows, YouTube media, stats, annotations and the
    /// virtual audio device, through DittoNative as MainWindow drives it.
    /// </summary>
    public class SourceTests
    {
        [Fact]
        public void DisplaysAreListedAndOnlyAnExistingOneCanBeSelected()
        {
            using var r = new Recorder();
            var displays = APDisplayItems.GetDisplays();
            Assert.NotEmpty(displays);
            Assert.Equal(Enumerable.Range(0, displays.Count), displays.Select(d => d.DisplayIndex));
            Assert.All(displays, d => Assert.True(d.ResolutionWidth > 0 && d.ResolutionHeight > 0));

            Assert.True(r.Native.SetSelectedDisplay(0, true));
            Assert.False(r.Native.SetSelectedDisplay(displays.Count, true));
            Assert.False(r.Native.SetSelectedDisplay(-1, true));
        }

        [Fact]
        public void ASharedWindowThatIsGoneIsReportedAsLostContent()
        {
            using var r = new Recorder();
            Assert.NotNull(APDisplayItems.GetApplications(false));
            r.JoinSampleRoom();
            r.Native.SetSelectedApplication(0x7fff0001, true);
            r.Native.SetAllDevicesToSpecificConnect(false);
            r.Native.SetDeviceToSpecificConnect(r.Native.GetEndpointsList().Single(e => e.Name == "Demo TV"), true);
            r.Native.ConnectToSpecificDevices();
            r.WaitFor(nameof(r.DTNativeDidConnectCallback));

            Assert.NotEmpty((string)r.WaitFor(nameof(r.DTNativeLostContentCallback))[0]);
        }

        [Fact]
        public void ExtendedDesktopWithoutItsDriverFailsToStart()
        {
            using var r = new Recorder();
            Assert.False(r.Native.DoesSQExtFramebufferDriverExist());
            r.JoinSampleRoom();
            r.Native.SetExtendedDesktop();
            r.Native.SetAllDevicesToSpecificConnect(false);
            r.Native.SetDeviceToSpecificConnect(r.Native.GetEndpointsList().Single(e => e.Name == "Demo TV"), true);
            r.Native.ConnectToSpecificDevices();

            Assert.Equal("Failed to start extended display driver.", r.WaitFor(nameof(r.DTNativeLostContentCallback))[0]);
        }

        [Fact]
        public void AYouTubeLinkIsResolvedRememberedAndPlayedToItsEnd()
        {
            using var r = new Recorder();
            var endpoints = r.JoinSampleRoom();
            r.Native.SetAllDevicesToSpecificConnect(false);
            r.Native.SetDeviceToSpecificConnect(endpoints.Single(e => e.Name == "Demo TV"), true);
            Assert.True(r.Native.DoReceiversSupportYouTubePlayback());

            Assert.True(r.Native.ResolveYouTubeLink("https://youtu.be/dQw4w9WgXcQ?t=5"));
            Assert.Equal(DTYouTubeMediaError.DTYouTubeMediaErrorNone, r.WaitFor(nameof(r.DTNativeFinishedResolvingYouTubeLinkCallback))[0]);
            Assert.True(r.Native.GetIsMediaOnly());
            Assert.Equal("dQw4w9WgXcQ", r.Native.GetYouTubeLinkTitle());
            Assert.Contains("dQw4w9WgXcQ", r.Native.GetYouTubeLinkThumbnailUrl());
            double duration = r.Native.GetYouTubeLinkDuration();
            Assert.True(duration > 0);
            Assert.Equal("https://youtu.be/dQw4w9WgXcQ?t=5", r.Native.GetRecentYouTubeLinks()[0]["url"]);

            r.Native.ConnectToSpecificDevices();
            Assert.Equal(1.0, r.WaitFor(nameof(r.DTNativeMediaUpdatedCallback))[0]);
            r.Native.SetMediaRate(0);
            Assert.Equal(0.0, r.WaitFor(nameof(r.DTNativeMediaUpdatedCallback))[0]);

            r.Native.SetMediaPosition(duration + 60);
            Assert.Equal(duration, r.WaitFor(nameof(r.DTNativeMediaUpdatedCallback))[2]);
            r.WaitFor(nameof(r.DTNativeMediaFinishedPlayingCallback));

            r.Native.ClearRecentYouTubeLinks();
            Assert.Empty(r.Native.GetRecentYouTubeLinks());
        }

        [Fact]
        public void ALinkThatIsNotYouTubeIsRefusedWithItsReason()
        {
            using var r = new Recorder();
            Assert.False(r.Native.ResolveYouTubeLink("https://example.com/watch?v=dQw4w9WgXcQ"));
            Assert.Equal(DTYouTubeMediaError.DTYouTubeMediaErrorInvalidLink, r.Native.GetYouTubeLinkHandlerStatus());
            Assert.False(r.Native.GetIsMediaOnly());
            Assert.Empty(r.Native.GetRecentYouTubeLinks());
            Assert.NotEmpty(r.Native.DTMediaErrorString((int)DTYouTubeMediaError.DTYouTubeMediaErrorInvalidLink));
        }

        [Fact]
        public void ReceiversThatCantPlayYouTubeReportAMediaError()
        {
            using var r = new Recorder();
            var projector = r.JoinSampleRoom().Single(e => e.Name == "Demo Projector");
            r.Native.SetAllDevicesToSpecificConnect(false);
            r.Native.SetDeviceToSpecificConnect(projector, true);
            Assert.False(r.Native.DoReceiversSupportYouTubePlayback());
            Assert.True(r.Native.ResolveYouTubeLink("https://www.youtube.com/watch?v=dQw4w9WgXcQ"));

            r.Native.ConnectToSpecificDevices();
            r.Native.SetPasswordForDevice("4321", projector);
            r.WaitFor(nameof(r.DTNativeDidConnectCallback));
            Assert.Equal(DTYouTubeMediaError.DTYouTubeMediaErrorReceiverUnsupported, r.WaitFor(nameof(r.DTNativeMediaHasErrorCallback))[0]);
        }

        [Fact]
        public void StatsArriveWhileSharingAndACaptureAnswersWithItsId()
        {
            using var r = new Recorder();
            r.Native.StartStatsCapture();
            r.Native.StopStatsCapture();
            Assert.Equal("", r.WaitFor(nameof(r.DTNativeHasStatsCaptureUUID))[0]);

            r.JoinSampleRoom();
            r.Native.SetAllDevicesToSpecificConnect(false);
            r.Native.SetDeviceToSpecificConnect(r.Native.GetEndpointsList().Single(e => e.Name == "Demo TV"), true);
            r.Native.StartStatsCapture();
            r.Native.ConnectToSpecificDevices();
            var local = (StatsReport)r.WaitFor(nameof(r.DTNativeHasStatsCaptureReport))[0];
            var remote = (StatsReport)r.WaitFor(nameof(r.DTNativeHasStatsCaptureReport))[0];
            Assert.Equal("Local", local.Nodes.Single().Label);
            Assert.Equal("Demo TV", remote.Nodes.Single().Label);
            Assert.True(local.LocalTimeSeconds > 0);
            Assert.Equal(2, local.Nodes[0].FrameLifetimeSnapshot.Length);
            Assert.True(local.Nodes[0].FrameLifetimeSnapshotIndex > 0);

            r.Native.StopStatsCapture();
            string uuid = (string)r.WaitFor(nameof(r.DTNativeHasStatsCaptureUUID))[0];
            Assert.True(File.Exists(Path.Combine(r.OutputFolder, "StatsCapture-" + uuid + ".json")));
        }

        [Fact]
        public void AnAnnotationOverlayEscapesWhenTheSharedSourceChanges()
        {
            using var r = new Recorder();
            r.Native.SetSelectedDisplay(0, true);
            r.Native.SetAnnotationTool(1);
            r.Native.SetAnnotationStrokeColor("#FF00FF00");
            r.Native.SetSelectedApplication(0x7fff0001, true);
            r.WaitFor(nameof(r.DTNativeAnnotationWindowDidEscape));

            r.Native.SetAnnotationTool(0);
            r.Native.SetSelectedDisplay(0, true);
            Assert.False(r.Saw(nameof(r.DTNativeAnnotationWindowDidEscape)));
        }

        [Fact]
        public void TheVirtualAudioDeviceFollowsTheInstallerRecord()
        {
            using var r = new Recorder();
            Assert.Null(r.Native.GetZaltefenVADDeviceId());
            string record = Path.Combine(r.DataFolder, "ZaltefenVAD", "device.id");
            Directory.CreateDirectory(Path.GetDirectoryName(record));
            File.WriteAllText(record, "VAD-1");
            r.WaitFor(nameof(r.DTNativeAudioZaltefenVADDeviceAddedCallback));
            Assert.Equal("VAD-1", r.Native.GetZaltefenVADDeviceId());

            File.Delete(record);
            r.WaitFor(nameof(r.DTNativeAudioZaltefenVADDeviceRemovedCallback));
            Assert.Null(r.Native.GetZaltefenVADDeviceId());
        }
    }
}
