/*
 * Performs the update step of the wizard. Init must be called with the main window before
 * PerformUpdate, because every service is built from that window's log. PerformUpdate downloads
 * the chosen packages into the temp folder and extracts them into the application folder. It then
 * rewrites the config of the service executables and moves the packages into place. When the
 * application package was included, it also uninstalls and reinstalls the Windows service with the
 * stored domain credentials and updates the uninstall version. Each step advances the progress bar
 * through MovePrBar, which pumps the dispatcher so the window repaints during the synchronous
 * work.
 */
using JComm.Setup.Shared;
using JComm.Setup.Shared.Models;
using JComm.Shared.Services;
using JComm.Shared.Services.Interfaces;
using JComm.Shared.Services.Log;
using JComm.Shared.Utilities;
using Fennotra.WebserverSetup.Shared.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Update
{
    /// <summary>
    /// Interaction logic for UpdtControl2.xaml
    /// </summary>
    public partial class UpdtControl2 : UserControl
    {
        /// <summary>
        /// Set in Init. It supplies the paths, repository lists, SrvData and repository service
        /// shared with the main window.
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

        public UpdtControl2()
        {
            // Only the serializer is created here; the other services wait for Init, which
            // provides the log.
            _serializer = SerializerFactory.Create();
            InitializeComponent();
        }

        public void Init(MainWindow mw)
        {
            this._mw = mw;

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
        /// Runs the service executable with "uninstall" in the application folder. Failures are
        /// only logged, so the update goes on to the reinstall.
        /// </summary>
        private void UninstallWinService(string exeFile)
        {
            _log.Write("Starting uninstall Win Service: " + exeFile);

            try
            {
                RunCmd(exeFile, "uninstall", _mw.AppDir, () =>
                {
                    MovePrBar();
                });
            }
            catch (Exception ex)
            {
                var errorMessageInner = ex.InnerException != null ? ex.InnerException.Message : "";
                _log.Write("Error Uninstall " + JComm.Setup.Shared.Properties.Settings.Default.JCOMMServiceName + " WinService  : " + ex.Message + " Inner Exeption: " + errorMessageInner + ex.Message);
            }
        }

        /// <summary>
        /// Returns false if any step failed. An empty list skips the work but still writes the
        /// repository list and restarts the service when its executable exists.
        /// </summary>
        public bool PerformUpdate(IEnumerable<string> updateList)
        {
            uc2PrBar.Value = 0;
            MovePrBar();

            var res = true;
            bool updateJcommService = false;

            _log.Write("***************************************\n\n\n");
            _log.Write("Update started.");
            string winServiceFile = _hostingSystem.PathCombine(_mw.AppDir, VariableName.APP_FILE_EXE);

            if (updateList.Any())
            {
                // The service is stopped only when an entry contains the application key. That
                // also sets updateJcommService, which triggers the uninstall, reinstall and
                // version update later.
                if (updateList.Any(t => t.Contains(VariableName.APPLICATION)))
                {
                    _windowServiceHelper.StopService(JComm.Setup.Shared.Properties.Settings.Default.JCOMMServiceName);

                    var localVersion = _mw.LocalRepoList.FirstOrDefault(t => t.Contains(VariableName.VERKEY));
                    var serverVersion = _mw.ServerRepoList.FirstOrDefault(t => t.Contains(VariableName.VERKEY));

                    // Placeholders used only for the log when a version line is missing.
                    localVersion = string.IsNullOrEmpty(localVersion) ? "Unknown" : localVersion;
                    serverVersion = string.IsNullOrEmpty(serverVersion) ? "Undefined" : serverVersion;

                    updateJcommService = true;
                    _log.Write($"Updating from '{localVersion}' to '{serverVersion}'.");
                }

                // Lets native DLLs load from the application folder.
                Helper.Win32APIDllWrapper.SetDllDirectory(_mw.AppDir);

                // Each MovePrBar adds one to the 52-tick bar, and the final count is logged as
                // "Steps".
                uc2PrBar.Maximum = 52;
                MovePrBar();

                var tmpDir = _mw.TmpDir;
                _hostingSystem.CreateDirectory(_mw.TmpDir);

                // Read/execute access on the application folder and full control on the log
                // folder.
                _directoryFileAccessService.GrantDirAccess(_mw.AppDir, FileSystemRights.ReadAndExecute);
                _directoryFileAccessService.GrantDirAccess(Path.GetDirectoryName(_log.LogFileName), FileSystemRights.FullControl);

                try
                {
                    // The temp folder is cleared first, so packages left from an earlier run are
                    // not extracted.
                    DeleteDirectory(tmpDir);
                    _mw._repo.DownloadAllRepoFiles(tmpDir, VariableName.AppRepos, updateList);

                    _hostZipService.ExtractFiles(tmpDir, _mw.AppDir, () => MovePrBar(), () => MovePrBar());
                    // Every copy of the service executable under the temp folder gets its config
                    // updated from SrvData before it is moved.
                    _hostingSystem.GetFiles(tmpDir, VariableName.APP_FILE_EXE, SearchOption.AllDirectories).ToList().ForEach(c => _webServerConfigurator.UpdateConfig(c, _mw.SrvData));


                    if (_fileOperation.FileExists(winServiceFile))
                    {
                        // The service is stopped through its own executable before its files are
                        // replaced.
                        RunCmd(winServiceFile, "stop", null, null);
                    }

                    string failedPackageDir = string.Empty;
                    try
                    {
                        // If this throws, the out value names the package folder that failed.
                        res = _hostApplicationService.MovePackagesFromTempToApplicationFolder(tmpDir, _mw.AppDir, () => MovePrBar(), out failedPackageDir, false);

                        // uninstall jcomm svc
                        if (updateJcommService && res && _windowServiceHelper.IsServiceInstalled(JComm.Setup.Shared.Properties.Settings.Default.JCOMMServiceName) && _fileOperation.FileExists(winServiceFile))
                        {
                            // Runs only after a successful move, so the reinstall below uses the
                            // new executable.
                            UninstallWinService(winServiceFile);
                        }
                    }
                    catch (Exception ex)
                    {
                        // For a failed folder ".../Pkg", entries starting "Pkg.jz|" are blanked
                        // and the version line becomes "Version: corrupted.".
                        _log.Write("Error moving packages from " + failedPackageDir + ": " + ex.Message);
                        res = false;
                        for (int i = 0; i < _mw.ServerRepoList.Length; i++)
                        {
                            string packageName = Path.GetFileName(failedPackageDir);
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
                    // Logs the outer and inner messages; both failure paths end with res false.
                    if (ex.Message != null)
                    {
                        _log.Write(ex.Message);
                    }
                    if (ex.InnerException != null && ex.InnerException.Message != null)
                    {
                        _log.Write(ex.InnerException.Message);
                    }
                    res = false;
                }
            }

            MovePrBar();
            _log.Write($"Steps: {uc2PrBar.Value}");

            // If the list file exists, it is replaced with the full server list; otherwise only
            // the updated entries are written.
            if (res)
            {
                var repoListFile = _hostingSystem.PathCombine(_mw.AppDir, VariableName.REPOSITORY_LIST);
                if (File.Exists(repoListFile))
                {
                    File.Delete(repoListFile);
                    File.WriteAllLines(repoListFile, _mw.ServerRepoList);
                }
                else
                {
                    File.WriteAllLines(repoListFile, updateList);
                }

                if (updateJcommService)
                {
                    // Reinstalls the service, then removes the URL ACL for the configured address.
                    InstallWinService();
                    _webServerConfigurator.DeleteUrlAcl(_mw.SrvData, () => MovePrBar());

                    // Text after the key on the first line that starts with it: key "Ver=" and
                    // line "Ver=1.2 " give "1.2". With no such line, the fallback is the key
                    // itself, giving "".
                    string version = (_mw.ServerRepoList.FirstOrDefault(line => line.StartsWith(VariableName.WEBSERVER_VERKEY)) ?? VariableName.WEBSERVER_VERKEY).Trim().Substring(VariableName.WEBSERVER_VERKEY.Length);
                    UpdateUninstall uninstall = new UpdateUninstall(VariableName.DISPLAY_NAME, _mw.AppDir);
                    // Existing uninstall entries are removed before the new version is written.
                    uninstall.DeleteAllUninstalls();
                    uninstall.UpdateVersion(version);
                }

                _log.Write(string.Join(Environment.NewLine, _mw.ServerRepoList));
                _log.Write("Update completed successfully.");
            }
            else
            {
                _log.Write("*** Update completed with ERRORS!");
            }

            // Started whether or not the update succeeded, provided the executable exists.
            if (_fileOperation.FileExists(winServiceFile))
            {
                RunCmd(_hostingSystem.PathCombine(_mw.AppDir, VariableName.APP_FILE_EXE), "start", null, () => MovePrBar());
            }

            return res;
        }

        private void DeleteProcess(string exeName)
        {
            _log.Write("Deleting all " + exeName + " processes");
            // Matches processes by exact process name and kills each one.
            IEnumerable<Process> allProcesses = Process.GetProcesses().Where(pr => pr.ProcessName == exeName);

            if (allProcesses != null && exeName.Any())
            {
                foreach (var process in allProcesses)
                {
                    _log.Write($"{nameof(DeleteProcess)}: {exeName}");
                    process.Kill();
                    _log.Write($"{nameof(DeleteProcess)}: {exeName} - Done.");
                }
            }
        }

        /// <summary>
        /// After the delete request, polls up to 128 times every 256 ms (about 33 s) until the
        /// folder is gone. It returns quietly if the folder is still there.
        /// </summary>
        private void DeleteDirectory(string dir)
        {
            if (_hostingSystem.DirectoryExists(dir))
            {
                _hostingSystem.DeleteDirectory(dir, true);
            }

            var delayMs = 256;
            var n = 128;
            for (int i = 0; i < n; i++)
            {
                Thread.Sleep(delayMs);
                if (!_hostingSystem.DirectoryExists(dir))
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Builds the destination paths by string-replacing the source prefix and overwrites
        /// existing files.
        /// </summary>
        private void CopyDirectory(string src, string dest)
        {
            _hostingSystem.CreateDirectory(dest);
            foreach (string dirPath in _hostingSystem.GetDirectories(src, "*", SearchOption.AllDirectories))
            {
                _hostingSystem.CreateDirectory(dirPath.Replace(src, dest));
            }

            foreach (string newPath in _hostingSystem.GetFiles(src, "*.*", SearchOption.AllDirectories))
            {
                _fileOperation.FileCopy(newPath, newPath.Replace(src, dest), true);
            }
        }

        private void MoveDirectory(string src, string dest)
        {
            CopyDirectory(src, dest);
            // Copies first and deletes only after the copy completes.
            DeleteDirectory(src);
        }

        public void InstallWinService()
        {
            string winServiceFile = _hostingSystem.PathCombine(_mw.AppDir, VariableName.APP_FILE_EXE);

            try
            {
                // Both credentials go through QuoteArgument so spaces survive. "--autostart" is
                // passed along to the executable. Failures are only logged.
                RunCmd(winServiceFile, "install  -username:" + HostCmdExecuter.QuoteArgument(_mw.SrvData.DomainUserName) + " -password:" + HostCmdExecuter.QuoteArgument(_mw.SrvData.DomainUserPwd) + " --autostart", null, () =>
                {
                    MovePrBar();
                });
            }
            catch (Exception ex)
            {
                _log.Write("Install WinService:" + ex.Message);
            }
        }

        /// <summary>
        /// Adds one tick and pumps the dispatcher so the bar repaints, then returns the new value.
        /// </summary>
        private double MovePrBar()
        {
            uc2PrBar.Value += 1;
            DoEvents();
            return uc2PrBar.Value;
        }

        private void DoEvents()
        {
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate { }));
        }

        private void RunCmd(string cmd, string args, string workingDir, Action progressCallback)
        {
            // The same callback is passed for both callback parameters of Execute.
            _hostCmdExecuter.Execute(cmd, args, workingDir, progressCallback, progressCallback);
        }
    }
}
