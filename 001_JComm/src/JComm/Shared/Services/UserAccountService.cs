/*
 * Validates an account by asking Windows LogonUser for a network logon with the given password
 * and, on success, closing the returned token at once. A refused logon gives false, and an
 * exception from the calls is logged and also gives false.
 */
using System;
using System.Runtime.InteropServices;
using JComm.Shared.Services.Interfaces;
using JComm.Shared.Services.Log;

namespace JComm.Shared.Services
{
    /// <summary>
    /// Checks a Windows account ("domain\user" or "user@domain") by logging it on; where the
    /// check cannot run, it is logged and the account counts as not valid.
    /// </summary>
    public class UserAccountService : IUserAccountService
    {
        private const int LOGON32_LOGON_NETWORK = 3;
        private const int LOGON32_PROVIDER_DEFAULT = 0;
        private readonly ILog _log;

        public UserAccountService(ILog log)
        {
            _log = log;
        }

        public bool IsValidUser(string userName, string password)
        {
            if (string.IsNullOrEmpty(userName))
                return false;
            // Only a backslash splits. "CORP\jo" gives domain CORP and user jo, and "CORP\jo\x"
            // gives user jo\x. "jo@corp" keeps the whole name with a null domain, which LogonUser
            // reads as a user principal name.
            var parts = userName.Split(new[] { '\\' }, 2);
            var domain = parts.Length > 1 ? parts[0] : null;
            var user = parts.Length > 1 ? parts[1] : userName;
            try
            {
                if (!LogonUser(user, domain, password, LOGON32_LOGON_NETWORK, LOGON32_PROVIDER_DEFAULT, out var token))
                    return false;
                CloseHandle(token);
                return true;
            }
            catch (Exception ex)
            {
                _log.Write("Could not validate " + userName + ": " + ex.Message);
                return false;
            }
        }

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(string user, string domain, string password, int logonType, int logonProvider, out IntPtr token);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);
    }
}
