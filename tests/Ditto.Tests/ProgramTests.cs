using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using DittoNative;
using Xunit;
using Zaltefen;
using ZaltefenWPFObjects;

namespace Ditto.Tests
{
    /// <summary>
    /// The program's own classes that run without WPF: settings, config values, the stats view
    /// model and the audio-driver version check.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// Each test gets a fresh data folder. SettingsLoaded is cleared so the next LoadSettings
        /// reads the file instead of keeping what an earlier test loaded. The returned path is the
        /// Ditto subfolder, where Settings.txt lives.
        /// </summary>
        static string NewDataFolder()
        {
            string folder = Recorder.NewDataFolder();
            ZaltefenWindowsEnvironment.AppName = "Ditto";
            ZaltefenSettings.SettingsLoaded = false;
            return Path.Combine(folder, "Ditto");
        }

        [Fact]
        public void SavedSettingsAreReadBack()
        {
            NewDataFolder();
            DittoSettings.AnnotationStrokeColor = System.Drawing.Color.FromArgb(255, 1, 2, 3);
            DittoSettings.StatsLifecycle = "Decoded";
            DittoSettings.AdvancedLogging = LogLevel.V;
            Assert.True(DittoSettings.SaveSettings());

            DittoSettings.AnnotationStrokeColor = System.Drawing.Color.White;
            DittoSettings.StatsLifecycle = "Encoded";
            // Cleared again so LoadSettings reads back what SaveSettings wrote rather than keeping
            // the values just assigned.
            ZaltefenSettings.SettingsLoaded = false;
            DittoSettings.LoadSettings();

            Assert.Equal(System.Drawing.Color.FromArgb(255, 1, 2, 3).ToArgb(), DittoSettings.AnnotationStrokeColor.ToArgb());
            Assert.Equal("Decoded", DittoSettings.StatsLifecycle);
            Assert.Equal(LogLevel.V, DittoSettings.AdvancedLogging);
        }

        [Fact]
        public void AnUnparsableColourSettingLeavesTheSettingsUnloaded()
        {
            string folder = NewDataFolder();
            Directory.CreateDirectory(folder);
            // "red" counts as unparsable here. The test expects the whole load to stay failed and
            // the colour already in memory to be kept.
            File.WriteAllLines(Path.Combine(folder, "Settings.txt"), new[] { "AnnotationStrokeColor=red" });
            DittoSettings.AnnotationStrokeColor = System.Drawing.Color.Red;

            DittoSettings.LoadSettings();

            Assert.False(ZaltefenSettings.SettingsLoaded);
            Assert.Equal(System.Drawing.Color.Red.ToArgb(), DittoSettings.AnnotationStrokeColor.ToArgb());
        }

        [Fact]
        public void SavedPasswordsArePerDeviceAndAnEmptyOneForgetsIt()
        {
            NewDataFolder();
            using var r = new Recorder();
            var endpoints = r.JoinSampleRoom();
            SQMDNSService tv = endpoints.Find(e => e.Name == "Demo TV");
            SQMDNSService projector = endpoints.Find(e => e.Name == "Demo Projector");

            DittoSettings.SetSavedPasswordForDevice("4321", projector);
            Assert.Equal("4321", DittoSettings.GetSavedPasswordForDevice(projector));
            Assert.Null(DittoSettings.GetSavedPasswordForDevice(tv));
            Assert.Null(DittoSettings.GetSavedPasswordForDevice(null));

            // An empty password removes the saved one rather than storing an empty string.
            DittoSettings.SetSavedPasswordForDevice("", projector);
            Assert.Null(DittoSettings.GetSavedPasswordForDevice(projector));
        }

        [Fact]
        public void ConfigValuesAreParsedAndMissingOrUnparsableOnesTakeTheirDefaults()
        {
            Assert.Equal("api.test.example", DittoConfigSettings.ApiServer);
            Assert.Equal(8443, DittoConfigSettings.ApiServerPort);
            Assert.True(DittoConfigSettings.ApiUseHttps);
            Assert.True(DittoConfigSettings.EnableFullDittoAPILogging);
            Assert.False(DittoConfigSettings.ShowStatsWindow);
            Assert.Null(DittoConfigSettings.HelpEmailOverride);
        }

        [Fact]
        public void StatsFiguresAreFormattedFromTheLocalAndRemoteReports()
        {
            // The invariant culture fixes the decimal point so the formatted strings compare
            // exactly.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            NewDataFolder();
            var model = new StatsCaptureViewModel();
            var changed = new System.Collections.Generic.List<string>();
            model.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);

            model.LocalReport = new StatsReport
            {
                PTPTravelTime = -5,
                Nodes = new[] { new StatsReportNode { SendBytesPerSecond = 2500000, GrabScreenLatency = 1999, SendFramesPerSecond = 30 } },
            };
            model.RemoteReport = new StatsReport { Nodes = new StatsReportNode[0] };

            // 2,500,000 bytes per second × 8 = 20,000,000 bits per second, shown as 20.00 Mbps.
            Assert.Equal("20.00 Mbps", model.TXRate);
            // 1999 gives "1 ms", so the figure is truncated, not rounded.
            Assert.Equal("1 ms", model.GrabLatency);
            Assert.Equal("30.00", model.TXFrames);
            // The negative PTP travel time of -5 shows as 0 µs.
            Assert.Equal("0 µs", model.LocalTransitLatency);
            // A remote report with no nodes gives a zero rate rather than an error.
            Assert.Equal("0.00 Kbps", model.RXRate);
            Assert.Contains("TXRate", changed);
            Assert.Contains("RXRate", changed);
        }

        [Fact]
        public void DriverVersionsCompareByNumberNotText()
        {
            Assert.True(ZaltefenVADInstallCheck.CompareDriverVersion("1.0.10.0", "1.0.9.0") > 0);
            Assert.Equal(0, ZaltefenVADInstallCheck.CompareDriverVersion("1.0.0.0", "1.0.0.0"));
            // An empty version throws rather than comparing as the lowest.
            Assert.Throws<ArgumentException>(() => ZaltefenVADInstallCheck.CompareDriverVersion("", "1.0"));
        }
    }
}
