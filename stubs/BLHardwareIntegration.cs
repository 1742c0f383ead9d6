// Stand-in for the cloud API and its sign-in, from the maker's HABusinessLogic assembly. It answers
// from the data file cloud.json beside the program instead of the server: the accounts with their
// API users, and the hardware integrations of each organisation.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DataModel;
using HADataModel;
using Newtonsoft.Json;

namespace HABusinessLogic
{
    public static class BLHardwareIntegration
    {
        private class CloudAccount
        {
            public string UserName { get; set; }

            public string Password { get; set; }

            public List<APIUser> APIUsers { get; set; }
        }

        private class CloudData
        {
            public List<CloudAccount> Accounts { get; set; }

            public Dictionary<int, List<HardwareIntegrationSummary>> Integrations { get; set; }
        }

        private static CloudData Load()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cloud.json");
            return JsonConvert.DeserializeObject<CloudData>(File.ReadAllText(path));
        }

        private static CloudAccount FindAccount(string username, string password)
        {
            return Load().Accounts.FirstOrDefault(a => a.UserName == username && a.Password == password);
        }

        /// <summary>
        /// The API users of the account whose user name and password match; none for wrong ones.
        /// </summary>
        public static List<APIUser> GetAPIUsers(string username, string password)
        {
            CloudAccount account = FindAccount(username, password);
            return account == null ? new List<APIUser>() : account.APIUsers;
        }

        /// <summary>
        /// Tokens made from the user name, expiring an hour on. For wrong credentials the JWT starts
        /// with "Exception", as the server's answer does.
        /// </summary>
        public static Tokens GetJwtTokens(string username, string password)
        {
            if (FindAccount(username, password) == null)
            {
                return new Tokens { JWT = "Exception: the user name or password is incorrect." };
            }
            DateTime expireDate = DateTime.Now.AddHours(1);
            return new Tokens
            {
                JWT = Convert.ToBase64String(Encoding.UTF8.GetBytes(username + "|" + expireDate.ToString("o"))),
                Refresh = Guid.NewGuid().ToString(),
                ExpireDate = expireDate
            };
        }

        /// <summary>
        /// The integrations of the organisation. The second argument is not used by the stand-in.
        /// </summary>
        public static List<HardwareIntegrationSummary> LoadHardwareIntegrationsSummary(int organizationSys, bool unused)
        {
            CloudData data = Load();
            return data.Integrations.ContainsKey(organizationSys) ? data.Integrations[organizationSys] : new List<HardwareIntegrationSummary>();
        }
    }
}
