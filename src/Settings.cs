/*
 * Holds application settings as a single string-to-string dictionary inside an HAASettings object,
 * stored as JSON under the user's local application data folder. LoadSettings must run before
 * properties are read. It moves an older copy out of the common application data folder, creates
 * the file with defaults when it is absent, and otherwise deserializes it. Typed properties look
 * up fixed keys and return null or a default when a key is missing; some also store that default
 * in memory. Only AddOrUpdateAppSetting and LoadSettings' first-run branch write the file.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using Newtonsoft.Json;
using DataModel.CustomModels;

namespace HardwareAgentAdmin
{
    public class Settings
    {
        public const string Key_OrganizationSys = "OrganizationSys";
        public const string Key_ApiPublicID = "PublicID";
        public const string Key_ApiSecretKey = "SecretKey";
        public const string Key_EbApiUrl = "APIURIRoot";
        public const string Key_SmtpServer = "SmtpServer";
        public const string Key_SmtpUsername = "SmtpUsername";
        public const string Key_SmtpPassword = "SmtpPassword";
        public const string Key_LogFilePath = "LogFilePath";
        public const string Key_LogLevel = "LogLevel";
        /// <summary>
        /// These five keys are the ones ConnectorUC.DoStart adds per integration.
        /// </summary>
        public const string Key_IntegrationID = "IntegrationID";
        public const string Key_Networkable = "Networkable";
        public const string Key_HardwareIntegrationDeviceSys = "HardwareIntegrationDeviceSys";
        public const string Key_HardwareIntegrationSys = "HardwareIntegrationSys";
        public const string Key_IntegrationName = "IntegrationName";
        public const string Key_Username = "Username";
        public const string Key_Password = "Password";
        public const string Key_JwtToken = "JwtToken";
        public const string Key_RefreshToken = "RefreshToken";
        public const string Key_TokenExpireDate = "TokenExpireDate";
        public const string Key_ForwardToKiosk = "ForwardToKiosk";
        public const string Key_AutoStartInterval = "AutoStartInterval";

        /// <summary>
        /// Stays null until LoadSettings runs. Only OrganizationSys, ApiPublicID, ApiSecretKey and
        /// LogFilePath check for that; the other properties dereference it directly.
        /// </summary>
        private HAASettings settingsObj;

        public string OrganizationSys
        {
            get
            {
                if (settingsObj == null)
                {
                    return null;
                }
                if (SettingsObj.Settings.ContainsKey(Key_OrganizationSys))
                {
                    return SettingsObj.Settings[Key_OrganizationSys];
                }
                return null;
            }
        }

        public string ApiPublicID
        {
            get
            {
                if (settingsObj == null)
                {
                    return null;
                }
                if (SettingsObj.Settings.ContainsKey(Key_ApiPublicID))
                {
                    return SettingsObj.Settings[Key_ApiPublicID];
                }
                return null;
            }
        }

        public string ApiSecretKey
        {
            get
            {
                if (settingsObj == null)
                {
                    return null;
                }
                if (SettingsObj.Settings.ContainsKey(Key_ApiSecretKey))
                {
                    return SettingsObj.Settings[Key_ApiSecretKey];
                }
                return null;
            }
        }

        /// <summary>
        /// Falls back to the built-in API root when the key is absent, without storing it.
        /// </summary>
        public string EbApiUrl
        {
            get
            {
                if (SettingsObj.Settings.ContainsKey(Key_EbApiUrl))
                {
                    return SettingsObj.Settings[Key_EbApiUrl];
                }
                return "https://cloud.sytariaworkplace.com/api";
            }
        }

        public string SmtpServer
        {
            get
            {
                if (SettingsObj.Settings.ContainsKey(Key_SmtpServer))
                {
                    return SettingsObj.Settings[Key_SmtpServer];
                }
                return null;
            }
        }
        public string SmtpUsername
        {
            get
            {
                if (SettingsObj.Settings.ContainsKey(Key_SmtpUsername))
                {
                    return SettingsObj.Settings[Key_SmtpUsername];
                }
                return null;
            }
        }
        public string SmtpPassword
        {
            get
            {
                if (SettingsObj.Settings.ContainsKey(Key_SmtpPassword))
                {
                    return SettingsObj.Settings[Key_SmtpPassword];
                }
                return null;
            }
        }

        /// <summary>
        /// Returns an empty string before loading. A missing key gets the default stored in memory,
        /// which reaches disk only with the next AddOrUpdateAppSetting.
        /// </summary>
        public string LogFilePath
        {
            get
            {
                if (settingsObj == null)
                {
                    return "";
                }
                if (!SettingsObj.Settings.ContainsKey(Key_LogFilePath))
                {
                    this.SettingsObj.Settings[Key_LogFilePath] = "C:\\ConnectorLogsHardware\\";
                }
                return SettingsObj.Settings[Key_LogFilePath];
            }
        }

        /// <summary>
        /// Stores the default "4" in memory when the key is missing, in the same way as
        /// LogFilePath.
        /// </summary>
        public string LogLevel
        {
            get
            {
                if (!SettingsObj.Settings.ContainsKey(Key_LogLevel))
                {
                    this.SettingsObj.Settings[Key_LogLevel] = "4";
                }
                return SettingsObj.Settings[Key_LogLevel];
            }
        }

        /// <summary>
        /// bool.TryParse ignores case, so "True" and "true" read as true; any unparsable value,
        /// such as "yes", reads as false.
        /// </summary>
        public bool ForwardToKiosk
        {
            get
            {
                if (!SettingsObj.Settings.ContainsKey(Key_ForwardToKiosk))
                {
                    this.SettingsObj.Settings[Key_ForwardToKiosk] = "false";
                }
                bool.TryParse(SettingsObj.Settings[Key_ForwardToKiosk], out bool val);
                return val;
            }
        }
        /// <summary>
        /// A missing key is stored in memory as "10".
        /// </summary>
        public int AutoStartInterval
        {
            get
            {
                if (!SettingsObj.Settings.ContainsKey(Key_AutoStartInterval))
                {
                    this.SettingsObj.Settings[Key_AutoStartInterval] = "10";
                }
                // A value that does not parse reads as 10.
                if (!int.TryParse(SettingsObj.Settings[Key_AutoStartInterval], out int val))
                {
                    val = 10;
                }
                return val;
            }
        }

        /// <summary>
        /// Returns null when the key is absent; the token properties below read their keys the same
        /// way.
        /// </summary>
        public string Username
        {
            get
            {
                if (SettingsObj.Settings.ContainsKey(Key_Username))
                {
                    return SettingsObj.Settings[Key_Username];
                }
                return null;
            }
        }

        public string Password
        {
            get
            {
                if (SettingsObj.Settings.ContainsKey(Key_Password))
                {
                    return SettingsObj.Settings[Key_Password];
                }
                return null;
            }
        }
        public string JwtToken
        {
            get
            {
                if (SettingsObj.Settings.ContainsKey(Key_JwtToken))
                {
                    return SettingsObj.Settings[Key_JwtToken];
                }
                return null;
            }
        }
        public string RefreshToken
        {
            get
            {
                if (SettingsObj.Settings.ContainsKey(Key_RefreshToken))
                {
                    return SettingsObj.Settings[Key_RefreshToken];
                }
                return null;
            }
        }
        public string TokenExpireDate
        {
            get
            {
                if (SettingsObj.Settings.ContainsKey(Key_TokenExpireDate))
                {
                    return SettingsObj.Settings[Key_TokenExpireDate];
                }
                return null;
            }
        }

        public HAASettings SettingsObj
        {
            get
            {
                return settingsObj;
            }
        }

        /// <summary>
        /// Updates memory first, then serializes the whole object over the file that LoadSettings
        /// uses, so any defaults the getters inserted are saved too. LoadSettings must have run
        /// first.
        /// </summary>
        public void AddOrUpdateAppSetting(string key, string value)
        {
            try
            {
                settingsObj.Settings[key] = value;
                string path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Sytaria\\HaSettings.json";
                var strSettings = JsonConvert.SerializeObject(settingsObj);
                File.WriteAllText(path, strSettings);
            }
            catch (ConfigurationErrorsException)
            {
                Console.WriteLine("Error writing app settings");
            }
        }
        /// <summary>
        /// True only when "&lt;integrationSys&gt;_Auto" exists and lowercases to "true"; for
        /// example, "True" written by the auto-start checkbox is enabled, and a missing key is not.
        /// </summary>
        internal bool GetAutoStartup(string integrationSys)
        {
            if (settingsObj.Settings.ContainsKey(integrationSys + "_Auto") && settingsObj.Settings[integrationSys + "_Auto"].ToLower().Equals("true"))
            {
                return true;
            }
            return false;
        }

        public void LoadSettings()
        {
            string newCmnFileName = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Sytaria\\HaSettings.json";
            string oldCmnFileName = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Sytaria\\HaSettings.json";
            // CreateDirectory is a no-op for an existing folder and ensures that the copy and the
            // first-run write have a target.
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Sytaria");
            // A per-user file that already exists wins, and the old shared file is deleted whether
            // or not it was copied.
            if (File.Exists(oldCmnFileName))
            {
                if (!File.Exists(newCmnFileName))
                {
                    File.Copy(oldCmnFileName, newCmnFileName);
                }
                File.Delete(oldCmnFileName);
            }
            // On first run, the file is written with the API root, log path and log level
            // defaults, and that same object becomes the live settings.
            if (!File.Exists(newCmnFileName))
            {
                HAASettings obj = new HAASettings();
                obj.Settings = new Dictionary<string, string>()
                {
                    { Key_EbApiUrl, "https://cloud.sytariaworkplace.com/api" },
                    { Key_LogFilePath, "C:\\ConnectorLogsHardware\\" },
                    { Key_LogLevel, "4" },
                };
                string json = JsonConvert.SerializeObject(obj);
                File.WriteAllText(newCmnFileName, json);
                settingsObj = obj;
                return;
            }
            string text = File.ReadAllText(newCmnFileName);
            settingsObj = JsonConvert.DeserializeObject<HAASettings>(text);
        }
    }
}
