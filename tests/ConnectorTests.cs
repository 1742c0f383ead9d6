/*
 * Runs each hardware connector through Start and Stop with a settings dictionary and checks its
 * status changes, its faults and the log file it writes. Create picks the connector class from the
 * device name and attaches handlers that copy every status and fault message into lists. Config
 * builds the settings, and WaitFor polls because RUNNING and STOPPED are reached asynchronously.
 * The tests share static state such as HardwareIntegrationBase.DeviceConnected and
 * IntegrationGemalto.WaitingDocuments, so the collection attribute keeps them from running in
 * parallel with other tests in that collection, and Dispose resets the flag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using HABusinessLogic;
using Xunit;

namespace HardwareAgentAdmin.Tests
{
    /// <summary>
    /// The connectors, started with the dictionary that ConnectorUC.DoStart builds, against the
    /// device stand-in, whose static state these tests share.
    /// </summary>
    [Collection("Device stand-in")]
    public class ConnectorTests : IDisposable
    {
        /// <summary>
        /// Each test instance logs into its own new folder, so log assertions see only the current
        /// test's output.
        /// </summary>
        private readonly string logPath = Path.Combine(Path.GetTempPath(), "ha-connector-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Filled by the event handlers attached in Create, in the order the events are raised.
        /// </summary>
        private readonly List<DeviceStatus> statuses = new List<DeviceStatus>();
        private readonly List<string> faults = new List<string>();

        /// <summary>
        /// A device name of each connector and each Gemalto start path.
        /// </summary>
        public static TheoryData<string> DeviceNames = new TheoryData<string>
        {
            "AT10K Document Reader",
            "CR5400 Document Reader",
            "Sytaria Temperature Scanner",
            "Printer",
            "DS457 Document Scanner",
        };

        public void Dispose()
        {
            // NoDeviceLeavesConnectorStopped clears this static flag, and later tests would fail
            // to start a device if it stayed false.
            HardwareIntegrationBase.DeviceConnected = true;
            // Tests that never start a connector leave no log folder behind.
            if (Directory.Exists(this.logPath))
            {
                Directory.Delete(this.logPath, true);
            }
        }

        private HardwareConnector Create(string deviceName)
        {
            HardwareConnector connector;
            // Any name not matched here, including "QS2000 Document Reader" and "Unknown Reader",
            // goes to GemaltoConnector, which itself decides whether the model is known.
            if (deviceName == "Sytaria Temperature Scanner")
            {
                connector = new TMDF05TConnector();
            }
            else if (deviceName == "Printer")
            {
                connector = new PrintersConnector();
            }
            else if (deviceName == "DS457 Document Scanner")
            {
                connector = new DS457Connector();
            }
            else
            {
                connector = new GemaltoConnector(deviceName);
            }
            // Handlers are attached before Start so that the first STARTING event is captured. The
            // locks guard the lists because events may be raised on connector threads.
            connector.DeviceStatusChanged += (s, e) => { lock (this.statuses) { this.statuses.Add(e.Status); } };
            connector.DeviceFaulted += (s, e) => { lock (this.faults) { this.faults.Add(e.Message); } };
            return connector;
        }

        /// <summary>
        /// The settings file as a login leaves it, with the integration's keys added as
        /// ConnectorUC.DoStart adds them.
        /// </summary>
        private Dictionary<string, string> Config(string logLevel = "4")
        {
            // IntegrationID gets a new Guid on every call, so the two connectors in
            // ReaderLeftRunningIsRestarted get different ids. Networkable is written through
            // bool.ToString, giving "False".
            return new Dictionary<string, string>
            {
                { "APIURIRoot", "https://cloud.example.com/api" },
                { "OrganizationSys", "101" },
                { "LogFilePath", this.logPath },
                { "LogLevel", logLevel },
                { "IntegrationID", Guid.NewGuid().ToString() },
                { "Networkable", false.ToString() },
                { "HardwareIntegrationDeviceSys", "11" },
                { "HardwareIntegrationSys", "1" },
                { "IntegrationName", "Front Desk" },
            };
        }

        /// <summary>
        /// Checks every 50 ms and fails the test with "timed out" after 15 seconds instead of
        /// hanging.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(15), "timed out");
                Thread.Sleep(50);
            }
        }

        private string ReadLog()
        {
            // FileShare.ReadWrite lets the file be read while the connector's log writer still
            // holds it open for writing.
            using (var stream = new FileStream(Path.Combine(this.logPath, "connector.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        private static HardwareIntegrationBase IntegrationOf(HardwareConnector connector)
        {
            // Reads the private instance field "integration" by reflection. If the runtime type
            // has no such field, GetField returns null and the next line throws.
            var field = connector.GetType().GetField("integration", BindingFlags.NonPublic | BindingFlags.Instance);
            return (HardwareIntegrationBase)field.GetValue(connector);
        }

        [Theory]
        [MemberData(nameof(DeviceNames))]
        public void StartRunsAndStopStops(string deviceName)
        {
            HardwareConnector connector = this.Create(deviceName);

            connector.Start(this.Config());
            WaitFor(() => connector.Status == DeviceStatus.RUNNING);
            connector.Stop();
            WaitFor(() => connector.Status == DeviceStatus.STOPPED);

            // Exactly these four statuses are expected, in this order, with no repeats.
            Assert.Equal(new[] { DeviceStatus.STARTING, DeviceStatus.RUNNING, DeviceStatus.STOPPING, DeviceStatus.STOPPED }, this.statuses);
            Assert.Empty(this.faults);
        }

        [Theory]
        [InlineData("4", true)]
        [InlineData("1", false)]
        public void PolledReaderLogsWaitingDocument(string logLevel, bool payloadLogged)
        {
            HardwareConnector connector = this.Create("QS2000 Document Reader");
            Dictionary<string, string> config = this.Config(logLevel);
            // The test later expects this setting to make the utility client's host name "Kiosk".
            config.Add("ForwardToKiosk", "true");

            connector.Start(config);
            WaitFor(() => connector.Status == DeviceStatus.RUNNING);
            // Enqueued only after RUNNING is reached, so the reader's polling loop picks it up and
            // logs it.
            IntegrationGemalto.WaitingDocuments.Enqueue(new { DocumentNumber = "P1234567" });
            WaitFor(() => this.ReadLog().Contains("Document Data Recieved."));
            connector.Stop();
            WaitFor(() => connector.Status == DeviceStatus.STOPPED);

            // At LogLevel "4" the document is logged as the JSON text
            // {"DocumentNumber":"P1234567"}. At "1" only the receipt message appears.
            Assert.Equal(payloadLogged, this.ReadLog().Contains("{\"DocumentNumber\":\"P1234567\"}"));
            Assert.Equal("Kiosk", ((IntegrationGemalto)IntegrationOf(connector)).UtilityServiceClientManager.HostName);
        }

        [Theory]
        [InlineData("AT10K Document Reader", "Could not start the device.")]
        [InlineData("Sytaria Temperature Scanner", "Could not start the device.")]
        [InlineData("Printer", "Could not start the printer service.")]
        [InlineData("DS457 Document Scanner", "Could not start the device.")]
        public void NoDeviceLeavesConnectorStopped(string deviceName, string fault)
        {
            // With the flag cleared, Start is expected to fail at once, so status and faults are
            // checked right after it returns, with no WaitFor.
            HardwareIntegrationBase.DeviceConnected = false;
            HardwareConnector connector = this.Create(deviceName);

            connector.Start(this.Config());

            Assert.Equal(DeviceStatus.STOPPED, connector.Status);
            Assert.Equal(new[] { fault }, this.faults);
        }

        [Theory]
        [InlineData("Unknown Reader", null, null)]
        [InlineData("AT10K Document Reader", "HardwareIntegrationSys", "one")]
        [InlineData("CR5400 Document Reader", "ForwardToKiosk", "yes")]
        [InlineData("Sytaria Temperature Scanner", "IntegrationID", null)]
        [InlineData("Printer", "Networkable", "maybe")]
        [InlineData("DS457 Document Scanner", "LogLevel", "high")]
        public void BadModelOrSettingFaultsStart(string deviceName, string key, string value)
        {
            HardwareConnector connector = this.Create(deviceName);
            Dictionary<string, string> config = this.Config();
            // How the cases map: a null key leaves the settings whole, so only the unknown model
            // can fault. Key "IntegrationID" with a null value removes that setting. Key
            // "LogLevel" with "high" replaces "4" with a value that cannot be parsed.
            if (key != null)
            {
                config.Remove(key);
            }
            if (value != null)
            {
                config.Add(key, value);
            }

            connector.Start(config);

            // The fault is raised during Start itself, exactly once, and carries the "Error on
            // Start: " prefix.
            Assert.Equal(DeviceStatus.FAULTED, connector.Status);
            Assert.Single(this.faults);
            Assert.StartsWith("Error on Start: ", this.faults[0]);
        }

        [Fact]
        public void ReaderLeftRunningIsRestarted()
        {
            HardwareConnector first = this.Create("AT10K Document Reader");
            first.Start(this.Config());
            WaitFor(() => first.Status == DeviceStatus.RUNNING);

            // first is still running when second starts, so second must notice this and restart
            // the device, as the log line checked at the end shows.
            HardwareConnector second = this.Create("AT10K Document Reader");
            second.Start(this.Config());
            WaitFor(() => second.Status == DeviceStatus.RUNNING);
            Assert.True(((IntegrationGemalto)IntegrationOf(second)).IsGemaltoScannerRunning());
            second.Stop();
            // second is stopped before first. The test then waits for both to reach STOPPED.
            first.Stop();
            WaitFor(() => first.Status == DeviceStatus.STOPPED && second.Status == DeviceStatus.STOPPED);

            Assert.Contains("Hardware device already running, attempting to restart", this.ReadLog());
        }

        [Fact]
        public void StopBeforePollingBeginsStopsPolledReader()
        {
            HardwareConnector connector = this.Create("QS2000 Document Reader");

            connector.Start(this.Config());
            // Stop comes right after Start, before RUNNING is reached and before polling can
            // begin. The test checks that the scanner is not left running anyway.
            connector.Stop();
            WaitFor(() => connector.Status == DeviceStatus.STOPPED);

            Assert.False(((IntegrationGemalto)IntegrationOf(connector)).IsGemaltoScannerRunning());
        }

        [Theory]
        [MemberData(nameof(DeviceNames))]
        public void DeviceErrorFaultsAndStops(string deviceName)
        {
            HardwareConnector connector = this.Create(deviceName);
            connector.Start(this.Config());
            WaitFor(() => connector.Status == DeviceStatus.RUNNING);

            // The device message is injected straight into the integration. The connector is
            // expected to end in STOPPED, not FAULTED, and to report a single fault prefixed
            // "Error from device: ".
            IntegrationOf(connector).OnDeviceMessage("Lamp failure", new InvalidOperationException("lamp"));
            WaitFor(() => connector.Status == DeviceStatus.STOPPED);

            Assert.Equal(new[] { "Error from device: Lamp failure" }, this.faults);
        }
    }
}
