/*
 * Runs the temperature-scanner integration as a connector. Start parses settings, creates
 * IntegrationTMDF05T, attaches DeviceMessage and PushSend handlers and calls Initialise, leaving
 * Status RUNNING, STOPPED or FAULTED. The handlers only log, except that a device error reports a
 * fault and calls Stop. Stop acts once per run, guarded by Status, shuts the integration down and
 * detaches both handlers.
 */
using HABusinessLogic;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace HardwareAgentAdmin
{
    public class TMDF05TConnector : HardwareConnector
    {
        #region Private Fields

        /// <summary>
        /// Stays null until Start reaches the constructor; Stop treats null as nothing to shut
        /// down.
        /// </summary>
        private IntegrationTMDF05T integration;

        #endregion Private Fields

        #region Public Methods

        /// <summary>
        /// Every key read here is required: a missing one throws KeyNotFoundException, and a bad
        /// value throws FormatException, ending in FAULTED. For example, IntegrationID must parse
        /// as a Guid.
        /// </summary>
        public override void Start(Dictionary<string, string> configSettings)
        {
            Status = DeviceStatus.STARTING;
            try
            {
                LogFilePath = configSettings[nameof(LogFilePath)];
                _logLevel = int.Parse(configSettings["LogLevel"]);

                WriteOut("Starting Sytaria Temperature Scanner Connector v1.5");

                // At log level 2 or more, the settings and each push payload are written; at 3 or
                // more, ordinary device messages are written too.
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

                integration = new IntegrationTMDF05T(_orgSys, _hardwareDeviceSys, _hardwareIntegrationSys, _hardwareIntegrationName, _hardwareIntegrationID, _networkable);
                // Both handlers are attached before Initialise, so events raised during
                // initialisation are already handled.
                integration.DeviceMessage += Integration_DeviceMessage;
                integration.PushSend += Integration_PushSend;

                // A false result gives STOPPED with a fault report, while an exception gives
                // FAULTED through the catch.
                if (integration.Initialise())
                {
                    Status = DeviceStatus.RUNNING;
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
        /// Only logs the payload as JSON, at log level 2 or more; nothing else is done with it
        /// here.
        /// </summary>
        private void Integration_PushSend(object sender, PushSendEventArgs e)
        {
            if (_logLevel > 1)
            {
                WriteOut("Data received. Push event being sent:");
                WriteOut(JsonConvert.SerializeObject(e.PushToSend));
            }
        }

        /// <summary>
        /// An error reports a fault and then calls Stop. Stop's Status guard means further errors
        /// that arrive while stopping do not repeat the shutdown.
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
            // Acts only when not already STOPPED or STOPPING, so repeated calls do nothing. When
            // Shutdown returns false the result is FAULTED rather than STOPPED.
            if (Status != DeviceStatus.STOPPED && Status != DeviceStatus.STOPPING)
            {
                WriteOut("Stopping the Connector");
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
                    // Runs on every path through the try and detaches both handlers, so no event
                    // reaches this connector after a stop.
                    if (integration != null)
                    {
                        integration.DeviceMessage -= Integration_DeviceMessage;
                        integration.PushSend -= Integration_PushSend;
                    }
                }
            }
        }
        #endregion Public Methods
    }
}
