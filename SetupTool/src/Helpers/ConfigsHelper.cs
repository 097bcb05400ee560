/*
 * Keeps one update-server configuration per device as a JSON list inside the user setting
 * UpdateServerConfigsByID, reading and rewriting the whole list on each call, and backs up or
 * restores the per-user config file those settings live in. Reads fall back to an unsaved
 * placeholder marked with EMPTY_CHECKSUM when a device has no entry, and clearing stores that same
 * placeholder instead of deleting the entry.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using SetupTool.Models;
using DeviceDataProvider;
using NLog;

namespace SetupTool.Helpers
{
    public static class ConfigsHelper
    {
        public const string EMPTY_CHECKSUM = "no-checksum";

        public static void SaveServerConfig(ConfigFromUpdateServer serverConfig)
        {
            var storage = Properties.Settings.Default.UpdateServerConfigsByID;
            List<ConfigFromUpdateServer> storedConfigs;
            if (String.IsNullOrEmpty(storage))
            {
                storedConfigs = new List<ConfigFromUpdateServer>();
            }
            else
            {
                storedConfigs = JsonHelper.FromJson<List<ConfigFromUpdateServer>>(storage);
            }
            // Removing every entry with the same DeviceId before adding keeps one entry per
            // device; saving A' over stored [A, B] leaves [B, A'].
            storedConfigs.RemoveAll(c => c.DeviceId == serverConfig.DeviceId);
            storedConfigs.Add(serverConfig);
            Properties.Settings.Default.UpdateServerConfigsByID = JsonHelper.ToJson(storedConfigs);
            // Save writes the user config file; without it the new JSON would stay in memory only.
            Properties.Settings.Default.Save();
        }

        public static ConfigFromUpdateServer EmptyConfig(DeviceID deviceId) => new ConfigFromUpdateServer() { DeviceSettings = new DeviceSettings(), CheckSum = EMPTY_CHECKSUM, DeviceId = deviceId.Key };

        public static void ClearServerConfig(DeviceID deviceId)
        {
            SaveServerConfig(EmptyConfig(deviceId));
        }
        public static ConfigFromUpdateServer GetSavedServerConfig(DeviceID deviceId)
        {
            var storage = Properties.Settings.Default.UpdateServerConfigsByID;
            List<ConfigFromUpdateServer> storedConfigs;
            if (String.IsNullOrEmpty(storage))
            {
                storedConfigs = new List<ConfigFromUpdateServer>();
            }
            else
            {
                storedConfigs = JsonHelper.FromJson<List<ConfigFromUpdateServer>>(storage);
            }
            // The placeholder returned for an unknown device is not stored.
            return storedConfigs.Find(c => c.DeviceId == deviceId.Key) ?? EmptyConfig(deviceId);
        }

        /// <summary>
        /// Copies the per-user config to the same path plus .bak; exceptions from opening or saving
        /// reach the caller.
        /// </summary>
        public static void TryBackupConfigFile()
        {
            // Load configuration from PerUserRoamingAndLocal location
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
            // Config we go where we backup it
            string bakFilename = config.FilePath + ".bak";
            // Save config to location + .bak
            config.SaveAs(bakFilename, ConfigurationSaveMode.Modified, true);
        }

        public static bool TryToRestoreConfigFileFromBackup(string configFilename)
        {
            if (String.IsNullOrEmpty(configFilename))
            {
                return false;
            }
            bool restored = false;
            string bakfilename = configFilename + ".bak";
            // Returns true when either step acted, so a present file with no backup is deleted and
            // still reports true.
            if (File.Exists(configFilename))
            {
                // Current config is corrupted, so we delete it
                File.Delete(configFilename);
                restored = true;
            }
            if (File.Exists(bakfilename))
            {
                // There is a valid backup, so we copy it to the location
                File.Copy(bakfilename, configFilename, true);
                restored = true;
            }

            return restored;
        }
    }
}
