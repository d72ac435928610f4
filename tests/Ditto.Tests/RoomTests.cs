/*
 * Checks room joining against the sample room "demo42", whose receivers are "Demo Projector",
 * "Demo TV" and "Lobby Display". The query to Lobby Display fails; the projector has a PIN. Each
 * test builds its own `Recorder` and reads results from the callbacks it records and from
 * `DittoNative` getters.
 */
using System.IO;
using System.Linq;
using System.Text;
using DittoNative;
using Xunit;
using Zaltefen;

namespace Ditto.Tests
{
    /// <summary>
    /// Joining a room, its receivers, sharing to them and their passwords, through DittoNative as
    /// MainWindow drives it.
    /// </summary>
    public class RoomTests
    {
        /// <summary>
        /// Expects the config success first and then two verified devices. Because `WaitFor` skips
        /// over earlier calls, this order matters.
        /// </summary>
        [Fact]
        public void JoiningARoomListsItsReceiversWithItsHelpAndBranding()
        {
            using var r = new Recorder();
            r.Native.GetConfigWithRoomCode("demo42");

            r.WaitFor(nameof(r.DTNativeConfigRetrievalSucceeded));
            var first = (SQMDNSService)r.WaitFor(nameof(r.DTNativeHasVerifiedDevice))[0];
            var second = (SQMDNSService)r.WaitFor(nameof(r.DTNativeHasVerifiedDevice))[0];
            // The flag is false because two of the three queries succeed; it reports only whether
            // all of them failed.
            Assert.False((bool)r.WaitFor(nameof(r.DTNativeFinishedQueriesCallback))[0]);

            var endpoints = r.Native.GetEndpointsList();
            Assert.Equal(new[] { "Demo Projector", "Demo TV", "Lobby Display" }, endpoints.Select(e => e.Name).OrderBy(n => n));
            // Verified-device callbacks hand out the very objects held in the endpoint list, not
            // copies.
            Assert.Contains(endpoints, e => ReferenceEquals(e, first));
            Assert.Contains(endpoints, e => ReferenceEquals(e, second));
            Assert.True(endpoints.Single(e => e.Name == "Lobby Display").SSPQueryFailed);
            // True because Lobby Display's query failed, even though the room config lists it.
            Assert.True(r.Native.IsOneOrMoreReceiversNotFound());
            Assert.Equal("Demo Room", r.Native.GetRoomName());
            Assert.Equal("help@example.com", r.Native.GetHelpDeskEmail());
            Assert.Equal("https://example.com/help", r.Native.GetHelpDeskURL());
            Assert.Equal("Demo Company", r.Native.GetBranding().BrandName);
            Assert.Equal("Demo Company", r.Native.GetCustomizationCompanyDisplayName());
            Assert.Equal(0.5, r.Native.GetCustomizationBrandingBackgroundColorOffset());
            var projector = endpoints.Single(e => e.Name == "Demo Projector");
            Assert.True(projector.HasPin);
            Assert.Equal(SQMDNSServiceDeviceType.SQMDNSServiceDeviceTypePC, projector.DeviceType);
        }

        /// <summary>
        /// A missing room reports the HTTP status, starts no receiver queries and leaves the
        /// endpoint list empty.
        /// </summary>
        [Fact]
        public void AnUnknownRoomCodeFailsWith404()
        {
            using var r = new Recorder();
            r.Native.GetConfigWithRoomCode("nosuch");

            Assert.Equal(404, r.WaitFor(nameof(r.DTNativeConfigRetrievalFailed))[0]);
            Assert.False(r.Saw(nameof(r.DTNativeQueryDidFail)));
            Assert.Empty(r.Native.GetEndpointsList());
        }

        [Fact]
        public void ConfigJsonBytesJoinTheirRoomAndUnreadableBytesAreRefused()
        {
            using var r = new Recorder();
            // The bundled JSON file for the sample room, read from a `Rooms` folder beside the
            // DittoNative assembly.
            string sample = Path.Combine(Path.GetDirectoryName(typeof(DittoNative.DittoNative).Assembly.Location), "Rooms", "DEMO42.json");

            // Both malformed JSON and valid JSON without receivers return false.
            Assert.False(r.Native.ParseConfigInfo(Encoding.UTF8.GetBytes("{ not json")));
            Assert.False(r.Native.ParseConfigInfo(Encoding.UTF8.GetBytes("{ \"roomName\": \"No receivers\" }")));
            Assert.True(r.Native.ParseConfigInfo(File.ReadAllBytes(sample)));
            // Raw config bytes lead to receiver verification just as a room code does.
            r.WaitFor(nameof(r.DTNativeHasVerifiedDevice));
            Assert.Equal("Demo Room", r.Native.GetRoomName());
            Assert.Equal("+1 555 0100", r.Native.GetHelpDeskPhone());
        }

