/*
 * Maintains the product's entry under the Windows Uninstall registry key. UpdateVersion writes the
 * entry under LocalMachine, using the display name as the subkey name. It creates the entry with a
 * full set of values when it is missing, and otherwise refreshes only the version and size. It
 * then removes every CurrentUser entry whose DisplayName equals that name. DeleteAllUninstalls
 * removes matching entries from both hives. Writing under LocalMachine needs administrative
 * rights.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using JComm.Setup.Shared;

namespace Update
{
    public class UpdateUninstall
    {
        /// <summary>
        /// A path relative to a hive root; entry paths are built by appending a backslash and a
        /// subkey name.
        /// </summary>
        private const string CRegistryUninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

        private const string KRegVersionKey = "DisplayVersion";
        private const string KRegDisplayIconKey = "DisplayIcon";
        private const string KRegDisplayNameKey = "DisplayName";
        private const string KRegInstallDateKey = "InstallDate";
        private const string KRegInstallLocationKey = "InstallLocation";
        private const string KRegModifyPathKey = "ModifyPath";
        private const string KPublisherKey = "Publisher";
        private const string KRegUninstallStringKey = "UninstallString";
        private const string KRegEstimatedSizeKey = "EstimatedSize";

        /// <summary>
        /// Used both as the subkey name written by UpdateVersion and as the DisplayName value
        /// matched when deleting.
        /// </summary>
        private readonly string _displayName;
        private readonly string _appDir;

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

        /// <summary>
        /// A null root is ignored; each matching entry is removed with its whole subtree, and an
        /// error while deleting propagates to the caller.
        /// </summary>
        private void DeleteUninstall(RegistryKey hRootKey)
        {
            if (hRootKey == null)
                return;

            List<string> keysToDelete = GetKeysToDelete(hRootKey);
            if (keysToDelete.Any())
            {
                foreach (string keyToDelete in keysToDelete)
                {
                    hRootKey.DeleteSubKeyTree(keyToDelete);
                }
            }
        }

        /// <summary>
        /// Returns paths relative to hKey, such as the Uninstall path plus a backslash plus the
        /// subkey name, so the caller can delete them from the same root.
        /// </summary>
        private List<string> GetKeysToDelete(RegistryKey hKey)
        {
            var result = new List<string>();
            if (hKey == null)
                return result;

            using RegistryKey hUninstallKey = hKey.OpenSubKey(CRegistryUninstallKey);

            if (hUninstallKey == null)
                return result;

            string[] keys = hUninstallKey.GetSubKeyNames();

            if (keys == null)
                return result;

            foreach (var key in keys)
            {
                var productKeyPath = CRegistryUninstallKey + "\\" + key;
                using RegistryKey hProductKey = hKey.OpenSubKey(productKeyPath);

                Object name = hProductKey.GetValue(KRegDisplayNameKey, "");

                // An exact, case-sensitive match against the stored DisplayName; entries found by
                // any other subkey name are matched too.
                if (name as string == _displayName)
                    result.Add(productKeyPath);
            }

            return result;
        }

        public void UpdateVersion(string version)
        {
            // Size in kilobytes by integer division; e.g. 5,000,000 bytes gives 4882.
            long size = DirSize(new DirectoryInfo(_appDir)) / 1024;
            string uninstallRegRoot = CRegistryUninstallKey + "\\" + _displayName;
            // Opened writable so the existing-entry branch can overwrite values.
            RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(uninstallRegRoot, true);
            try
            {
                if (registryKey == null)
                {
                    registryKey = Registry.LocalMachine.CreateSubKey(uninstallRegRoot);
                    registryKey.SetValue(KRegVersionKey, version, RegistryValueKind.String);
                    registryKey.SetValue(KRegDisplayIconKey, _appDir + "\\" + VariableName.APP_FILE_EXE, RegistryValueKind.String);
                    registryKey.SetValue(KRegDisplayNameKey, _displayName, RegistryValueKind.String);
                    // The install date, publisher and paths are written only when the entry is
                    // created, so later updates keep them.
                    registryKey.SetValue(KRegInstallDateKey, DateTime.Now.ToString("yyyyMMdd"), RegistryValueKind.String);
                    registryKey.SetValue(KRegInstallLocationKey, _appDir, RegistryValueKind.String);
                    registryKey.SetValue(KRegModifyPathKey, _appDir + @"\Update.exe", RegistryValueKind.String);
                    registryKey.SetValue(KPublisherKey, "Fennotra Construction Software Inc.", RegistryValueKind.String);
                    registryKey.SetValue(KRegUninstallStringKey, _appDir + @"\Uninstall.exe", RegistryValueKind.String);
                    registryKey.SetValue(KRegEstimatedSizeKey, size, RegistryValueKind.DWord);
                }
                else
                {
                    registryKey.SetValue(KRegVersionKey, version, RegistryValueKind.String);
                    registryKey.SetValue(KRegEstimatedSizeKey, size, RegistryValueKind.DWord);
                }
            }
            finally
            {
                registryKey?.Close();
            }

            // Only CurrentUser is cleaned, so the LocalMachine entry just written remains.
            DeleteUninstall(Registry.CurrentUser);
        }

        private long DirSize(DirectoryInfo directory)
        {
            // Recursively sums file lengths over all subdirectories; a missing application
            // directory makes GetFiles throw.
            return directory.GetFiles().Sum(fi => fi.Length) + directory.GetDirectories().Sum(di => DirSize(di));
        }

    }
}
