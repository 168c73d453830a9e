using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using JComm.Shared.Services.Interfaces;
using JComm.Shared.Services.Log;

namespace JComm.Shared.Services
{
    /// <summary>
    /// Gives the local Users group the rights on a folder, its subfolders and files, creating the
    /// folder where it is missing. A failure is logged and reported as false.
    /// </summary>
    public class DirectoryFileAccessService : IDirectoryFileAccessService
    {
        private readonly IHostingSystem _hostingSystem;
        private readonly ILog _log;

        public DirectoryFileAccessService(IHostingSystem hostingSystem, ILog log)
        {
            _hostingSystem = hostingSystem;
            _log = log;
        }

        public bool GrantDirAccess(string directory, FileSystemRights rights)
        {
            try
            {
                if (!_hostingSystem.DirectoryExists(directory))
                    _hostingSystem.CreateDirectory(directory);
                var info = _hostingSystem.GetDirectoryInformation(directory);
                var security = info.GetAccessControl();
                security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), rights,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                info.SetAccessControl(security);
                return true;
            }
            catch (Exception ex)
            {
                _log?.Write("GrantDirAccess " + directory + " failed: " + ex.Message);
                return false;
            }
        }
    }
}
