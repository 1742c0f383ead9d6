/*
 * Lifecycle states a connector reports through its Status property.
 */
namespace HardwareAgentAdmin
{
    public enum DeviceStatus
    {
        STARTING,
        RUNNING,
        FAULTED,
        STOPPING,
        STOPPED
    }
}
