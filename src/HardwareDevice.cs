/*
 * Hardware device models this agent names as supported integrations.
 */
namespace HardwareAgentAdmin
{
    public enum HardwareDevice
    {
        AT10Ki,
        AT10K
    }
}
