// Stand-in for the maker's DataModel assembly (API users, JWT tokens and the settings file model).
// Only the members that HardwareAgentAdmin calls are here.
using System;
using System.Collections.Generic;

namespace DataModel
{
    /// <summary>
    /// An API user of an organisation account.
    /// </summary>
    public class APIUser
    {
        public string APIUserName { get; set; }

        public int OrganizationSys { get; set; }

        public Guid APIPublicID { get; set; }

        public Guid APISecretKey { get; set; }
    }

    /// <summary>
    /// The JWT and refresh tokens of a sign-in, with the time the JWT expires.
    /// </summary>
    public class Tokens
    {
        public string JWT { get; set; }

        public string Refresh { get; set; }

        public DateTime ExpireDate { get; set; }
    }
}

namespace DataModel.CustomModels
{
    /// <summary>
    /// The content of HaSettings.json: every setting as a key and value.
    /// </summary>
    public class HAASettings
    {
        public Dictionary<string, string> Settings { get; set; }
    }
}
