using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using JComm.Setup.Shared;
using JComm.Shared.Services.Interfaces;
using JComm.Shared.Services.Log;
using JComm.Shared.Utilities;

namespace JComm.Shared.Services
{
    /// <summary>
    /// Moves extracted packages from the staging folder into place.
    /// </summary>
    public class HostApplicationService : IHostApplicationService
    {
        private readonly ILog _log;
        private readonly IHostingSystem _hostingSystem;
        private readonly IDirectoryFileAccessService _directoryFileAccessService;
        private readonly IFileOperation _fileOperation;
        private readonly ISerializer _serializer;
        private readonly IHostCmdExecuter _cmdExecuter;

        public HostApplicationService(ILog log, IHostingSystem hostingSystem, IDirectoryFileAccessService directoryFileAccessService,
            IFileOperation fileOperation, ISerializer serializer, IHostCmdExecuter cmdExecuter)
        {
            _log = log;
            _hostingSystem = hostingSystem;
            _directoryFileAccessService = directoryFileAccessService;
            _fileOperation = fileOperation;
            _serializer = serializer;
            _cmdExecuter = cmdExecuter;
        }

        /// <summary>
        /// Moves the folder; where it cannot be moved in one step (another volume) it is copied
        /// and the source deleted.
        /// </summary>
        public void MoveDirectory(string source, string destination)
        {
            try
            {
                Directory.Move(HostingSystem.Native(source), HostingSystem.Native(destination));
            }
            catch (IOException)
            {
                foreach (var dir in _hostingSystem.GetDirectories(source, "*", SearchOption.AllDirectories))
                    _hostingSystem.CreateDirectory(_hostingSystem.PathCombine(destination, dir.Substring(HostingSystem.Native(source).Length)));
                _hostingSystem.CreateDirectory(destination);
                foreach (var file in _hostingSystem.GetFiles(source, "*", SearchOption.AllDirectories))
                    _fileOperation.FileCopy(file, _hostingSystem.PathCombine(destination, file.Substring(HostingSystem.Native(source).Length)), true);
                _hostingSystem.DeleteDirectory(source, true);
            }
        }

        /// <summary>
        /// Each folder of "tmpDir\Packages" is one extracted package: its folders replace those of
        /// the install folder and its files overwrite them ("Common" goes to the shared Common
        /// folder, as Uninstall /clear_tmp does). Unless moveUpdaterFiles is set, the
        /// PostUpdateFiles stay staged for Uninstall /clear_tmp, since the updater holds them.
        /// A failure throws with failedPackageDir naming the package folder.
        /// </summary>
        public bool MovePackagesFromTempToApplicationFolder(string tmpDir, string appDir, Action progress, out string failedPackageDir, bool moveUpdaterFiles)
        {
            failedPackageDir = string.Empty;
            var packagesDir = _hostingSystem.PathCombine(tmpDir, VariableName.PACKAGE_FOLDER);
            if (!_hostingSystem.DirectoryExists(packagesDir))
                return true;
            _directoryFileAccessService.GrantDirAccess(appDir, FileSystemRights.ReadAndExecute);
            foreach (var package in _hostingSystem.GetDirectories(packagesDir))
            {
                failedPackageDir = package;
                var destDir = appDir;
                if (_hostingSystem.GetFileName(package) == "Common")
                    destDir = _hostingSystem.PathCombine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Fennotra Software Applications\\Common");
                _hostingSystem.CreateDirectory(destDir);
                foreach (var dir in _hostingSystem.GetDirectories(package))
                {
                    var dest = _hostingSystem.PathCombine(destDir, _hostingSystem.GetFileName(dir));
                    if (_hostingSystem.DirectoryExists(dest))
                        _hostingSystem.DeleteDirectory(dest, true);
                    MoveDirectory(dir, dest);
                }
                foreach (var file in _hostingSystem.GetFiles(package))
                {
                    var name = _hostingSystem.GetFileName(file);
                    if (!moveUpdaterFiles && VariableName.PostUpdateFiles.Any(p => string.Equals(p, name, StringComparison.OrdinalIgnoreCase)))
                        continue;
                    _fileOperation.FileCopy(file, _hostingSystem.PathCombine(destDir, name), true);
                    _fileOperation.FileDelete(file);
                }
                _log.Write("Package " + package + " has been moved to " + destDir);
                progress?.Invoke();
            }
            failedPackageDir = string.Empty;
            return true;
        }
    }
}
