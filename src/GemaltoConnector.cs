/*
 * Runs a document reader through its integration object, with the device type chosen once in the
 * constructor from a display name. Start parses settings, shuts down a reader that is already
 * running, and tries initialisation up to twice. For the callback-driven type it then marks the
 * connector RUNNING directly; for the other two types it starts a background loop that polls for
 * document data every second. Stop only flags STOPPING for the polled types, and the loop notices
 * this, leaves and calls DoStop; for the callback type, Stop calls DoStop itself. Status is the
 * shared signal between Start, Stop, the handlers and the polling thread.
 */
using HABusinessLogic;
using EvtarioAppUtilityClientService;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace HardwareAgentAdmin
{
    public class GemaltoConnector : HardwareConnector
    {
        #region Private Fields

        private IntegrationGemalto integration;
        /// <summary>
        /// Fixed at construction. Start refuses Unknown, and TryInit, Start and Stop each branch on
        /// this value.
        /// </summary>
        private GemaltoType deviceType;
        private AppUtilityServiceClientManager appUtilityServiceClientManager;

        #endregion Private Fields

        #region Public Constructors

        /// <summary>
        /// Matching is exact and case-sensitive. Any other name, including null, gives Unknown,
        /// which makes Start throw and end FAULTED.
        /// </summary>
        public GemaltoConnector(string deviceName)
        {
            if (deviceName == "AT10K Document Reader")
            {
                deviceType = GemaltoType.AT10K;
            }
            else if (deviceName == "CR5400 Document Reader")
            {
                deviceType = GemaltoType.CR5400;
            }
            else if (deviceName == "QS2000 Document Reader")
            {
                deviceType = GemaltoType.QS2000;
            }
            else
            {
                deviceType = GemaltoType.Unknown;
            }
        }

        #endregion Public Constructors

        #region Public Methods

        /// <summary>
        /// A missing key or unparsable value throws and ends in FAULTED. APIURIRoot is required,
        /// while ForwardToKiosk may be absent.
        /// </summary>
        public override void Start(Dictionary<string, string> configSettings)
        {
            Status = DeviceStatus.STARTING;
            try
            {
                LogFilePath = configSettings[nameof(LogFilePath)];
                _logLevel = int.Parse(configSettings["LogLevel"]);

                if (deviceType == GemaltoType.AT10K)
                {
                    WriteOut("Starting AT10K Connector v1.2");
                }
                else if (deviceType == GemaltoType.CR5400)
                {
                    WriteOut("Starting CR5400 Connector v1.0");
                }
                else if (deviceType == GemaltoType.QS2000)
                {
                    WriteOut("Starting QS2000 Connector v1.0");
                }
                else
                {
                    // Thrown inside the try, so an unsupported type is reported through the catch
                    // as "Error on Start" with Status FAULTED.
                    throw new Exception("Attempted to start a scanner that is not supported by the Hardware Agent");
                }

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
                string apiUrlRoot = configSettings["APIURIRoot"];

                // When ForwardToKiosk is absent it stays false; when present it must parse with
                // bool.Parse, so a value such as "yes" throws and ends FAULTED.
                bool forwardToKiosk = false;
                if (configSettings.ContainsKey("ForwardToKiosk"))
                {
                    forwardToKiosk = bool.Parse(configSettings["ForwardToKiosk"]);
                }
                integration = new IntegrationGemalto(_orgSys, _hardwareDeviceSys, _hardwareIntegrationSys, _hardwareIntegrationName, _hardwareIntegrationID, deviceType, false, forwardToKiosk);

                // A scanner left running is shut down before reinitialising, and the start goes on
                // from STARTING.
                if (integration.IsGemaltoScannerRunning())
                {
                    WriteOut("Hardware device already running, attempting to restart");
                    DoStop();
                    Status = DeviceStatus.STARTING;
                }

                // Initialisation gets one retry: a first false result triggers a second attempt,
                // and only two false results reach the STOPPED branch. An exception from either
                // attempt goes straight to the catch.
                bool deviceInitialized = TryInit();
                if (!deviceInitialized)
                {
                    deviceInitialized = TryInit();
                }

                if (deviceInitialized)
                {
                    // Handlers, settings, the API root and the optional client manager are
                    // attached only after a successful init, so nothing raised during
                    // initialisation reaches this connector's handlers.
                    integration.DeviceMessage += Integration_DeviceMessage;
                    integration.PushSend += Integration_PushSend;
                    integration.SetSettings();
                    integration.ApiUrlRoot = apiUrlRoot;
                    if (forwardToKiosk)
                    {
                        // The integration gets a client manager, with host name "Kiosk", only when
                        // ForwardToKiosk is true.
                        integration.UtilityServiceClientManager = new AppUtilityServiceClientManager
                        {
                            HostName = "Kiosk"
                        };
                    }

                    // For the polled types, Start returns with Status still STARTING and the
                    // background loop moves it to RUNNING. The callback type needs no loop and
                    // goes RUNNING here.
                    if (deviceType == GemaltoType.AT10K || deviceType == GemaltoType.QS2000)
                    {
                        Task.Run(() =>
                        {
                            EstablishConnectionAsync();
                        });
                    }
                    else if (deviceType == GemaltoType.CR5400)
                    {
                        Status = DeviceStatus.RUNNING;
                    }

                    WriteOut(_hardwareIntegrationName + " initialized successfully!");
                }
                else
                {
                    // Removing handlers that were never added has no effect on a C# event, so this
                    // failure path does not depend on whether they were attached.
                    integration.DeviceMessage -= Integration_DeviceMessage;
                    integration.PushSend -= Integration_PushSend;
                    Status = DeviceStatus.STOPPED;
                    OnDeviceFaulted("Could not start the device.", null);
                    WriteOut("Initialize() failed.");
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
        /// Returns false for Unknown, although Start has already thrown for that type before
        /// reaching this call.
        /// </summary>
        private bool TryInit()
        {
            if (deviceType == GemaltoType.AT10K || deviceType == GemaltoType.QS2000)
            {
                return integration.Initialise();
            }
            // CR5400 needs to run extra code to setup the callback from the driver library itself
            else if (deviceType == GemaltoType.CR5400)
            {
                return integration.InitialiseWithCallbacks();
            }
            return false;
        }

        /// <summary>
        /// Writes push payloads as JSON only when _logLevel is 2 or more. The payload is not
        /// otherwise handled here.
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
        /// An error reports a fault and calls Stop. For the polled types this only flags STOPPING,
        /// so the loop carries out the shutdown on its own thread after its current pass.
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

        /// <summary>
        /// Runs on a thread-pool thread. Each pass sleeps one second and then asks the integration
        /// for document data, and the loop repeats while Status is RUNNING. Leaving with STOPPING
        /// calls DoStop; leaving with FAULTED does not shut the device down.
        /// </summary>
        private void EstablishConnectionAsync()
        {
            if (_logLevel > 3)
            {
                WriteOut("EstablishConnectionAsync() called.");
            }
            // A Stop that came before this line has set STOPPING, which is kept, so the loop does
            // not run and the device is shut down below.
            if (Status == DeviceStatus.STARTING)
            {
                Status = DeviceStatus.RUNNING;
            }
            // Status is read again on each pass, so a Stop from another thread takes effect within
            // about one second plus the time of one RequestVisitorData call.
            while (Status == DeviceStatus.RUNNING)
            {
                System.Threading.Thread.Sleep(1000);
                try
                {
                    if (_logLevel > 3)
                    {
                        WriteOut("Checking for document data.");
                    }
                    // Exceptions from the device call are logged and polling goes on. Only an
                    // exception outside this inner try, such as one thrown while logging, ends the
                    // loop as FAULTED.
                    try
                    {
                        if (integration.RequestVisitorData())
                        {
                            WriteOut("Document Data Recieved.");
                        }
                        else if (_logLevel > 3)
                        {
                            WriteOut("No document data recieved.");
                        }
                    }
                    catch (Exception e)
                    {
                        WriteOut(e);
                    }
                }
                catch (Exception e)
                {
                    Status = DeviceStatus.FAULTED;
                    WriteOut("Exception in EstablishConnectionAsync():");
                    WriteOut(e.ToStringRecursive());
                    OnDeviceFaulted("Error on EstablishConnectionAsync: " + e.Message, e);
                    break;
                }
            }
            if (Status == DeviceStatus.STOPPING)
            {
                DoStop();
            }
        }

        /// <summary>
        /// For the polled types, this only sets STOPPING and leaves the shutdown to the loop. For
        /// the callback type, DoStop runs on every call, even when Status was already STOPPED.
        /// Handlers are detached in every case, so events after a Stop are no longer logged or
        /// acted on.
        /// </summary>
        public override void Stop()
        {
            if (_logLevel > 3)
            {
                WriteOut("Stop() called.");
            }
            if (Status != DeviceStatus.STOPPED && Status != DeviceStatus.STOPPING)
            {
                WriteOut("Stopping the Connector.");
                if (_logLevel > 2)
                {
                    WriteOut("Connector is " + Status.ToString() + ", changing state to STOPPING.");
                }
                Status = DeviceStatus.STOPPING;
            }

            if (deviceType == GemaltoType.CR5400)
            {
                DoStop();
            }

            if (integration != null)
            {
                integration.DeviceMessage -= Integration_DeviceMessage;
                integration.PushSend -= Integration_PushSend;
            }
        }

        /// <summary>
        /// Shared by Start's restart path, the polling loop and Stop. It sets STOPPED when the
        /// integration shut down or was never created, and FAULTED when Shutdown returned false or
        /// threw.
        /// </summary>
        private void DoStop()
        {
            try
            {
                if (integration != null)
                {
                    if (_logLevel > 2)
                    {
                        WriteOut("Attempting to gracefully shut down the device.");
                    }
                    if (integration.Shutdown())
                    {
                        if (_logLevel > 2)
                        {
                            WriteOut("Shut down was successful.");
                        }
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
                else
                {
                    if (_logLevel > 2)
                    {
                        WriteOut("Integration was null, setting status to STOPPED.");
                    }
                    Status = DeviceStatus.STOPPED;
                }
            }
            catch (Exception e)
            {
                Status = DeviceStatus.FAULTED;
                WriteOut("Exception in Stop():");
                WriteOut(e.ToStringRecursive());
                OnDeviceFaulted("Error on Stop: " + e.Message, e);
            }
        }
        #endregion Public Methods
    }
}
