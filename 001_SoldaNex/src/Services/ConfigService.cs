/*
 * Stores per-user settings as one indented JSON file, config.json, in a "SoldaNex" folder under
 * the local application data directory. Every save or clear method first reads the whole document
 * through LoadRawConfig, changes only its own fields and writes the whole file back, so fields it
 * does not touch are kept. Load methods read the file again on each call, and nothing is cached
 * between calls. Failed reads, writes or JSON parsing are caught and dropped: loads return an
 * empty string or null, and saves return without signalling anything. The settings fall into three
 * groups: the last username, an auth type that is "individual" (with a token) or "enterprise", and
 * a device token with its backend URL.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace SoldaNex.Services
{
    public class ConfigService
    {
        /// <summary>
        /// Set once by the constructor; every read and write in this class uses this one path.
        /// </summary>
        private readonly string _configFilePath;

        /// <summary>
        /// The folder is created up front because File.WriteAllText in the save methods cannot
        /// create a missing directory. CreateDirectory does nothing when the folder already exists.
        /// </summary>
        public ConfigService()
        {
            // Get user's local app data folder
            var appDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SoldaNex");
            
            // Ensure directory exists
            Directory.CreateDirectory(appDataFolder);
            
            _configFilePath = Path.Combine(appDataFolder, "config.json");
        }

        /// <summary>
        /// Reads the last known Windows username from the configuration file
        /// </summary>
        public string LoadLastKnownWindowsUsername()
        {
            // A missing file, an unreadable file or malformed JSON all give an empty string. A
            // file holding just the JSON literal null deserializes to a null config, which the
            // null-conditional access below also maps to an empty string.
            try
            {
                if (File.Exists(_configFilePath))
                {
                    var json = File.ReadAllText(_configFilePath);
                    var config = JsonConvert.DeserializeObject<RevitConfig>(json);
                    return config?.LastKnownWindowsUsername ?? string.Empty;
                }
            }
            catch (Exception)
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Saves the Windows username to the configuration file
        /// </summary>
        public void SaveLastKnownWindowsUsername(string username)
        {
            try
            {
                // Load existing config to preserve other settings
                var existingConfig = LoadRawConfig();
                // Only the username changes. A null argument is written out as null and later
                // reads back as an empty string.
                existingConfig.LastKnownWindowsUsername = username;

                var json = JsonConvert.SerializeObject(existingConfig, Formatting.Indented);
                File.WriteAllText(_configFilePath, json);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Deletes the configuration file
        /// </summary>
        public void ClearConfig()
        {
            try
            {
                if (File.Exists(_configFilePath))
                {
                    // This removes every stored setting, including both tokens and the backend
                    // URL, and not only the username.
                    File.Delete(_configFilePath);
                }
            }
            catch (Exception)
            {
            }
        }

        public IndividualTokenConfig LoadIndividualToken()
        {
            try
            {
                if (File.Exists(_configFilePath))
                {
                    var json = File.ReadAllText(_configFilePath);
                    var config = JsonConvert.DeserializeObject<RevitConfig>(json);
                    // A token is returned only when AuthType is exactly "individual"
                    // (case-sensitive) and the token is non-empty. After SaveEnterpriseAuthType
                    // the token is gone, so this returns null. Expiry is not checked here, and
                    // TokenExpiresAt may be null if the file lacks it.
                    if (config?.AuthType == "individual" && !string.IsNullOrEmpty(config.Token))
                    {
                        return new IndividualTokenConfig
                        {
                            Token = config.Token,
                            TokenExpiresAt = config.TokenExpiresAt
                        };
                    }
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        public void SaveIndividualToken(string token, DateTime expiresAt)
        {
            try
            {
                var existingConfig = LoadRawConfig();
                // Writing "individual" here overwrites any "enterprise" value, because both auth
                // modes share the single AuthType field.
                existingConfig.AuthType = "individual";
                existingConfig.Token = token;
                existingConfig.TokenExpiresAt = expiresAt;

                var json = JsonConvert.SerializeObject(existingConfig, Formatting.Indented);
                File.WriteAllText(_configFilePath, json);
            }
            catch (Exception)
            {
            }
        }

        public void ClearIndividualToken()
        {
            try
            {
                var existingConfig = LoadRawConfig();
                // AuthType is cleared whatever its current value, even "enterprise".
                // ClearEnterpriseAuthType, by contrast, only clears its own value.
                existingConfig.AuthType = null;
                existingConfig.Token = null;
                existingConfig.TokenExpiresAt = null;

                var json = JsonConvert.SerializeObject(existingConfig, Formatting.Indented);
                File.WriteAllText(_configFilePath, json);
            }
            catch (Exception)
            {
            }
        }

        public string LoadAuthType()
        {
            try
            {
                if (File.Exists(_configFilePath))
                {
                    var json = File.ReadAllText(_configFilePath);
                    var config = JsonConvert.DeserializeObject<RevitConfig>(json);
                    // Returns the raw stored string, or null when the file is missing, unreadable
                    // or has no value. This class itself only writes "individual" or "enterprise".
                    return config?.AuthType;
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        public void SaveEnterpriseAuthType()
        {
            try
            {
                var existingConfig = LoadRawConfig();
                // Switching to enterprise drops the individual token and its expiry, so a later
                // LoadIndividualToken returns null.
                existingConfig.AuthType = "enterprise";
                existingConfig.Token = null;
                existingConfig.TokenExpiresAt = null;

                var json = JsonConvert.SerializeObject(existingConfig, Formatting.Indented);
                File.WriteAllText(_configFilePath, json);
            }
            catch (Exception)
            {
            }
        }

        public void ClearEnterpriseAuthType()
        {
            try
            {
                var existingConfig = LoadRawConfig();
                // AuthType is reset only when it is "enterprise", so an individual login survives.
                // The file is rewritten in both cases.
                if (existingConfig.AuthType == "enterprise")
                    existingConfig.AuthType = null;

                var json = JsonConvert.SerializeObject(existingConfig, Formatting.Indented);
                File.WriteAllText(_configFilePath, json);
            }
            catch (Exception)
            {
            }
        }

        public DeviceTokenConfig LoadDeviceToken()
        {
            try
            {
                if (File.Exists(_configFilePath))
                {
                    var json = File.ReadAllText(_configFilePath);
                    var config = JsonConvert.DeserializeObject<RevitConfig>(json);
                    // The device token does not depend on AuthType. It is returned whenever it is
                    // non-empty, even if its expiry has passed, and callers must compare
                    // TokenExpiresAt themselves.
                    if (config != null && !string.IsNullOrEmpty(config.DeviceToken))
                    {
                        return new DeviceTokenConfig
                        {
                            Token = config.DeviceToken,
                            TokenExpiresAt = config.DeviceTokenExpiresAt,
                            BackendUrl = config.BackendUrl
                        };
                    }
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        public void SaveDeviceToken(string token, DateTime expiresAt, string backendUrl)
        {
            try
            {
                var existingConfig = LoadRawConfig();
                existingConfig.DeviceToken = token;
                existingConfig.DeviceTokenExpiresAt = expiresAt;
                // The backend URL is stored next to the device token so that ClearDeviceToken
                // removes both together.
                existingConfig.BackendUrl = backendUrl;

                var json = JsonConvert.SerializeObject(existingConfig, Formatting.Indented);
                File.WriteAllText(_configFilePath, json);
            }
            catch (Exception)
            {
            }
        }

        public void ClearDeviceToken()
        {
            try
            {
                var existingConfig = LoadRawConfig();
                existingConfig.DeviceToken = null;
                existingConfig.DeviceTokenExpiresAt = null;
                existingConfig.BackendUrl = null;

                var json = JsonConvert.SerializeObject(existingConfig, Formatting.Indented);
                File.WriteAllText(_configFilePath, json);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Loads the raw configuration object
        /// </summary>
        private RevitConfig LoadRawConfig()
        {
            // A missing file, a read error, invalid JSON or a literal null all give a fresh empty
            // config. As a result, a save made after the file became unparseable replaces its old
            // contents with only the fields that save sets.
            try
            {
                if (File.Exists(_configFilePath))
                {
                    var json = File.ReadAllText(_configFilePath);
                    return JsonConvert.DeserializeObject<RevitConfig>(json) ?? new RevitConfig();
                }
            }
            catch (Exception)
            {
            }

            return new RevitConfig();
        }
    }

    /// <summary>
    /// Configuration model for Revit plugin settings
    /// </summary>
    public class RevitConfig
    {
        /// <summary>
        /// The last known Windows username used for authentication
        /// </summary>
        public string LastKnownWindowsUsername { get; set; }
        
        /// <summary>
        /// Authentication type: "enterprise" or "individual"
        /// </summary>
        public string AuthType { get; set; }
        
        /// <summary>
        /// Token for individual users
        /// </summary>
        public string Token { get; set; }
        
        /// <summary>
        /// Expiration time of the individual token
        /// </summary>
        public DateTime? TokenExpiresAt { get; set; }

        /// <summary>
        /// Device token for the desktop user
        /// </summary>
        public string DeviceToken { get; set; }

        /// <summary>
        /// Expiration time of the device token
        /// </summary>
        public DateTime? DeviceTokenExpiresAt { get; set; }

        /// <summary>
        /// Backend URL associated with the device token
        /// </summary>
        public string BackendUrl { get; set; }
    }
}
