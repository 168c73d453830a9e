/*
 * Updates the installed application from the selected repository packages. Init builds the host
 * services around the main window's log and must run before PerformUpdate or InstallWinService.
 * PerformUpdate stops the Windows service, downloads packages into the temp directory, extracts
 * and reconfigures them, moves them into the application directory, rewrites the repository list
 * and, for application updates, reinstalls the service and refreshes the uninstall entry. Commands
 * go through RunCmd, and each MovePrBar call advances the progress bar and pumps the dispatcher so
 * the window repaints during this synchronous work.
 */
using JComm.Setup.Shared;
using JComm.Shared.Services;
using JComm.Shared.Services.Interfaces;
using JComm.Shared.Services.Log;
using JComm.Setup.Shared.Properties;
using JComm.Shared.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Update.Helper;
using Fennotra.WebserverSetup.Shared.Services;

namespace Update
{
    public partial class UpdtControl2 : UserControl
    {
        /// <summary>
        /// Supplies shared state: directories, server data, repository lists and the repository
        /// downloader; set only by Init.
        /// </summary>
        private MainWindow _mw;

        private IWindowServiceHelper _windowServiceHelper;
        private IHostCmdExecuter _hostCmdExecuter;
        private IHostingSystem _hostingSystem;
        private IFileOperation _fileOperation;
        private IDirectoryFileAccessService _directoryFileAccessService;
        private WebServerConfigurator _webServerConfigurator;
        private IHostApplicationService _hostApplicationService;
        private readonly ISerializer _serializer;
        private IHostZipService _hostZipService;
        private ILog _log;
        private IUserAccountService _userAccountService;

        /// <summary>
        /// Only the serializer is created here; every other service stays null until Init runs.
        /// </summary>
        public UpdtControl2()
        {
            _serializer = SerializerFactory.Create();
            InitializeComponent();
        }

        /// <summary>
        /// Builds each service on the main window's log; several services share the same
        /// HostingSystem and HostCmdExecuter instances.
        /// </summary>
        public void Init(MainWindow mw)
        {
            _mw = mw;
            _log = _mw.Log;
            _userAccountService = new UserAccountService(_log);
            _hostCmdExecuter = new HostCmdExecuter(_log);
            _windowServiceHelper = new WindowServiceHelper(_log, _hostCmdExecuter);
            _hostingSystem = new HostingSystem();
            _fileOperation = new FileOperation();
            _directoryFileAccessService = new DirectoryFileAccessService(_hostingSystem, _log);
            _webServerConfigurator = new WebServerConfigurator(_hostCmdExecuter, _log);
            _hostZipService = new HostZipService(_hostingSystem, _log, _hostCmdExecuter);
            _hostApplicationService = new HostApplicationService(_log, _hostingSystem, _directoryFileAccessService, _fileOperation, _serializer, _hostCmdExecuter);
        }

        /// <summary>
        /// Runs the executable with "uninstall" from the application directory; failures are logged
        /// and swallowed, so the update continues.
        /// </summary>
        private void UninstallWinService(string exeFile)
        {
            _log.Write("Starting uninstall Win Service: " + exeFile);
            try
            {
                RunCmd(exeFile, "uninstall", _mw.AppDir, () => MovePrBar());
            }
            catch (Exception ex)
            {
                var innerEx = ex.InnerException != null ? ex.InnerException.Message : "";
                _log.Write("Error Uninstall " + Settings.Default.JCOMMServiceName + " WinService  : " + ex.Message + " Inner Exeption: " + innerEx + ex.Message);
            }
        }




