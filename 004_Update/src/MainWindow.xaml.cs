/*
 * Drives the update wizard. The constructor finds the install folder, opens a dated log, builds
 * the services and reads the mode from the first command-line argument. The real start-up work is
 * deferred to a one-shot timer tick. In interactive or /auto runs, that tick requires an
 * authenticated domain user. StartUpdate compares the server repository list with the local list
 * files to choose what to update, and NextStep runs that update in the second control. Closing
 * saves the service config through btnClose_Click and launches the uninstaller to clear the temp
 * folder.
 */
using JComm.Setup.Shared;
using JComm.Setup.Shared.Models;
using JComm.Shared.Services;
using JComm.Shared.Services.Interfaces;
using JComm.Shared.Services.Log;
using JComm.Shared.Utilities;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace Update
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Chosen by StartUpdate and passed to PerformUpdate in NextStep.
        /// </summary>
        private IEnumerable<string> _updateList;
        private bool IsRestarted;
        /// <summary>
        /// Counts StartUpdate runs. NextStep treats zero as "nothing scanned yet" and runs the scan
        /// instead of the update.
        /// </summary>
        private int _ucCounter = 0;
        /// <summary>
        /// Root folder for the application and data config files.
        /// </summary>
        string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        /// <summary>
        /// Read only in Window_Closing, where a non-empty value adds a version mismatch line to the
        /// log.
        /// </summary>
        private SortedDictionary<string, string> _appProfile;

        /// <summary>
        /// Internal so UpdtControl2 can download packages through the same repository service.
        /// </summary>
        internal IHostRepoService _repo;
        private readonly IHostingSystem _hostingSystem;
        private readonly IFileOperation _fileOperation;
        private IConfigurationService _configurationService;
        private IUserAccountService _userAccountService;
        private IHostAccountInfoService _accountInfoService;

        public string AppDir { get; set; }
        public bool AutoUpdate { get; set; }
        public bool IsInit { get; set; }
        public string TmpDir { get; set; }
        /// <summary>
        /// Trimmed lines of the repository lists. UpdtControl2 reads the version lines, edits
        /// ServerRepoList on failure and writes it back to the repository list file on success.
        /// </summary>
        public string[] ServerRepoList { get; set; }
        public List<string> LocalRepoList { get; set; }
        public ServiceDataConfig SrvData { get; set; }
        public IEnumerable<string> SqlUpdates { get; set; }
        public ILog Log { get; private set; }

        public MainWindow()
        {

            InitializeComponent();

            _hostingSystem = new HostingSystem();
            _fileOperation = new FileOperation();

            // Resolved first because the log folder lives under the installation folder.
            AppDir = GetInstallationDir();

            var logDir = _hostingSystem.PathCombine(AppDir, "Logs");
            _hostingSystem.CreateDirectory(logDir);
            // One log file per day: today's date as yyyyMMdd, a dot, then the update log key.
            var logFileName = _hostingSystem.PathCombine(logDir, _hostingSystem.GetDateTimeNow().Date.ToString("yyyyMMdd") + "." + VariableName.UPDATE_LOGFILE_KEY);

            Log = LogFactory.Create(logFileName);

            _repo = new HostRepoService(VariableName.ENV_VARIABLE, Log, _hostingSystem);

            _userAccountService = new UserAccountService(Log);

            _configurationService = new ConfigurationService(_hostingSystem, _fileOperation, SerializerFactory.Create(), _userAccountService);
            // Loaded before the account info service is built, because that service needs
            // SrvData.AccountCode.
            SrvData = GetSrvData();

            string[] arguments = Environment.GetCommandLineArgs();
            // Only the first real argument (index 1; index 0 is the executable) is checked, so at
            // most one mode flag is true; "/auto" sets AutoUpdate only.
            AutoUpdate = arguments != null && arguments.Length > 1 && arguments[1] == "/auto";
            IsInit = arguments != null && arguments.Length > 1 && arguments[1] == "/init";
            IsRestarted = arguments != null && arguments.Length > 1 && arguments[1] == "/restart";

            _accountInfoService = new HostAccountInfoService(VariableName.ENV_VARIABLE, SrvData.AccountCode, Log);

            btnNext.IsEnabled = true;

            // A 1 ms timer moves the start-up work until after the constructor returns, so the
            // window can be shown before the slow work begins.
            var timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(1);
            timer.Tick += async (ob, ev) =>
            {
                // Stopped first so the handler runs only once.
                timer.Stop();
                DoEvents();
                updtControl1.Init(this);
                updtControl2.Init(this);

                // The stored credentials are put into the fields before the control's Init
                // receives this window.
                updateDomainUserControl.txtDomainUserName.Text = SrvData.DomainUserName;
                updateDomainUserControl.txtDomainUserPwd.Password = SrvData.DomainUserPwd;
                updateDomainUserControl.Init(this);

                DeleteOldLogFiles();
                // /init and /restart skip the domain-user check and go straight to StartUpdate.
                if (!IsInit && !IsRestarted)
                {
                    if (!updateDomainUserControl.IsAuthenticatedDomainUser)
                    {
                        // An unattended run cannot prompt, so it notifies the admin and closes
                        // without updating. An email failure is only logged, and the window still
                        // closes.
                        if (AutoUpdate)
                        {
                            try
                            {
                                lblHeader.Content = "Fennotra WebServer Update User Account";
                                string emailSubject = "ACTION REQUIRED – Avoid Fennotra Communication Service (JComm) Interruption on the server: " + Environment.MachineName + "; Account Code: " + SrvData.AccountCode;
                                await _accountInfoService.NotifyAdminAsync(emailSubject, new[] { SrvData.WebServerAdminEmail ?? "" });
                            }
                            catch (Exception ex)
                            {
                                Log.Write("Send email error: " + ex.Message);

                            }

                            // Close is queued at background priority instead of being called
                            // inside the tick handler.
                            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                            {
                                this.Close();
                            }));

                            return;

                        }

                        // Interactive path: Next stays disabled until the control reports an
                        // authenticated user. A later Next click reaches NextStep with _ucCounter
                        // still 0, which then runs StartUpdate.
                        updtControl1.lblText2.Visibility = Visibility.Hidden;
                        updtControl1.lblText1.Visibility = Visibility.Hidden;
                        btnNext.IsEnabled = false;
                        updateDomainUserControl.ButtonIsVisible += (ctDomainUser, e) =>
                        {
                            var ctUcDomainUser = ctDomainUser as UpdateDomainUserControl;
                            if (ctUcDomainUser.IsAuthenticatedDomainUser)
                            {
                                btnNext.IsEnabled = true;
                                updateDomainUserControl.btnTestDomainUser.IsEnabled = false;
                            }
                            else
                            {
                                btnNext.IsEnabled = false;
                                updateDomainUserControl.btnTestDomainUser.IsEnabled = true;

                            }

                        };



                        return;
                    }



                }
                StartUpdate();
            };
            timer.Start();

        }

        private void StartUpdate()
        {
            // After this, the next NextStep call performs the update instead of scanning again.
            _ucCounter++;

            updateDomainUserControl.Visibility = Visibility.Hidden;

            lblHeader.Content = "JCOMM Update";
            updtControl1.lblText2.Visibility = Visibility.Visible;
            updtControl1.lblText1.Visibility = Visibility.Visible;

            // From here on, init and restart runs behave as automatic, which also makes NextStep
            // close the window itself.
            if (IsRestarted || IsInit)
            {
                AutoUpdate = true;
            }

            TmpDir = _hostingSystem.PathCombine(_hostingSystem.GetTempPath(), VariableName.TMP_FOLDER);
            LocalRepoList = new List<string>();

            if (!string.IsNullOrEmpty(AppDir))
            {
                // Each "*repository.list" file is copied to the temp repo list name in its own
                // folder, and its trimmed lines are added to LocalRepoList.
                var repoList = Directory.GetFiles(AppDir, "*repository.list");
                foreach (var repoFile in repoList)
                {
                    if (File.Exists(repoFile))
                    {
                        var dir = _hostingSystem.GetDirectoryName(repoFile);
                        File.Copy(repoFile, _hostingSystem.PathCombine(dir, VariableName.TMPREPOLIST), true);

                        var lines = File.ReadAllLines(repoFile);
                        foreach (var line in lines)
                        {
                            LocalRepoList.Add(line.Trim());
                        }
                    }
                }
            }

            DoEvents();

            // A null result means no server list was obtained. Unattended modes then close through
            // btnClose_Click, which still saves the config.
            var serverRepos = _repo.GetAllAppRepoList(VariableName.AppRepos);
            List<string> serverVersionSqlUpdates = null;
            if (serverRepos != null)
            {
                ServerRepoList = serverRepos.ToArray();
                // Server entries missing locally become candidates. Except also drops duplicates:
                // server {A, B, C} and local {A} give {B, C}.
                var downloadCandidatesRepos = ServerRepoList.Except(LocalRepoList.ToArray());

                // If any candidate matches the utils filter, this run updates only the utils and
                // common candidates. Otherwise updtControl1 picks the updates and returns SQL
                // updates through the ref argument.
                if (downloadCandidatesRepos.Any(t => t.StartsWith(VariableName.UTILS_SEARCH_FILTER)))
                {
                    _updateList = downloadCandidatesRepos.Where(t => t.StartsWith(VariableName.UTILS_SEARCH_FILTER) || t.StartsWith(VariableName.COMMON_SEARCH_FILTER));
                }
                else
                {
                    _updateList = updtControl1.GetServerVersionUpdates(ref serverVersionSqlUpdates);
                }

                SqlUpdates = serverVersionSqlUpdates;
                btnNext.IsEnabled = true;

                if (_updateList != null && _updateList.Any())
                {
                    // Unattended modes go on to NextStep by themselves; an interactive run waits
                    // for Next.
                    if (IsInit || AutoUpdate || IsRestarted)
                    {
                        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                        {
                            NextStep();

                        }));
                    }
                }
                else
                {
                    // Nothing to update, so only Finish remains.
                    btnNext.Visibility = Visibility.Hidden;
                    btnClose.Content = "Finish";
                    if (IsInit || AutoUpdate || IsRestarted)
                    {
                        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                        {
                            btnClose_Click(null, null);

                        }));
                    }
                }
            }
            else if (IsInit || AutoUpdate || IsRestarted)
            {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    btnClose_Click(null, null);

                }));
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // Blocks the UI thread until the config is saved to the data config file. The
            // automatic paths call this with null arguments.
            _configurationService.UpdateServiceDataConfigAsync(SrvData, _hostingSystem.PathCombine(programData, VariableName.DATACFGPATH), _accountInfoService).Wait();

            Close();
        }

        public void DoEvents()
        {
            // A synchronous Invoke of an empty delegate at Background priority returns only after
            // queued higher-priority work, such as rendering, has run. This keeps the UI painting
            // during long synchronous steps.
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate { }));
        }

        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            NextStep();
        }

        /// <summary>
        /// Reads key=value lines and splits at the first '=' only, so "K=a=b" gives the value
        /// "a=b". Returns null if the file or the key is missing.
        /// </summary>
        private string GetInstallationDir()
        {
            string folder = null;
            var filePath = _hostingSystem.PathCombine(programData, VariableName.APPLICATIONCFGPATH);
            if (File.Exists(filePath))
            {
                string[] lines = File.ReadAllLines(filePath);
                foreach (var line in lines)
                {
                    var param = line.Split(new[] { '=' }, 2);
                    if (param.Count() > 1 && param[0].Trim() == VariableName.APPLICATION)
                    {
                        folder = param[1].Trim();
                        break;
                    }
                }
            }
            return folder;
        }

        /// <summary>
        /// Deletes log files created or last written more than 90 days ago. Errors are logged, not
        /// thrown.
        /// </summary>
        private void DeleteOldLogFiles()
        {
            try
            {
                string logDir = _hostingSystem.PathCombine(AppDir, "Logs");

                if (_hostingSystem.DirectoryExists(logDir))
                {
                    var dirInfo = _hostingSystem.GetDirectoryInformation(logDir);
                    List<FileInfo> files = _hostingSystem.GetFiles(dirInfo).Where(p => p.CreationTime < _hostingSystem.GetDateTimeNow().AddDays(-90) || p.LastWriteTime < _hostingSystem.GetDateTimeNow().AddDays(-90)).ToList();
                    if (files.Any())
                    {
                        FileOperation fileOperation = new FileOperation();
                        files.ForEach(f => fileOperation.FileDelete(f.FullName));
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("Error to delete old log files : " + ex.Message);
            }
        }

        private ServiceDataConfig GetSrvData()
        {
            var path = _hostingSystem.PathCombine(programData, VariableName.DATACFGPATH);
            return _configurationService.GetServiceDataConfig(path);
        }

        /// <summary>
        /// Runs the update synchronously on the UI thread, with progress kept visible by DoEvents,
        /// then shows the result on the first control.
        /// </summary>
        private void NextStep()
        {
            if (_ucCounter == 0)
            {
                StartUpdate();

                return;
            }

            updtControl1.Visibility = Visibility.Hidden;
            updtControl2.Visibility = Visibility.Visible;

            lblHeader.Content = "Updating Fennotra Communication Service";

            btnNext.IsEnabled = false;

            var success = updtControl2.PerformUpdate(_updateList);

            updtControl1.Visibility = Visibility.Visible;
            updtControl2.Visibility = Visibility.Hidden;

            lblHeader.Content = "Completing Updates";
            updtControl1.lblText4.Content = "";

            if (success)
            {
                updtControl1.lblText1.Content = "Click Finish to exit the Fennotra Communication Services Wizard.";
                updtControl1.lblText2.Content = "";
                updtControl1.lblText3.Content = "";
            }
            else
            {
                updtControl1.lblText1.Content = "Click Finish to exit the Fennotra Communication Services Wizard.";
                updtControl1.lblText2.Content = "Update was not successful.";
                updtControl1.lblText3.Content = " Please see log in installation folder and/or try update again.";
            }

            btnClose.Content = "Finish";
            btnNext.Visibility = Visibility.Hidden;
            // Restart runs count too, because StartUpdate set AutoUpdate for them.
            if (AutoUpdate || IsInit)
            {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    Close();

                }));
            }
        }

        /// <summary>
        /// Runs on every close. It starts the uninstaller hidden as: /clear_tmp "&lt;TmpDir&gt;"
        /// plus /restart when restarted. TmpDir stays null if StartUpdate never ran.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (_appProfile != null && _appProfile.Any())
                Log.Write("Updater not same version in package of setup.exe file.");

            string removeExe = _hostingSystem.PathCombine(AppDir, "Uninstall.exe");
            if (_fileOperation.FileExists(removeExe))
            {
                var strRestart = IsRestarted ? "/restart" : "";
                var args = "/clear_tmp \"" + TmpDir + "\" " + strRestart;
                Log.Write("starting Uninstall.exe " + args);
                _hostingSystem.StartProcessHidden(removeExe, args, AppDir);
            }
        }
    }
}
