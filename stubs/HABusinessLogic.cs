// Stand-in for the device side of the maker's HABusinessLogic assembly. No reader, scanner,
// thermometer or printer is attached here: a device is found unless the static switch
// DeviceConnected says none is, and documents waiting at a reader are held in a static queue.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using EvtarioAppUtilityClientService;

namespace HABusinessLogic
{
    public enum GemaltoType
    {
        Unknown,
        AT10K,
        CR5400,
        QS2000
    }

    /// <summary>
    /// A message from a device. An error message is one that carries an exception.
    /// </summary>
    public class DeviceMessageEventArgs : EventArgs
    {
        public string Message { get; set; }

        public Exception OriginalException { get; set; }

        public bool IsError
        {
            get
            {
                return this.OriginalException != null;
            }
        }

        public DeviceMessageEventArgs(string message, Exception ex)
        {
            this.Message = message;
            this.OriginalException = ex;
        }
    }

    /// <summary>
    /// Data that a device pushes on to the cloud.
    /// </summary>
    public class PushSendEventArgs : EventArgs
    {
        public object PushToSend { get; set; }

        public PushSendEventArgs(object pushToSend)
        {
            this.PushToSend = pushToSend;
        }
    }

    /// <summary>
    /// What the device integrations share.
    /// </summary>
    public abstract class HardwareIntegrationBase
    {
        /// <summary>
        /// Whether a device is connected: true unless a test sets it otherwise.
        /// </summary>
        public static bool DeviceConnected { get; set; } = true;

        public event EventHandler<DeviceMessageEventArgs> DeviceMessage;

        public event EventHandler<PushSendEventArgs> PushSend;

        public string IntegrationName { get; }

        protected HardwareIntegrationBase(string integrationName)
        {
            this.IntegrationName = integrationName;
        }

        /// <summary>
        /// Finds the device; false when none is connected.
        /// </summary>
        public virtual bool Initialise()
        {
            return DeviceConnected;
        }

        public virtual bool Shutdown()
        {
            return true;
        }

        public void OnDeviceMessage(string message, Exception ex)
        {
            this.DeviceMessage?.Invoke(this, new DeviceMessageEventArgs(message, ex));
        }

        protected void OnPushSend(object pushToSend)
        {
            this.PushSend?.Invoke(this, new PushSendEventArgs(pushToSend));
        }
    }

    /// <summary>
    /// A Gemalto document reader.
    /// </summary>
    public class IntegrationGemalto : HardwareIntegrationBase
    {
        private static readonly HashSet<GemaltoType> runningTypes = new HashSet<GemaltoType>();

        private readonly GemaltoType gemaltoType;

        /// <summary>
        /// Documents waiting at the reader, taken in turn by RequestVisitorData.
        /// </summary>
        public static ConcurrentQueue<object> WaitingDocuments { get; } = new ConcurrentQueue<object>();

        public string ApiUrlRoot { get; set; }

        public AppUtilityServiceClientManager UtilityServiceClientManager { get; set; }

        public IntegrationGemalto(int orgSys, int deviceSys, int integrationSys, string name, Guid id, GemaltoType gemaltoType, bool networkable, bool forwardToKiosk)
            : base(name)
        {
            this.gemaltoType = gemaltoType;
        }

        /// <summary>
        /// Whether a reader of this type is initialised and not shut down.
        /// </summary>
        public bool IsGemaltoScannerRunning()
        {
            lock (runningTypes)
            {
                return runningTypes.Contains(this.gemaltoType);
            }
        }

        public override bool Initialise()
        {
            if (!base.Initialise())
            {
                return false;
            }
            lock (runningTypes)
            {
                runningTypes.Add(this.gemaltoType);
            }
            return true;
        }

        /// <summary>
        /// The CR5400 reports through callbacks of its driver; here it is found as any reader is.
        /// </summary>
        public bool InitialiseWithCallbacks()
        {
            return this.Initialise();
        }

        public override bool Shutdown()
        {
            lock (runningTypes)
            {
                runningTypes.Remove(this.gemaltoType);
            }
            return true;
        }

        /// <summary>
        /// The reader's settings come with its driver; the stand-in has none to apply.
        /// </summary>
        public void SetSettings()
        {
        }

        /// <summary>
        /// Takes the next waiting document and pushes it on. False when none waits.
        /// </summary>
        public bool RequestVisitorData()
        {
            if (!WaitingDocuments.TryDequeue(out object document))
            {
                return false;
            }
            this.OnPushSend(document);
            return true;
        }
    }

    /// <summary>
    /// The TMDF05T temperature scanner.
    /// </summary>
    public class IntegrationTMDF05T : HardwareIntegrationBase
    {
        public IntegrationTMDF05T(int orgSys, int deviceSys, int integrationSys, string name, Guid id, bool networkable)
            : base(name)
        {
        }
    }

    /// <summary>
    /// The printer service.
    /// </summary>
    public class IntegrationPrinters : HardwareIntegrationBase
    {
        public IntegrationPrinters(int orgSys, int deviceSys, int integrationSys, string name, Guid id, bool networkable)
            : base(name)
        {
        }
    }

    /// <summary>
    /// The DS457 document scanner.
    /// </summary>
    public class IntegrationDS457 : HardwareIntegrationBase
    {
        public IntegrationDS457(int orgSys, int deviceSys, int integrationSys, string name, Guid id, bool networkable)
            : base(name)
        {
        }
    }
}
