/*
 * Reads and writes appSettings entries in the running executable's configuration file, treating
 * the text before the first underscore in a key as a type prefix. AddSetting accepts only the
 * Enable, List and Param prefixes. GetSetting returns Enable values as bool, List values as a
 * string array and anything else as the stored string. Every write goes through ChangeSettings,
 * which saves the file and reloads the section so that the existence checks in later calls see the
 * change.
 */
using System;
using System.Collections.Generic;
using System.Linq; 
using System.Text.RegularExpressions;
using System.Configuration;

namespace MelmeTia
{
    public class ConfigurationHelper
    {
        public static void AddSetting(string key, string value)
        {
            // AddSetting and SetSetting hand off to each other depending on whether the key
            // exists, so either one can insert or update. Only new keys go through the prefix
            // check.
            if (ConfigurationManager.AppSettings.AllKeys.Contains(key))
            {
                SetSetting(key, value);
                return;
            }
            // The prefix is the first run of letters and digits that is followed by an underscore;
            // for example, "Enable_Log" gives "Enable". A key with no underscore gives an empty
            // prefix, which reaches the throwing default.
            switch (Regex.Match(key, @"[A-Za-z0-9]+_").Value.Replace("_", ""))
            {
                case "Enable":
                    // This check is case-sensitive: only the exact text "true" is kept, so "True"
                    // is stored as "false".
                    value = value == "true" ? "true" : "false";
                    break;
                case "List":
                case "Param":
                    break;
                default:
                    throw new ArgumentException();
            }
            ChangeSettings(s => s.Add(key, value));
        }
        
        public static Boolean DeleteSetting(string key)
        {
            if (ConfigurationManager.AppSettings.AllKeys.Contains(key))
            {
                ChangeSettings(s => s.Remove(key));
                return true;
            }
            else
                return false;
        }

        public static void SetSetting(string key, string value)
        {
            if (!ConfigurationManager.AppSettings.AllKeys.Contains(key))
            {
                AddSetting(key, value);
                return;
            }

            ChangeSettings(s => s[key].Value = value);
        }

        /// <summary>
        /// AppSettings is read-only at run time: change the application's configuration file and reload the section
        /// </summary>
        private static void ChangeSettings(Action<KeyValueConfigurationCollection> change)
        {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            change(config.AppSettings.Settings);
            config.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection("appSettings");
        }

        public static object GetSetting(string key)
        {
            if (!ConfigurationManager.AppSettings.AllKeys.Contains(key))
                throw new ArgumentException();

            string TypeName = Regex.Match(key, @"[A-Za-z0-9]+_").Value.Replace("_", "");
            string value = ConfigurationManager.AppSettings.Get(key);

            switch (TypeName)
            {
                case "Enable":
                    // Unlike the check in AddSetting, this comparison ignores case.
                    return value.ToLower()=="true";
                case "Param":
                    return value;
                case "List":
                    return value.Split(',').ToArray();
                default:
                    return value;
            }
        }
        public static string GetConnection(string ConnectionName) {
            try
            {
                // The indexer gives null for an unknown name, so reading ConnectionString throws,
                // and the catch turns that into an empty string.
                return ConfigurationManager.ConnectionStrings[ConnectionName].ConnectionString;
            }
            catch { return string.Empty; }
        }
        
    }
}
