/*
 * Carry data for device events. A status change holds the new DeviceStatus, and a fault holds a
 * message plus the exception behind it. Both record the local time when they are constructed.
 */
using System;

namespace HardwareAgentAdmin
{
    public class DeviceStatusChangedEventArgs : EventArgs
    {
        public DeviceStatus Status { get; set; }

        public DateTime TimeStamp { get; set; }

        public DeviceStatusChangedEventArgs(DeviceStatus status)
        {
            this.Status = status;
            // The stamp is taken at construction, not when a handler runs, and callers can
            // overwrite it through the public setter.
            this.TimeStamp = DateTime.Now;
        }
    }

    public class DeviceFaultedEventArgs : EventArgs
    {
        public string Message { get; set; }

        public Exception OriginalException { get; set; }

        public DateTime TimeStamp { get; set; }

        public DeviceFaultedEventArgs(string message, Exception ex)
        {
            this.OriginalException = ex;
            this.Message = message;
            this.TimeStamp = DateTime.Now;
        }
    }
}
