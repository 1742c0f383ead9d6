// Stand-in for the maker's app utility service client, through which a document reader forwards
// its data to a kiosk. It only holds the host name that GemaltoConnector sets.
namespace EvtarioAppUtilityClientService
{
    public class AppUtilityServiceClientManager
    {
        public string HostName { get; set; }
    }
}