        /// <summary>
        /// Returns true only if download, extraction and the package move all succeed; an empty
        /// list skips the update block, leaves ret true, still writes the repository list and
        /// restarts the executable if it exists.
        /// </summary>
        public bool PerformUpdate(IEnumerable<string> updateList)
        {
            uc2PrBar.Value = 0;
            MovePrBar();
            bool ret = true;
            bool isJcomm = false;

            _log.Write("***************************************\n\n\n");
            _log.Write("Update started.");
            
            var jcommExePath = _hostingSystem.PathCombine(_mw.AppDir, VariableName.APP_FILE_EXE);
            if (updateList.Any())
            {
                _windowServiceHelper.StopService(Settings.Default.JCOMMServiceName);

                // A package name containing the application key marks an application update, which
                // later triggers the service reinstall and uninstall-entry refresh; missing
                // version lines are logged as "Unknown" or "Undefined".
                if (updateList.Any(t => t.Contains(VariableName.APPLICATION)))
                {
                    var localVersion = _mw.LocalRepoList.FirstOrDefault(t => t.Contains(VariableName.VERKEY));
                    var serverVersion = _mw.ServerRepoList.FirstOrDefault(t => t.Contains(VariableName.VERKEY));
                    localVersion = string.IsNullOrEmpty(localVersion) ? "Unknown" : localVersion;
                    serverVersion = string.IsNullOrEmpty(serverVersion) ? "Undefined" : serverVersion;
                    isJcomm = true;
                    _log.Write(string.Format("Updating from '{0}' to '{1}'.", localVersion, serverVersion));
                }

                Win32APIDllWrapper.SetDllDirectory(_mw.AppDir);

                // Maximum is a fixed step count; MovePrBar calls here and in the callbacks advance
                // toward it, and the numbered comments mark some of those steps.
                uc2PrBar.Maximum = 52;
                MovePrBar(); //1

                var localTempDir = _mw.TmpDir;
                _hostingSystem.CreateDirectory(_mw.TmpDir);

                // Grants read-and-execute on the application directory and full control on the log
                // file's directory before any file work starts.
                _directoryFileAccessService.GrantDirAccess(_mw.AppDir, FileSystemRights.ReadAndExecute);

                // #9548
                _directoryFileAccessService.GrantDirAccess(Path.GetDirectoryName(_log.LogFileName), FileSystemRights.FullControl);

                try
                {
                    // Emptying the temp directory first keeps files from an earlier run out of the
                    // extraction and move below.
                    DeleteDirectory(localTempDir);

                    _mw._repo.DownloadAllRepoFiles(localTempDir, VariableName.AppRepos, updateList); //2

                    _hostZipService.ExtractFiles(localTempDir, _mw.AppDir, () => MovePrBar(), () => MovePrBar());             //3, 4

                    // Each application executable found in the extracted temp tree has its
                    // configuration updated from the server data before it is moved into place.
                    _hostingSystem.GetFiles(localTempDir, VariableName.APP_FILE_EXE, System.IO.SearchOption.AllDirectories)
                        .ToList()
                        .ForEach(c => _webServerConfigurator.UpdateConfig(c, _mw.SrvData));

                    // The stop command runs only if the executable is already installed; the
                    // three-second sleep follows before files are replaced.
                    if (_fileOperation.FileExists(jcommExePath))
                    {
                        RunCmd(jcommExePath, "stop", null, null);
                    }

                    System.Threading.Thread.Sleep(3000);

                    var failedPackageDir = string.Empty;
                    try
                    {
                        // failedPackageDir comes back through the out parameter so the catch below
                        // can tell which package failed.
                        ret = _hostApplicationService.MovePackagesFromTempToApplicationFolder(
                            localTempDir,
                            _mw.AppDir,
                            () => MovePrBar(),
                            out failedPackageDir,
                            false);

                        // The old service is uninstalled only after a successful move of an
                        // application update, and only if it is registered and its executable
                        // exists.
                        if (isJcomm && ret && _windowServiceHelper.IsServiceInstalled(Settings.Default.JCOMMServiceName) && _fileOperation.FileExists(jcommExePath))
                        {
                            UninstallWinService(jcommExePath);
                        }
                    }

                    catch (Exception ex)
                    {
                        _log.Write("Error moving packages from " + failedPackageDir + ": " + ex.Message);
                        ret = false;
                        // Blanks the failed package's "name.jz|" entry and replaces the version
                        // line with "Version: corrupted." in the shared server list; a failed
                        // directory ending in Pkg blanks the line starting "Pkg.jz|".
                        for (int i = 0; i < _mw.ServerRepoList.Length; i++)
                        {
                            var packageName = System.IO.Path.GetFileName(failedPackageDir);
                            if (_mw.ServerRepoList[i].StartsWith(packageName + ".jz|"))
                            {
                                _mw.ServerRepoList[i] = "";
                            }
                            else if (_mw.ServerRepoList[i].StartsWith(VariableName.VERKEY))
                            {
                                _mw.ServerRepoList[i] = "Version: corrupted.";
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    // A failure in download, extraction, configuration or stop is logged, with its
                    // inner message when present, and makes the result false.
                    if (ex.Message != null)
                        _log.Write(ex.Message);
                    if (ex.InnerException != null && ex.InnerException.Message != null)
                        _log.Write(ex.InnerException.Message);

                    ret = false;

                }

            }

            MovePrBar(); //5

            _log.Write(string.Format("Steps: {0}", uc2PrBar.Value));

            if (ret)
            {
                // An existing repository list file is replaced with the full server list;
                // otherwise only the requested package lines are written.
                var repoFile = _hostingSystem.PathCombine(_mw.AppDir, VariableName.REPOSITORY_LIST);
                if (File.Exists(repoFile))
                {
                    File.Delete(repoFile);
                    File.WriteAllLines(repoFile, _mw.ServerRepoList);
                }
                else
                {
                    File.WriteAllLines(repoFile, updateList);
                }

                if (isJcomm)
                {
                    // The reinstall follows the earlier uninstall; DeleteUrlAcl and the
                    // uninstall-entry refresh run only for application updates.
                    InstallWinService();

                    _webServerConfigurator.DeleteUrlAcl(_mw.SrvData, () => MovePrBar());

                    // Takes the text after the web-server version key; with no such line the key
                    // itself is used, so the version becomes an empty string.
                    var ver = (_mw.ServerRepoList.FirstOrDefault(line => line.StartsWith(VariableName.WEBSERVER_VERKEY)) ?? VariableName.WEBSERVER_VERKEY).Trim().Substring(VariableName.WEBSERVER_VERKEY.Length);
                    UpdateUninstall updateUninstall = new UpdateUninstall(VariableName.DISPLAY_NAME, _mw.AppDir);
                    updateUninstall.DeleteAllUninstalls();
                    updateUninstall.UpdateVersion(ver);
                }

                _log.Write(string.Join(Environment.NewLine, _mw.ServerRepoList));
                _log.Write("Update completed successfully.");
            }
            else
            {
                _log.Write("*** Update completed with ERRORS!");
            }

            // The executable is started again whether or not the update succeeded, as long as it
            // exists.
            if (_fileOperation.FileExists(jcommExePath))
            {
                RunCmd(_hostingSystem.PathCombine(_mw.AppDir, VariableName.APP_FILE_EXE), "start", null, () => MovePrBar());
            }


            return ret;
        }

        private void DeleteProcess(string exeName)
        {
            _log.Write("Deleting all " + exeName + " processes");
            var processes = Process.GetProcesses().Where(pr => pr.ProcessName == exeName);
            if (processes != null && exeName.Any())
            {
                foreach (var process in processes)
                {
                    _log.Write(string.Format("DeleteProcess: {0}", exeName));
                    process.Kill();
                    _log.Write(string.Format("DeleteProcess: {0} - Done.", exeName));
                }
            }
        }

        /// <summary>
        /// Deletes recursively, then polls every 256 ms up to 128 times, about 32.8 seconds, until
        /// the directory is gone; the first wait happens even if it was already absent, and a
        /// directory that never disappears just ends the loop without error.
        /// </summary>
        private void DeleteDirectory(string dir)
        {
            if (_hostingSystem.DirectoryExists(dir))
            {
                _hostingSystem.DeleteDirectory(dir, true);
            }
            for (int j = 0; j < 128; j++)
            {
                System.Threading.Thread.Sleep(256);
                if (!_hostingSystem.DirectoryExists(dir))
                    break;
            }
        }


        /// <summary>
        /// Maps each path by replacing the src text with dest, creating every subdirectory before
        /// copying files over any existing ones.
        /// </summary>
        private void CopyDirectory(string src, string dest)
        {
            _hostingSystem.CreateDirectory(dest);

            foreach (var dir in _hostingSystem.GetDirectories(src, "*", System.IO.SearchOption.AllDirectories))
                _hostingSystem.CreateDirectory(dir.Replace(src, dest));
            foreach (var f in _hostingSystem.GetFiles(src, "*.*", System.IO.SearchOption.AllDirectories))
                _fileOperation.FileCopy(f, f.Replace(src, dest), true);

        }

        /// <summary>
        /// Copies before deleting, so the source is removed only after the copy completes without
        /// throwing.
        /// </summary>
        private void MoveDirectory(string src, string dest)
        {
            CopyDirectory(src, dest);
            DeleteDirectory(src);
        }

        /************* WIN SERVICE PART ************/

        public void InstallWinService()
        {
            var jcommPath = _hostingSystem.PathCombine(_mw.AppDir, VariableName.APP_FILE_EXE);
            try
            {
                // Local System installs need only autostart; otherwise the domain user name and
                // password are passed as quoted arguments.
                string install = _mw.SrvData.UseLocalSystem ? "install --autostart" : "install  -username:" + HostCmdExecuter.QuoteArgument(_mw.SrvData.DomainUserName) + " -password:" + HostCmdExecuter.QuoteArgument(_mw.SrvData.DomainUserPwd) + " --autostart";

                RunCmd(jcommPath, install, null, () => MovePrBar());
            }
            catch (Exception ex)
            {
                _log.Write("Install WinService:" + ex.Message);
            }
        }




        /************* GENERAL PART ************/
        // do events
        private double MovePrBar()
        {
            // Each call adds one step, and the ProgressBar clamps values beyond Maximum; the new
            // value is returned after the dispatcher drains pending work.
            uc2PrBar.Value++;
            DoEvents();
            return uc2PrBar.Value;
        }

        /// <summary>
        /// Invokes an empty action at Background priority, so the dispatcher first runs pending
        /// higher-priority work such as rendering and input, letting the bar repaint while the UI
        /// thread is busy.
        /// </summary>
        private void DoEvents()
        {
            // from http://stackoverflow.com/questions/4502037/where-is-the-application-doevents-in-wpf
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate { }));
        }

        /// <summary>
        /// Passes progressCallback as both of Execute's callback arguments.
        /// </summary>
        private void RunCmd(string cmd, string args, string workingDir, Action progressCallback)
        {
            _hostCmdExecuter.Execute(cmd, args, workingDir, progressCallback, progressCallback);
        }
    }
}
