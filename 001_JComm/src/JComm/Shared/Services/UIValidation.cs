using System.Linq;
using JComm.Setup.Shared;
using JComm.Shared.Services.Interfaces;
using JComm.Shared.Services.Log;

namespace JComm.Shared.Services
{
    /// <summary>
    /// Checks of what the user types in the Setup wizard.
    /// </summary>
    public class UIValidation : IUIValidation
    {
        private readonly IHostingSystem _hostingSystem;
        private readonly ILog _log;

        public UIValidation(IHostingSystem hostingSystem, ILog log)
        {
            _hostingSystem = hostingSystem;
            _log = log;
        }

        /// <summary>
        /// True for an existing folder that holds the Fennotra program (sbbwin.exe) or whose
        /// parent holds it, as the application's GJCWIN folder does.
        /// </summary>
        public bool IsFennotraDirectory(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !_hostingSystem.DirectoryExists(path))
                return false;
            var parent = _hostingSystem.GetDirectoryName(path.TrimEnd('\\', '/'));
            var result = new[] { path, parent }.Any(d => !string.IsNullOrEmpty(d) && _hostingSystem.FileExist(_hostingSystem.PathCombine(d, VariableName.FENNOTRA_EXE)));
            if (!result)
                _log.Write(path + " is not a Fennotra folder");
            return result;
        }
    }
}
