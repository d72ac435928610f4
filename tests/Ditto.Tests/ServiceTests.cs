/*
 * Tests persistence and services of `DittoNative`: key-value stores across a restart, the
 * usage-data notification and its stored answer, and logging through the static `Logger` into
 * `Ditto.log` under `OutputFolder`.
 */
using System.IO;
using Xunit;
using Zaltefen;

namespace Ditto.Tests
{
    /// <summary>
    /// The key-value store, notifications and usage data, API settings and the log.
    /// </summary>
    public class ServiceTests
    {
        [Fact]
        public void KeyValueStoreKeepsValuesPerStoreAcrossARestart()
        {
            var r = new Recorder();
            // The third argument chooses the store. A value written with true is read back only
            // with true; read with false, it is null.
            r.Native.SetValueInKVStore("MainWindowPosition", "10,20,300,400", true, false);
            // Written with the fourth argument true, this value is still readable after the
            // restart.
            r.Native.SetValueInKVStore("Deferred", "later", false, true);
            r.Native.SetValueInKVStore("Gone", "soon", false, false);
            r.Native.ClearValueInKVStore("Gone", false);
            r.Dispose();

            r.Start();
            Assert.Equal("10,20,300,400", r.Native.GetValueFromSQKVStore("MainWindowPosition", true));
            Assert.Null(r.Native.GetValueFromSQKVStore("MainWindowPosition", false));
            Assert.Equal("later", r.Native.GetValueFromSQKVStore("Deferred", false));
            Assert.Null(r.Native.GetValueFromSQKVStore("Gone", false));
            r.Dispose();
        }

        [Fact]
        public void UsageDataNotificationAnswerComesBackAndIsKept()
        {
            using var r = new Recorder();
            Assert.False(r.Native.GetIsOverridingLogCollectionDataUsage());
            r.Native.ActivateLogCollectionNotification();
            var shown = r.WaitFor(nameof(r.DTNativeShowNotificationCallback));

            // `shown[2]` is the notification's tag; answering 1 reports true and records the
            // answer.
            r.Native.SetResponseForNotification((int)shown[2], 1);
            Assert.True((bool)r.WaitFor(nameof(r.DTNativeDidReceiveNotificationResponseCallback))[0]);
            Assert.True(r.Native.GetLogCollectionResponse());

            // A second answer with 0 produces no callback, and the stored answer stays true.
            r.Native.SetResponseForNotification((int)shown[2], 0);
            Assert.False(r.Saw(nameof(r.DTNativeDidReceiveNotificationResponseCallback)));
            Assert.True(r.Native.GetLogCollectionResponse());
        }

        [Fact]
        public void ApiSettingsGoToTheLogAndTheLevelFiltersIt()
        {
            using var r = new Recorder();
            r.Native.SetAPIHostAndPort("api.example.test", 8443);
            r.Native.SetAPIUseHttps(false);
            // At level W, the info line is dropped and the error line is kept. The level is reset
            // to V afterwards because `Logger` is static and would otherwise filter the logs of
            // later tests.
            Logger.SetLoggingLevel(LogLevel.W);
            Logger.I("Test", "info line dropped");
            Logger.E("Test", "error line kept");
            Logger.SetLoggingLevel(LogLevel.V);

            string log = File.ReadAllText(Path.Combine(r.OutputFolder, "Ditto.log"));
            Assert.Contains("api.example.test:8443", log);
            Assert.Contains("uses https: False", log);
            Assert.Contains("error line kept", log);
            Assert.DoesNotContain("info line dropped", log);
        }
    }
}
