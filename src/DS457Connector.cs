/*
 * Wraps an IntegrationDS457 as a hardware connector. Start reads a string dictionary of settings,
 * builds the integration, attaches its DeviceMessage and PushSend handlers and calls Initialise,
 * which moves Status from STARTING to RUNNING, STOPPED or FAULTED. Stop shuts the integration down
 * once, guarded by Status, and then detaches DeviceMessage. A device error reports a fault and
 * then calls Stop, so Start, Stop and both handlers share the Status field and the integration
 * reference.
 */
using HABusinessLogic;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace HardwareAgentAdmin
{
    public class DS457Connector : HardwareConnector
    {
        #region Private Fields

        /// <summary>
        /// Stays null until Start reaches the constructor call; Stop treats null as nothing to shut
        /// down.
        /// </summary>
        private IntegrationDS457 integration;

        #endregion Private Fields

        #region Public Methods

        /// <summary>
        /// A missing key throws KeyNotFoundException and an unparsable value throws
        /// FormatException, and either one lands in the catch with Status FAULTED. For example,
        /// LogLevel "x" fails at int.Parse before any other setting is read.
        /// </summary>
        public override void Start(Dictionary<string, string> configSettings)
        {
            Status = DeviceStatus.STARTING;
            try
            {
                LogFilePath = configSettings[nameof(LogFilePath)];
                // _logLevel gates the verbose output in this class: above 1 it writes every
                // setting and each push payload, and above 2 it also writes ordinary device
                // messages.
                _logLevel = int.Parse(configSettings["LogLevel"]);

                WriteOut("Starting DS457 Connector v1.0");

                if (_logLevel > 1)
                {
                    WriteOut("Config Settings: ");
                    foreach (var key in configSettings.Keys)
                    {
                        WriteOut(key + ": " + configSettings[key]);
                    }
                }

                _orgSys = int.Parse(configSettings["OrganizationSys"]);
                _hardwareDeviceSys = int.Parse(configSettings["HardwareIntegrationDeviceSys"]);
                _hardwareIntegrationSys = int.Parse(configSettings["HardwareIntegrationSys"]);
                _hardwareIntegrationName = configSettings["IntegrationName"];
                _hardwareIntegrationID = Guid.Parse(configSettings["IntegrationID"]);
                _networkable = bool.Parse(configSettings["Networkable"]);
                integration = new IntegrationDS457(_orgSys, _hardwareDeviceSys, _hardwareIntegrationSys, _hardwareIntegrationName, _hardwareIntegrationID, _networkable);
                if (_logLevel > 1 && integration != null)
                {
                    WriteOut("Config Settings: ");
                    foreach (var key in configSettings.Keys)
                    {
                        WriteOut(key + ": " + configSettings[key]);
                    }
                }
                else
                {
                    if (integration == null)
                    {
                        WriteOut("Connector could not be started. No integration could be instantiated ");
                    }
                }

                // The handlers are attached before Initialise, so any event the integration raises
                // while it initialises already reaches them.
                integration.DeviceMessage += Integration_DeviceMessage;
                integration.PushSend += Integration_PushSend;

                // A false result is an ordinary failure, not an exception: Status becomes STOPPED
                // and a fault is reported. A thrown exception gives FAULTED instead.
                if (integration.Initialise())
                {
                    Status = DeviceStatus.RUNNING;
                    integration.OnDeviceMessage(integration.IntegrationName + ": Device Found. Integration Initialized", null);
                }
                else
                {
                    Status = DeviceStatus.STOPPED;
                    WriteOut("Initialise() failed.");
                    OnDeviceFaulted("Could not start the device.", null);
                }
            }
            catch (Exception e)
            {
                Status = DeviceStatus.FAULTED;
                WriteOut("Exception in Start():");
                WriteOut(e.ToStringRecursive());
                OnDeviceFaulted("Error on Start: " + e.Message, e);
            }
        }

        /// <summary>
        /// Errors are reported as a fault and then stop the connector. Stop's Status guard means a
        /// second error that arrives while stopping does not run a second shutdown. Ordinary
        /// messages are written only when _logLevel is above 2.
        /// </summary>
        private void Integration_DeviceMessage(object sender, DeviceMessageEventArgs e)
        {
            if (e.IsError)
            {
                WriteOut("Error from device:");
                WriteOut(e.OriginalException.ToStringRecursive());
                OnDeviceFaulted("Error from device: " + e.Message, e.OriginalException);
                this.Stop();
            }
            else
            {
                if (_logLevel > 2)
                {
                    WriteOut(e.Message);
                }
            }
        }

        public override void Stop()
        {
            // Only a connector that is not already STOPPED or STOPPING acts, so repeated calls,
            // including those from the error handler, do nothing. When Shutdown returns false the
            // result is FAULTED rather than STOPPED.
            if (Status != DeviceStatus.STOPPED && Status != DeviceStatus.STOPPING)
            {
                WriteOut("Stopping the DS457  Connector");
                Status = DeviceStatus.STOPPING;
                try
                {
                    if (integration == null || integration.Shutdown())
                    {
                        Status = DeviceStatus.STOPPED;
                    }
                    else
                    {
                        Status = DeviceStatus.FAULTED;
                        string message = "Could not gracefully shut down the connection.";
                        WriteOut(message);
                        OnDeviceFaulted(message, null);
                    }
                }
                catch (Exception e)
                {
                    Status = DeviceStatus.FAULTED;
                    WriteOut("Exception in Stop():");
                    WriteOut(e.ToStringRecursive());
                    OnDeviceFaulted("Error on Stop: " + e.Message, e);
                }
                finally
                {
                    // Runs whether shutdown succeeded, failed or threw, so no further device
                    // messages reach this connector after a stop. PushSend stays attached.
                    if (integration != null)
                    {
                        integration.DeviceMessage -= Integration_DeviceMessage;
                    }
                }
            }
        }

        /// <summary>
        /// Only logs: with _logLevel 2 or more, the push payload is serialised to JSON and written
        /// out. Nothing else is done with it here.
        /// </summary>
        private void Integration_PushSend(object sender, PushSendEventArgs e)
        {
            if (_logLevel > 1)
            {
                WriteOut("Data received. Push event being sent:");
                WriteOut(JsonConvert.SerializeObject(e.PushToSend));
            }
        }

        #endregion Public Methods
    }
}
