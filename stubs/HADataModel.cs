// Stand-in for the maker's HADataModel assembly: the summary of a hardware integration as the
// cloud API lists it. Only the members that HardwareAgentAdmin calls are here.
using System;

namespace HADataModel
{
    public class HardwareIntegrationSummary
    {
        public Guid IntegrationID { get; set; }

        public string IntegrationName { get; set; }

        public string DeviceName { get; set; }

        public int HardwareIntegrationSys { get; set; }

        public int HardwareIntegrationDeviceSys { get; set; }

        public bool Networkable { get; set; }

        public bool IsActive { get; set; }
    }
}
