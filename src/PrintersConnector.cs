/*
 * Runs the printer integration as a connector. Start parses settings, creates IntegrationPrinters,
 * attaches only a DeviceMessage handler and calls Initialise, leaving Status RUNNING, STOPPED or
 * FAULTED. An error message from the printer service reports a fault and calls Stop. Stop shuts
 * the integration down once, guarded by Status, and detaches the handler.
 */
using HABusinessLogic;
using System;
using System.Collections.Generic;

namespace HardwareAgentAdmin
{
    public class PrintersConnector : HardwareConnector
    {
        #region Private Fields

        /// <summary>
        /// Stays null until Start reaches the constructor; a Start that throws earlier leaves it
        /// null.
        /// </summary>
        private IntegrationPrinters integration;

        #endregion Private Fields

        #region Public Methods

        /// <summary>
        /// A missing key or unparsable value throws and ends with FAULTED, and the integration is
        /// then never created. For example, Networkable "yes" fails bool.Parse, which accepts only
        /// true or false in any letter case.
        /// </summary>
        public override void Start(Dictionary<string, string> configSettings)
        {
            Status = DeviceStatus.STARTING;
            try
            {
                LogFilePath = configSettings[nameof(LogFilePath)];
                _logLevel = int.Parse(configSettings["LogLevel"]);

                WriteOut("Starting Printers Connector v1.1");

                // Above 1 every setting is written out; above 2, ordinary printer messages are
                // logged too.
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

                integration = new IntegrationPrinters(_orgSys, _hardwareDeviceSys, _hardwareIntegrationSys, _hardwareIntegrationName, _hardwareIntegrationID, _networkable);

                // Attached before Initialise, so messages raised while the printer service
                // initialises are already handled.
                integration.DeviceMessage += Integration_DeviceMessage;

                // A false result gives STOPPED plus a fault report, while an exception gives
                // FAULTED through the catch.
                if (integration.Initialise())
                {
                    Status = DeviceStatus.RUNNING;
                }
                else
                {
                    Status = DeviceStatus.STOPPED;
                    WriteOut("Initialise() failed.");
                    OnDeviceFaulted("Could not start the printer service.", null);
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
        /// Errors report a fault and call Stop, whose Status guard keeps a later error during
        /// shutdown from running it again. Other messages are written only above log level 2.
        /// </summary>
        private void Integration_DeviceMessage(object sender, DeviceMessageEventArgs e)
        {
            if (e.IsError)
            {
                WriteOut("Error from printer service:");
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
            // Repeated calls while STOPPED or STOPPING do nothing, so the error handler can call
            // this freely. When Shutdown returns false the result is FAULTED.
            if (Status != DeviceStatus.STOPPED && Status != DeviceStatus.STOPPING)
            {
                WriteOut("Stopping the Printers Connector");
                Status = DeviceStatus.STOPPING;
                try
                {
                    // If Start failed before integration was created, there is nothing to shut down.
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
                    // Runs whether shutdown succeeded, returned false or threw, so no later
                    // messages reach this connector.
                    if (integration != null)
                    {
                        integration.DeviceMessage -= Integration_DeviceMessage;
                    }
                }
            }
        }
        #endregion Public Methods
    }
}
