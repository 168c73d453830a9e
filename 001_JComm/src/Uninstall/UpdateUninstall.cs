/*
 * Manages Windows uninstall registry entries for one display name. DeleteAllUninstalls scans the
 * current user and local machine hives and first collects each Uninstall subkey whose DisplayName
 * value matches. It deletes those subkey trees only after that, once the enumerated Uninstall key
 * has been closed. UpdateVersion creates or updates the local machine entry named after the
 * display name, then removes any current-user entries.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using JComm.Setup.Shared;

namespace Uninstall
{
    public class UpdateUninstall
    {
        private readonly string _displayName;
        private readonly string _appDir;
        private const string DISPLAY_NAME = "DisplayName";
        private const string UNINSTALL_KEY = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

        public UpdateUninstall(string displayName, string appDir)
        {
            _displayName = displayName;
            _appDir = appDir;
        }

        public void DeleteAllUninstalls()
        {
            DeleteUninstall(Registry.CurrentUser);
            DeleteUninstall(Registry.LocalMachine);
        }

        private void DeleteUninstall(RegistryKey hRootKey)
        {
            var keysToDelete = GetKeysToDelete(hRootKey);
            foreach (var key in keysToDelete)
            {
                hRootKey.DeleteSubKeyTree(key);
            }
        }

        private List<string> GetKeysToDelete(RegistryKey hKey)
        {
            var retVal = new List<string>();
            using var uninstallKey = hKey.OpenSubKey(UNINSTALL_KEY);
            if (uninstallKey == null)
                return retVal;
            foreach (var productKeyName in uninstallKey.GetSubKeyNames())
            {
                using var productKey = hKey.OpenSubKey(UNINSTALL_KEY + @"\" + productKeyName);
                // A missing DisplayName reads as an empty string, and the match is exact and
                // case-sensitive.
                if (productKey != null && productKey
                    .GetValue(DISPLAY_NAME, "")
                    .ToString() == _displayName)
                {
                    // Stores the path from the hive root, because DeleteSubKeyTree is called on
                    // the hive itself.
                    retVal.Add(UNINSTALL_KEY + @"\" + productKeyName);
                }
            }
            return retVal;
        }

        public void UpdateVersion(string version)
        {
            // The key is named after the display name, and DisplayName is set to the same text.
            // This is what lets DeleteAllUninstalls find the entry, since it matches on the
            // DisplayName value of any key.
            string uninstallSoft = UNINSTALL_KEY + @"\" + _displayName;
            // Opening a key for writing, or creating one, under the local machine hive requires
            // administrator rights; without them these calls throw.
            RegistryKey key = Registry.LocalMachine.OpenSubKey(uninstallSoft, true);
            try
            {
                // Only a newly created key gets the full set of values. For an existing key, only
                // DisplayVersion is updated.
                if (key == null)
                {
                    key = Registry.LocalMachine.CreateSubKey(uninstallSoft);
                    key.SetValue("DisplayVersion", version, RegistryValueKind.String);
                    key.SetValue("DisplayIcon", _appDir + "\\" + VariableName.APP_FILE_EXE, RegistryValueKind.String);
                    key.SetValue(DISPLAY_NAME, _displayName, RegistryValueKind.String);

                    // InstallDate records the creation day in yyyyMMdd form and is set only when
                    // the key is created.
                    key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"), RegistryValueKind.String);
                    key.SetValue("InstallLocation", _appDir, RegistryValueKind.String);
                    key.SetValue("ModifyPath", _appDir + "\\Update.exe", RegistryValueKind.String);

                    key.SetValue("Publisher", "Fennotra Construction Software Inc.", RegistryValueKind.String);
                    key.SetValue("UninstallString", _appDir + "\\Uninstall.exe", RegistryValueKind.String);

                }
                else
                {
                    key.SetValue("DisplayVersion", version, RegistryValueKind.String);
                }
            }
            finally
            {
                key?.Close();
            }

            // Afterwards, any current-user entry with this display name is removed, so only the
            // local machine entry remains.
            DeleteUninstall(Registry.CurrentUser);
        }
    }
}
