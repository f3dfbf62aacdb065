/*
 * Reads and writes appSettings entries. GetConfig(key) reads from a Configuration opened from the
 * executing assembly's path plus ".config". The other GetConfig overload and both SetConfig
 * overloads use the process configuration through ConfigurationManager, which can be a different
 * file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Configuration;

namespace DZQZ.SignBase
{

    class ReadConf
    {
        /// <summary>
        /// Opened once when the type initializes. SetConfig never reloads this instance, so
        /// GetConfig(key) keeps returning the values read at that point.
        /// </summary>
        public static string configPath = Assembly.GetExecutingAssembly().Location + ".config";
        public static Configuration ConfigurationInstance = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = configPath }, ConfigurationUserLevel.None);
        public static string GetConfig(string key)
        {
            // A missing key makes Settings[key] null, so reading .Value throws
            // NullReferenceException.
            return ConfigurationInstance.AppSettings.Settings[key].Value;
        }

        public static Dictionary<string, string> GetConfig()
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();
            // Copies every appSettings key and value into a new dictionary.
            foreach (string key in ConfigurationManager.AppSettings.AllKeys)
            {
                dict.Add(key, ConfigurationManager.AppSettings[key]);
            }
            return dict;
        }

        public static string GetConfig(string key, string defaultValue)
        {
            string configValue = defaultValue;
            // Falls back to defaultValue when the key is absent or its value is null.
            if (ConfigurationManager.AppSettings.AllKeys.Contains(key))
            {
                configValue = ConfigurationManager.AppSettings[key];
            }
            if (configValue == null)
            {
                configValue = defaultValue;
            }
            return configValue;
        }

        /// <summary>
        /// Adds the key or overwrites its value, then saves. It refreshes the cached appSettings
        /// section so the next ConfigurationManager.AppSettings read sees the change. Any exception
        /// returns false.
        /// </summary>
        public static bool SetConfig(string key, string value)
        {
            try
            {
                Configuration conf = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                if (!conf.AppSettings.Settings.AllKeys.Contains(key))
                {
                    conf.AppSettings.Settings.Add(key, value);
                }
                else
                {
                    conf.AppSettings.Settings[key].Value = value;
                }
                conf.Save();
                ConfigurationManager.RefreshSection("appSettings");
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool SetConfig(Dictionary<string, string> dict)
        {
            try
            {
                // A null or empty dictionary returns false without opening or saving anything.
                // Otherwise all entries are written and saved together.
                if (dict == null || dict.Count == 0)
                {
                    return false;
                }
                Configuration conf = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                foreach (string key in dict.Keys)
                {
                    if (!conf.AppSettings.Settings.AllKeys.Contains(key))
                    {
                        conf.AppSettings.Settings.Add(key, dict[key]);
                    }
                    else
                    {
                        conf.AppSettings.Settings[key].Value = dict[key];
                    }
                }
                conf.Save();
                ConfigurationManager.RefreshSection("appSettings");
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