        [Fact]
        public void SharingConnectsOnlyTheChosenReceiversAndStopsOnDisconnect()
        {
            using var r = new Recorder();
            var endpoints = r.JoinSampleRoom();
            var tv = endpoints.Single(e => e.Name == "Demo TV");
            var projector = endpoints.Single(e => e.Name == "Demo Projector");

            var lobby = endpoints.Single(e => e.Name == "Lobby Display");
            // All receivers are marked first and then the projector is unmarked, leaving TV and
            // Lobby. Lobby's failed query keeps it unconnected, so only TV connects and the count
            // is 1.
            r.Native.SetAllDevicesToSpecificConnect(true);
            r.Native.SetDeviceToSpecificConnect(projector, false);
            Assert.False(projector.specificConnect);
            r.Native.ConnectToSpecificDevices();

            Assert.Same(tv, r.WaitFor(nameof(r.DTNativeDidConnectCallback))[0]);
            Assert.False(lobby.isConnected || lobby.isConnecting);
            Assert.True(tv.isConnected);
            Assert.False(projector.isConnected || projector.isConnecting);
            Assert.Equal(1, r.Native.GetConnectedDeviceCount());
            // Consumes status changes one by one until Mirroring arrives; if it never does,
            // `WaitFor` fails after 5 s.
            while (!WinDTSenderStatus.WinDTSenderStatusMirroring.Equals(r.WaitFor(nameof(r.DTNativeStatusChangedCallback))[0])) { }

            r.Native.DisconnectFromAllDevices();
            Assert.Same(tv, r.WaitFor(nameof(r.DTNativeDidDisconnectCallback))[0]);
            Assert.False(r.Native.IsAnyDeviceConnected());
        }

        [Fact]
        public void RejoiningARoomSharesToTheChosenReceiverAlone()
        {
            using var r = new Recorder();
            // The room is joined twice to check that a second join leaves a list that still
            // connects only the chosen receiver.
            r.JoinSampleRoom();
            var endpoints = r.JoinSampleRoom();
            var tv = endpoints.Single(e => e.Name == "Demo TV");
            // Every receiver is set explicitly, true for TV alone, rather than starting from
            // `SetAllDevicesToSpecificConnect`.
            foreach (var endpoint in endpoints) r.Native.SetDeviceToSpecificConnect(endpoint, endpoint == tv);
            r.Native.ConnectToSpecificDevices();

            Assert.Same(tv, r.WaitFor(nameof(r.DTNativeDidConnectCallback))[0]);
            Assert.True(tv.isConnected);
            // No PIN prompt, since the projector, the receiver with a PIN, was not chosen.
            Assert.False(r.Saw(nameof(r.DTNativeWantsPasswordCallback)));
        }

        [Fact]
        public void AReceiverWithAPinAsksForItAgainUntilItIsRight()
        {
            using var r = new Recorder();
            var projector = r.JoinSampleRoom().Single(e => e.Name == "Demo Projector");
            r.Native.SetAllDevicesToSpecificConnect(false);
            // Sets the field directly on the endpoint object, and `ConnectToSpecificDevices`
            // honours it.
            projector.specificConnect = true;
            r.Native.ConnectToSpecificDevices();

            Assert.Same(projector, r.WaitFor(nameof(r.DTNativeWantsPasswordCallback))[0]);
            r.Native.SetPasswordForDevice("0000", projector);
            // A wrong PIN brings another prompt for the same receiver and no connection.
            Assert.Same(projector, r.WaitFor(nameof(r.DTNativeWantsPasswordCallback))[0]);
            Assert.False(projector.isConnected);

            r.Native.SetPasswordForDevice("4321", projector);
            Assert.Same(projector, r.WaitFor(nameof(r.DTNativeDidConnectCallback))[0]);
            Assert.True(projector.isConnected);
        }

        /// <summary>
        /// No `using`, because the Recorder is disposed, restarted on the same folder and disposed
        /// again.
        /// </summary>
        [Fact]
        public void RecentRoomCodesAreKeptNewestFirstAcrossARestartUntilCleared()
        {
            var r = new Recorder();
            r.JoinSampleRoom();
            // The failed code is not added to the recents, so only the joined room remains.
            r.Native.GetConfigWithRoomCode("nosuch");
            r.WaitFor(nameof(r.DTNativeConfigRetrievalFailed));
            r.Dispose();

            r.Start();
            var recents = r.Native.GetRecentRoomCodes();
            Assert.Single(recents);
            // Stored under "rc" upper-cased, as DEMO42, even though it was joined as "demo42".
            Assert.Equal("DEMO42", recents[0]["rc"]);
            Assert.Equal("Demo Room", recents[0]["rn"]);

            r.Native.ClearRecentRoomCodes();
            Assert.Empty(r.Native.GetRecentRoomCodes());
            r.Dispose();
        }
    }
}
