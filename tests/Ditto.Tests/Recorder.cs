using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DittoNative;
using Xunit;
using Zaltefen;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ditto.Tests
{
    /// <summary>
    /// Implements both callback interfaces as MainWindow does and records each call, so a test can
    /// wait for what the native side reports. Each instance gets its own application data folder.
    /// </summary>
    public sealed class Recorder : IDittoNativeSenderCallback, IDittoNativeConfigCallback, IDisposable
    {
        /// <summary>
        /// Every callback received, in arrival order, never removed; guarded by locking the list
        /// itself.
        /// </summary>
        readonly List<(string Name, object[] Args)> calls = new List<(string, object[])>();
        /// <summary>
        /// Index of the first call not yet consumed by `WaitFor`; entries before it are never
        /// looked at again.
        /// </summary>
        int taken;

        public DittoNative.DittoNative Native { get; private set; }
        public string DataFolder { get; }

        /// <summary>
        /// Including the process id keeps two test processes from sharing or deleting each other's
        /// folders.
        /// </summary>
        static readonly string TestsRoot = Path.Combine(Path.GetTempPath(), "ditto-tests-" + Environment.ProcessId);

        static Recorder()
        {
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => Directory.Delete(TestsRoot, true);
        }

        /// <summary>A new, empty application data folder for the code under test.</summary>
        public static string NewDataFolder()
        {
            // A new GUID per call means each Recorder, and so each test, starts with no saved
            // state.
            string folder = Path.Combine(TestsRoot, Guid.NewGuid().ToString("N"));
            // Set before `Start` builds `DittoNative`, since the code under test reads this
            // variable to find its data folder; a later `NewDataFolder` call redirects every
            // instance in the process.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
            return folder;
        }

        public Recorder()
        {
            DataFolder = NewDataFolder();
            Start();
        }

        /// <summary>
        /// Can be called again after `Dispose` to simulate a restart: a new `DittoNative` is built
        /// over the same `DataFolder`, while `calls` and `taken` carry over.
        /// </summary>
        public void Start()
        {
            // Both callbacks are registered before `Setup`, so nothing reported during setup is
            // missed.
            Native = new DittoNative.DittoNative();
            Native.SetNativeSenderCallback(this);
            Native.SetNativeConfigCallback(this);
            Native.Setup(false, true);
        }

        /// <summary>
        /// Where the code under test writes its log and stats captures, for example
        /// `&lt;DataFolder&gt;/Ditto/Ditto.log`.
        /// </summary>
        public string OutputFolder => Path.Combine(DataFolder, "Ditto");

        /// <summary>Joins the sample room, waits until its queries have finished and picks the first display.</summary>
        public List<SQMDNSService> JoinSampleRoom()
        {
            Native.GetConfigWithRoomCode("demo42");
            // Blocks until queries finish, so `GetEndpointsList` below already holds every
            // receiver of the room.
            WaitFor(nameof(DTNativeFinishedQueriesCallback));
            Native.SetSelectedDisplay(0, true);
            return Native.GetEndpointsList();
        }

        /// <summary>The next call of that name after the ones already taken; fails after 5 seconds.</summary>
        public object[] WaitFor(string name)
        {
            // The deadline is fixed once, so the 5 seconds bound the whole wait, however many
            // unrelated calls wake it.
            DateTime end = DateTime.UtcNow.AddSeconds(5);
            lock (calls)
            {
                while (true)
                {
                    // Only unconsumed calls are scanned; on a match, `taken` jumps past it, so any
                    // other-named calls between the old `taken` and the match are skipped for
                    // good. For example, with `[A, B]` unconsumed, `WaitFor("B")` also discards A.
                    for (int i = taken; i < calls.Count; i++)
                    {
                        if (calls[i].Name == name)
                        {
                            taken = i + 1;
                            return calls[i].Args;
                        }
                    }
                    TimeSpan left = end - DateTime.UtcNow;
                    // On timeout the message lists the names of all unconsumed calls, showing what
                    // arrived instead.
                    Assert.True(left > TimeSpan.Zero, "No " + name + " within 5 s; got: " + string.Join(", ", calls.Skip(taken).Select(c => c.Name)));
                    // Releases the lock until `Record` pulses or the time left runs out; the loop
                    // then rescans, since a pulse may be for another name.
                    Monitor.Wait(calls, left);
                }
            }
        }

        /// <summary>Whether a call of that name came, waiting a little for the worker to drain.</summary>
        public bool Saw(string name, int milliseconds = 300)
        {
            // Unlike `WaitFor` this sleeps a fixed time and then only looks, so it suits checking
            // that something did not happen, and it consumes nothing.
            Thread.Sleep(milliseconds);
            lock (calls) return calls.Skip(taken).Any(c => c.Name == name);
        }

        void Record(string name, params object[] args)
        {
            lock (calls)
            {
                calls.Add((name, args));
                // `PulseAll` wakes every waiting thread.
                Monitor.PulseAll(calls);
            }
        }

        public void Dispose()
        {
            // Only tears the native side down; the data folder and recorded calls remain for a
            // following `Start`.
            Native.Teardown();
        }

        /// <summary>
        /// Each callback stores its own name and its parameters in declared order, so tests read
        /// `WaitFor`'s result by position; for example, index 2 of
        /// `DTNativeShowNotificationCallback` is the tag.
        /// </summary>
        public void DTNativeDidConnectCallback(SQMDNSService device) => Record(nameof(DTNativeDidConnectCallback), device);
        public void DTNativeDidDisconnectCallback(SQMDNSService device) => Record(nameof(DTNativeDidDisconnectCallback), device);
        public void DTNativeDisplayErrorCallback(DTNativeErrorType errorType, SQMDNSService device) => Record(nameof(DTNativeDisplayErrorCallback), errorType, device);
        public void DTNativeLostContentCallback(string message) => Record(nameof(DTNativeLostContentCallback), message);
        public void DTNativeWantsPasswordCallback(SQMDNSService device) => Record(nameof(DTNativeWantsPasswordCallback), device);
        public void DTNativeHasNegotiationsError(string errorMessage) => Record(nameof(DTNativeHasNegotiationsError), errorMessage);
        public void DTNativeDidReceiveNotificationResponseCallback(bool notificationResponse) => Record(nameof(DTNativeDidReceiveNotificationResponseCallback), notificationResponse);
        public void DTNativeAnnotationWindowDidEscape() => Record(nameof(DTNativeAnnotationWindowDidEscape));
        public void DTNativeHasStatsCaptureReport(StatsReport report) => Record(nameof(DTNativeHasStatsCaptureReport), report);
        public void DTNativeHasStatsCaptureUUID(string uuid) => Record(nameof(DTNativeHasStatsCaptureUUID), uuid);
        public void DTNativeStatusChangedCallback(WinDTSenderStatus status) => Record(nameof(DTNativeStatusChangedCallback), status);
        public void DTNativeShowNotificationCallback(string title, string message, int tag) => Record(nameof(DTNativeShowNotificationCallback), title, message, tag);
        public void DTNativeAudioDeviceListChangedCallback() => Record(nameof(DTNativeAudioDeviceListChangedCallback));
        public void DTNativeAudioZaltefenVADDeviceAddedCallback() => Record(nameof(DTNativeAudioZaltefenVADDeviceAddedCallback));
        public void DTNativeAudioZaltefenVADDeviceRemovedCallback() => Record(nameof(DTNativeAudioZaltefenVADDeviceRemovedCallback));
        public void DTNativeMediaHasErrorCallback(DTYouTubeMediaError error) => Record(nameof(DTNativeMediaHasErrorCallback), error);
        public void DTNativeFinishedResolvingYouTubeLinkCallback(DTYouTubeMediaError error) => Record(nameof(DTNativeFinishedResolvingYouTubeLinkCallback), error);
        public void DTNativeMediaUpdatedCallback(double rate, double duration, double position) => Record(nameof(DTNativeMediaUpdatedCallback), rate, duration, position);
        public void DTNativeMediaFinishedPlayingCallback() => Record(nameof(DTNativeMediaFinishedPlayingCallback));
        public void DTNativeQueryDidFail(string address, WinDTSenderQueryConnectionType connectionType) => Record(nameof(DTNativeQueryDidFail), address, connectionType);
        public void DTNativeQueryDidSucceed(string address, WinDTSenderQueryConnectionType connectionType, string friendlyName) => Record(nameof(DTNativeQueryDidSucceed), address, connectionType, friendlyName);
        public void DTNativeFinishedQueriesCallback(bool allQueriesFailed) => Record(nameof(DTNativeFinishedQueriesCallback), allQueriesFailed);
        public void DTNativeConfigRetrievalFailed(int statusCode) => Record(nameof(DTNativeConfigRetrievalFailed), statusCode);
        public void DTNativeConfigRetrievalSucceeded() => Record(nameof(DTNativeConfigRetrievalSucceeded));
        public void DTNativeHasVerifiedDevice(SQMDNSService device) => Record(nameof(DTNativeHasVerifiedDevice), device);
    }
}
