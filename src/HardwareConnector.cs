/*
 * Base for device connectors: subclasses implement Start and Stop, while the base keeps the device
 * status with change notification, raises fault events and writes log lines. The Status setter
 * raises DeviceStatusChanged only on a real change, synchronously on the setting thread. WriteOut
 * creates the file listener lazily on first use from LogFilePath, so that path must be set before
 * the first write for file logging to happen; every line also goes to the console.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace HardwareAgentAdmin
{
    public abstract class HardwareConnector
    {
        /// <summary>
        /// State for subclasses to fill from the settings dictionary passed to Start.
        /// </summary>
        protected int _orgSys;
        protected int _hardwareDeviceSys;
        protected int _hardwareIntegrationSys;
        protected string _hardwareIntegrationName;
        protected Guid _hardwareIntegrationID;
        protected bool _networkable;
        protected int _logLevel;

        public TextLogWriterTraceListener listener;
        public TraceSource source;

        /// <summary>
        /// 52428800 bytes is 50 × 1024 × 1024.
        /// </summary>
        private const int logFileSize = 52428800;//50 MB Log
        /// <summary>
        /// WriteOut passes this count, overriding InitListener's default of 5.
        /// </summary>
        private const int logPiecesCount = 2;

        public abstract void Start(Dictionary<string, string> configSettings);

        public abstract void Stop();

        public string LogFilePath { get; set; }

        private DeviceStatus _status = DeviceStatus.STOPPED;
        public DeviceStatus Status
        {
            get
            {
                return _status;
            }
            set
            {
                // Assigning the current value again raises nothing, so subscribers see each
                // transition once.
                if (_status != value)
                {
                    _status = value;
                    this.OnDeviceStatusChanged(_status);
                }
            }
        }

        public event EventHandler<DeviceStatusChangedEventArgs> DeviceStatusChanged;
        public void OnDeviceStatusChanged(DeviceStatus status)
        {
            this.DeviceStatusChanged?.Invoke(this, new DeviceStatusChangedEventArgs(status));
        }

        public event EventHandler<DeviceFaultedEventArgs> DeviceFaulted;
        public void OnDeviceFaulted(string message, Exception ex)
        {
            this.DeviceFaulted?.Invoke(this, new DeviceFaultedEventArgs(message, ex));
        }

        /// <summary>
        /// With a blank LogFilePath only the console receives the line. A failure to create or
        /// write the log file is reported on the console rather than thrown.
        /// </summary>
        public void WriteOut(string message)
        {
            if (!string.IsNullOrWhiteSpace(this.LogFilePath))
            {
                try
                {
                    if (listener == null)
                    {
                        // Once created, the listener is reused even if LogFilePath later changes,
                        // because it is rebuilt only when null.
                        this.InitListener(this.LogFilePath, maxFileSize: logFileSize, maxFileCount: logPiecesCount);
                    }
                    listener.WriteLine(message);
                }
                catch (Exception)
                {
                    Console.WriteLine("[" + DateTime.Now.ToString() + "] " + message);
                }
            }
            Console.WriteLine("[" + DateTime.Now.ToString() + "] " + message);
        }

        public void WriteOut(Exception ex)
        {
            if (!string.IsNullOrWhiteSpace(this.LogFilePath))
            {
                try
                {
                    if (listener == null)
                    {
                        this.InitListener(this.LogFilePath, maxFileSize: logFileSize, maxFileCount: logPiecesCount);
                    }
                    listener.WriteLine(ex);
                }
                catch (Exception logEx)
                {
                    Console.WriteLine(logEx.ToStringRecursive());
                }
            }
            Console.WriteLine(ex.ToStringRecursive());
        }

        /// <summary>
        /// Replaces any existing source and listener, but only if both are set, then creates the
        /// directory if needed and logs to "connector.log" inside it.
        /// </summary>
        public void InitListener(string filePath, int maxFileSize = logFileSize, int maxFileCount = 5)
        {
            if (listener != null && source != null)
            {
                source.Listeners.Remove(listener);
                listener.Close();
                listener = null;
                source.Close();
                source = null;
            }
            source = new TraceSource("EB Connector");
            string outputPath = Path.Combine(filePath, "connector.log");
            //Create a new directory
            if (!Directory.Exists(filePath))
            {
                Directory.CreateDirectory(filePath);
            }
            listener = new TextLogWriterTraceListener(outputPath, Process.GetCurrentProcess().ProcessName);
            // Each entry carries the time, the thread id and the call stack.
            listener.TraceOutputOptions = TraceOptions.DateTime | TraceOptions.ThreadId | TraceOptions.Callstack;
            listener.MaxFileSize = maxFileSize;
            listener.PiecesCount = maxFileCount;
            source.Listeners.Add(listener);
            // Writes a header line naming the file and its size limit, so each new listener marks
            // where its output begins.
            listener.WriteLine(string.Format("************** Set Working File '{0}' with max size= {1} **************", listener.FileName, listener.MaxFileSize));
        }
    }
}
