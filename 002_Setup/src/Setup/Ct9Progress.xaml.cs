/*
 * PerformInstall runs the whole install on the calling thread and reports success as a bool. It
 * clears and recreates the temp folder, writes the decoder and payload, and extracts. It then
 * updates every extracted copy of the service program's config from SrvData before the move, so
 * the installed files carry those values, and then registers, installs and starts. An exception
 * anywhere in the main try logs and returns false, leaving the temp folder behind, while a failed
 * Uninstall entry or service install is only logged and the result stays true. MovePrBar advances
 * the bar after each step and serves as Execute's callbacks.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Fennotra.WebserverSetup.Shared.Services;
using JComm.Setup.Shared;
using JComm.Shared.Services;
using JComm.Shared.Services.Interfaces;
using JComm.Shared.Services.Log;
using JComm.Shared.Utilities;
using Uninstall;

namespace Setup
{
    /// <summary>
    /// The install: the Packages payload is extracted into the temp folder with the 7zDec.exe
    /// written into the install folder, the service's config is filled from SrvData and the
    /// packages are moved into place. Then the service data file, the JCOMM line of
    /// Applications.cfg and the server's repository list are written, the service is installed
    /// and started and the registry Uninstall entry is made.
    /// </summary>
    public partial class Ct9Progress : UserControl
    {
        private MainWindow _mw;
        private ILog _log;
        private IHostingSystem _hostingSystem;
        private IFileOperation _fileOperation;
        private IHostCmdExecuter _hostCmdExecuter;
        private IConfigurationService _configurationService;

        public Ct9Progress()
        {
            InitializeComponent();
        }

        public void Init(MainWindow mw)
        {
            _mw = mw;
        }

        public bool PerformInstall()
        {
            // AutoRun replaces the log after Init, so the services are made here.
            _log = _mw.Log;
            _hostingSystem = new HostingSystem();
            _fileOperation = new FileOperation();
            _hostCmdExecuter = new HostCmdExecuter(_log);
            _configurationService = new ConfigurationService(_hostingSystem, _fileOperation, SerializerFactory.Create(), new UserAccountService(_log));
            var tmpDir = _hostingSystem.PathCombine(_hostingSystem.GetTempPath(), VariableName.TMP_FOLDER);
            var jcommPath = _hostingSystem.PathCombine(_mw.AppDir, VariableName.APP_FILE_EXE);
            prBar.Value = 0;
            _log.Write("Install started: " + _mw.AppDir);
            try
            {
                // Removing a leftover temp folder first keeps files from an earlier run out of the
                // extraction and the move.
                if (_hostingSystem.DirectoryExists(tmpDir))
                    _hostingSystem.DeleteDirectory(tmpDir, true);
                _hostingSystem.CreateDirectory(tmpDir);
                _hostingSystem.CreateDirectory(_mw.AppDir);
                // The decoder goes into the install folder and the payload into the temp folder
                // before ExtractFiles, which is given both folders.
                File.WriteAllBytes(_hostingSystem.PathCombine(_mw.AppDir, VariableName.DEC_NAME_S), Properties.Resources._7zDec);
                File.WriteAllBytes(_hostingSystem.PathCombine(tmpDir, "Packages.jz"), Properties.Resources.Packages);

                new HostZipService(_hostingSystem, _log, _hostCmdExecuter).ExtractFiles(tmpDir, _mw.AppDir, MovePrBar, MovePrBar);
                // Using the program's file name as the search pattern over all subfolders updates
                // every copy of it in the extracted packages.
                _hostingSystem.GetFiles(tmpDir, VariableName.APP_FILE_EXE, SearchOption.AllDirectories).ToList()
                    .ForEach(c => new WebServerConfigurator(_hostCmdExecuter, _log).UpdateConfig(c, _mw.SrvData));
                var directoryFileAccessService = new DirectoryFileAccessService(_hostingSystem, _log);
                new HostApplicationService(_log, _hostingSystem, directoryFileAccessService, _fileOperation, SerializerFactory.Create(), _hostCmdExecuter)
                    .MovePackagesFromTempToApplicationFolder(tmpDir, _mw.AppDir, MovePrBar, out _, true);
                MovePrBar();

                // Wait blocks this thread until the async update ends. An error from it arrives as
                // an AggregateException and is caught by the outer catch.
                _configurationService.UpdateServiceDataConfigAsync(_mw.SrvData, _mw.DataCfgPath, null).Wait();
                _configurationService.RegisterApplicationFolder(_hostingSystem.PathCombine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), VariableName.APPLICATIONCFGPATH), _mw.AppDir);
                var repoList = new HostRepoService(VariableName.ENV_VARIABLE, _log, _hostingSystem).GetAllAppRepoList(VariableName.AppRepos);
                // A null list from the repository service skips writing REPOSITORY_LIST.
                if (repoList != null)
                    _fileOperation.WriteToFile(_hostingSystem.PathCombine(_mw.AppDir, VariableName.REPOSITORY_LIST), repoList);
                MovePrBar();

                InstallWinService(jcommPath);
                try
                {
                    // For example, with a key "Ver:" and a line "Ver: 4.2 ", the version passed on
                    // is "4.2". With no list or no matching line it is an empty string.
                    var version = repoList?.FirstOrDefault(line => line.StartsWith(VariableName.WEBSERVER_VERKEY));
                    var upd = new UpdateUninstall(VariableName.DISPLAY_NAME, _mw.AppDir);
                    upd.DeleteAllUninstalls();
                    upd.UpdateVersion(version == null ? string.Empty : version.Substring(VariableName.WEBSERVER_VERKEY.Length).Trim());
                }
                catch (Exception ex)
                {
                    _log.Write("Uninstall entry", ex);
                }
                // The temp folder is removed only on this path.
                _hostingSystem.DeleteDirectory(tmpDir, true);
                _log.Write("Install completed successfully.");
                return true;
            }
            catch (Exception ex)
            {
                _log.Write("*** Install completed with ERRORS!", ex);
                return false;
            }
        }

        /// <summary>
        /// Installs the service, under the domain account unless Local System is used, and starts
        /// it; a failure is logged.
        /// </summary>
        private void InstallWinService(string jcommPath)
        {
            try
            {
                // Local System installs without credentials. Otherwise the domain name and
                // password go through QuoteArgument into -username: and -password:.
                string install = _mw.SrvData.UseLocalSystem ? "install --autostart" : "install  -username:" + HostCmdExecuter.QuoteArgument(_mw.SrvData.DomainUserName) + " -password:" + HostCmdExecuter.QuoteArgument(_mw.SrvData.DomainUserPwd) + " --autostart";
                // The ints returned by Execute are not checked, so only an exception counts as a
                // failure here, and start runs whatever install returned.
                _hostCmdExecuter.Execute(jcommPath, install, null, MovePrBar, MovePrBar);
                _hostCmdExecuter.Execute(jcommPath, "start", null, MovePrBar, MovePrBar);
            }
            catch (Exception ex)
            {
                _log.Write("Install WinService:" + ex.Message);
            }
        }

        private void MovePrBar()
        {
            prBar.Value++;
            // Invoking an empty delegate at Background priority makes the dispatcher first run
            // pending higher-priority work, such as rendering, so the bar repaints while the
            // install holds the UI thread.
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate { }));
        }
    }
}
