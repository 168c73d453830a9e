/*
 * Changes the account a Windows service logs on as. ChangeServiceAccountInfo first tries the
 * service control manager through ChangeServiceConfig, and only if that returns false does it fall
 * back to the WMI Win32_Service Change method. Both paths report through the static _Log, which
 * must be assigned before any call.
 */
using System;
using System.ComponentModel;
using System.Management;
using System.Runtime.InteropServices;
using JComm.Shared.Services.Log;

namespace Update.WinServiceHelper
{
    public class WSConfigurationService
    {
        #region Constants and Variables

        private const int SC_MANAGER_ALL_ACCESS = 0xF003F;
        /// <summary>
        /// Passing this value for the service type, start type and error control leaves those
        /// settings as they are.
        /// </summary>
        private const UInt32 SERVICE_NO_CHANGE = 0xFFFFFFFF;
        private const UInt32 SERVICE_QUERY_CONFIG = 0x00000001;
        private const UInt32 SERVICE_CHANGE_CONFIG = 0x00000002;
        /// <summary>
        /// Public and static, so the caller must assign it before calling ChangeServiceAccountInfo;
        /// every path writes to it first.
        /// </summary>
        public static ILog _Log;
        #endregion

        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern Boolean ChangeServiceConfig(
        IntPtr hService,
        UInt32 nServiceType,
        UInt32 nStartType,
        UInt32 nErrorControl,
        String lpBinaryPathName,
        String lpLoadOrderGroup,
        IntPtr lpdwTagId,
        [In] char[] lpDependencies,
        String lpServiceStartName,
        String lpPassword,
        String lpDisplayName);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName, uint dwDesiredAccess);

        [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr OpenSCManager(
        string machineName,
        string databaseName,
        uint dwAccess);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CloseServiceHandle(IntPtr hSCObject);

        #region Change the state of a service -----------------------------------

        /// <summary>
        /// Returns true as soon as either path succeeds; the result is false only when both fail,
        /// and each failure is logged rather than thrown.
        /// </summary>
        public static bool ChangeServiceAccountInfo(string serviceName, string username, string password)
        {
            _Log.Write("Changing Service AccountInfo....");
            if (ChangeServiceAccountInfo_Win32(serviceName, username, password)) return true;
            try
            {
                const string wmiPath = "Win32_Service.Name='{0}'";
                using (ManagementObject service = new ManagementObject(new ManagementPath(string.Format(wmiPath, serviceName))))
                {
                    // Change takes eleven arguments in a fixed order; only the seventh and eighth,
                    // the start name and password, are given, and null leaves the others
                    // unchanged.
                    var result = (UInt32)service.InvokeMethod("Change", new Object[]
                    {
                        null, null, null, null, null, null, 
                        username, password, 
                        null, null, null
                    });
                    // Change returns 0 on success; any other code is written to the log.
                    if (result == 0)
                    {
                        _Log.Write("Service account information changed successfully");
                        return true;
                    }
                    _Log.Write("Failed to change Service account information");
                    _Log.Write("Error code: " + result);
                    return false;
                }
            }
            catch (Exception ex)
            {
                _Log.Write("Service account information changed with error:" + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Any failure, from opening the manager, opening the service or the change itself, is
        /// turned into an exception, logged, and reported as false so the caller can try WMI.
        /// </summary>
        private static bool ChangeServiceAccountInfo_Win32(string serviceName, string username, string password)
        {
            IntPtr scManagerHandle = IntPtr.Zero, serviceHandle = IntPtr.Zero;
            try
            {
       
                _Log.Write("Changing Service AccountInfo using Win 32....");

                // A null machine and database name open the default service database on the local
                // machine.
                scManagerHandle = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
                if (scManagerHandle == IntPtr.Zero)
                {
                    throw new ExternalException("Open Service Manager Error");
                }

                serviceHandle = OpenService(scManagerHandle, serviceName, (SERVICE_QUERY_CONFIG | SERVICE_CHANGE_CONFIG));
                if (serviceHandle == IntPtr.Zero)
                {
                    throw new ExternalException("Open Service Error");
                }


                // Null strings and SERVICE_NO_CHANGE keep every setting except the account name
                // and password.
                var ret = ChangeServiceConfig(serviceHandle,
                    SERVICE_NO_CHANGE, 
                    SERVICE_NO_CHANGE,
                    SERVICE_NO_CHANGE, null, null, 
                    IntPtr.Zero, 
                    null, username, password, null);
                if (ret == false)
                {
                    // The error code is read right after the call, which works because the import
                    // sets SetLastError.
                    var err = new Win32Exception(Marshal.GetLastWin32Error());
                    throw new ExternalException("Could not change user account and password: " + err.Message);
                }

                _Log.Write("Service account information changed successfully using Win 32");
                return true;
            }
            catch (Exception ex)
            {
                _Log.Write("Win 32 Service account information changed with error:" + ex.ToString());
                return false;
            }
            finally
            {
                if (serviceHandle != IntPtr.Zero) CloseServiceHandle(serviceHandle);
                if (scManagerHandle != IntPtr.Zero) CloseServiceHandle(scManagerHandle);
            }
        }

        #endregion
    }
}
