/*
 * Unpacks each .jz archive found at the top of the staging folder into its own subfolder of the
 * package folder. It does this by running the decoder from the install folder through the command
 * executer, one archive after another.
 */
using System;
using System.IO;
using JComm.Setup.Shared;
using JComm.Shared.Services.Interfaces;
using JComm.Shared.Services.Log;

namespace JComm.Shared.Services
{
    /// <summary>
    /// Extracts each downloaded package "tmpDir\Name.jz" (a 7z archive) into
    /// "tmpDir\Packages\Name" with the 7zDec.exe of the install folder.
    /// </summary>
    public class HostZipService : IHostZipService
    {
        private readonly IHostingSystem _hostingSystem;
        private readonly ILog _log;
        private readonly IHostCmdExecuter _cmdExecuter;

        public HostZipService(IHostingSystem hostingSystem, ILog log, IHostCmdExecuter cmdExecuter)
        {
            _hostingSystem = hostingSystem;
            _log = log;
            _cmdExecuter = cmdExecuter;
        }

        public void ExtractFiles(string tmpDir, string appDir, Action started, Action finished)
        {
            var decoder = _hostingSystem.PathCombine(appDir, VariableName.DEC_NAME_S);
            foreach (var archive in _hostingSystem.GetFiles(tmpDir, "*.jz", SearchOption.TopDirectoryOnly))
            {
                // The subfolder is named after the archive without its extension, so "Web.jz"
                // extracts into the package folder's "Web" subfolder.
                var target = _hostingSystem.PathCombine(tmpDir, VariableName.PACKAGE_FOLDER, Path.GetFileNameWithoutExtension(archive));
                _hostingSystem.CreateDirectory(target);
                _log.Write("Extracting " + archive);
                // The quoted archive path is passed and the target is the working directory, so
                // the files land there; a nonzero exit code throws and skips the remaining
                // archives.
                if (_cmdExecuter.Execute(decoder, "x \"" + archive + "\"", target, started, finished) != 0)
                    throw new Exception("Could not extract " + archive);
            }
        }
    }
}
