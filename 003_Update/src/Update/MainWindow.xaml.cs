/*
 * Drives the update wizard. The constructor reads the install directory from the shared
 * application config, opens a daily log, loads the saved service data and reads the first
 * command-line argument. A one-shot timer then finishes setup once the window's dispatcher is
 * running. StartUpdate builds the list of missing packages by subtracting the local repository
 * list files from the server's list, and NextStep walks the wizard pages using the _ucCounter step
 * number, ending by applying that list through updtControl2. In unattended modes the counter jumps
 * past the account page and the window closes itself. Every close path runs Window_Closing, which
 * writes the account fields back to the service data file and starts Uninstall.exe with a
 * /clear_tmp argument.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using JComm.Setup.Shared;
using JComm.Setup.Shared.Models;
using JComm.Shared.Models;
using JComm.Shared.Services;
using JComm.Shared.Services.Interfaces;
using JComm.Shared.Services.Log;
using JComm.Shared.Utilities;

namespace Update
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        #region Variables
        /// <summary>
        /// application installation directory
        /// </summary>
        public string AppDir { get; set; }

        /// <summary>
        /// if auto update
        /// </summary>
        public bool AutoUpdate { get; set; }

        /// <summary>
        /// if is init
        /// </summary>
        public bool IsInit { get; set; }

        /// <summary>
        /// if is restarted
        /// </summary>
        private bool IsRestarted;

        /// <summary>
        /// update list
        /// </summary>
        private IEnumerable<string> _updateList;

        /// <summary>
        /// temp folder
        /// </summary>
        public string TmpDir { get; set; }

        /// <summary>
        /// server repository List
        /// </summary>
        public string[] ServerRepoList { get; set; }

        /// <summary>
        /// local RepositoryList
        /// </summary>
        public List<string> LocalRepoList { get; set; }

        /// <summary>
        /// wizard step counter
        /// </summary>
        private int _ucCounter;

        /// <summary>
        /// programData
        /// </summary>
        private readonly string programData;

        /// <summary>
        /// service data
        /// </summary>
        public ServiceDataConfig SrvData { get; set; }

        /// <summary>
        /// sql updates
        /// </summary>
        public IEnumerable<string> SqlUpdates { get; set; }

        /// <summary>
        /// logger
        /// </summary>
        public ILog Log { get; private set; }

        /// <summary>
        /// app profile key value pair
        /// </summary>
        private SortedDictionary<string, string> _appProfile;
        #endregion

        #region Services 
        internal IHostRepoService _repo;
        private readonly IHostingSystem _hostingSystem;
        private readonly IFileOperation _fileOperation;
        private IConfigurationService _configurationService;
        private IUserAccountService _userAccountService;
        private IHostAccountInfoService _accountInfoService;
        #endregion

        /// <summary>
        /// main window constructor
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            _hostingSystem = new HostingSystem();
            _fileOperation = new FileOperation();
            // programData must be set before GetInstallationDir runs, because that method combines
            // it with APPLICATIONCFGPATH; _hostingSystem must exist even earlier for the same
            // reason.
            programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            AppDir = GetInstallationDir();
            var logDir = _hostingSystem.PathCombine(AppDir, "Logs");
            _hostingSystem.CreateDirectory(logDir);
            // The log name is the current date in yyyyMMdd form, a dot, and UPDATE_LOGFILE_KEY, so
            // each day gets one file in AppDir\Logs, which is the folder DeleteOldLogFiles later
            // trims.
            var logFile = _hostingSystem.PathCombine(logDir, $"{_hostingSystem.GetDateTimeNow().Date:yyyyMMdd}." + VariableName.UPDATE_LOGFILE_KEY);
            Log = LogFactory.Create(logFile);

            // repo service
            _repo = new HostRepoService(VariableName.ENV_VARIABLE, Log, _hostingSystem);
            _userAccountService = new UserAccountService(Log);
            _configurationService = new ConfigurationService(_hostingSystem, _fileOperation, SerializerFactory.Create(), _userAccountService);

            // SrvData has to be loaded before _accountInfoService is built below, since its
            // AccountCode is passed to that service.
            SrvData = GetSrvData();

            // Only the first argument is checked, so the three modes exclude each other: "/auto"
            // sets AutoUpdate, "/init" sets IsInit and "/restart" sets IsRestarted; no argument
            // means an interactive run.
            var args = Environment.GetCommandLineArgs();
            AutoUpdate = args != null && args.Length > 1 && args[1] == "/auto";
            IsInit = args != null && args.Length > 1 && args[1] == "/init";
            IsRestarted = args != null && args.Length > 1 && args[1] == "/restart";
            _accountInfoService = new HostAccountInfoService(VariableName.ENV_VARIABLE, SrvData.AccountCode, Log);
            btnPrevious.Visibility = Visibility.Hidden;
            btnNext.IsEnabled = true;
            // The timer's first tick runs after the constructor returns and the dispatcher starts,
            // so the window can appear before the slow setup below begins; it stops itself on that
            // tick and therefore runs exactly once.
            var delayTimer = new DispatcherTimer();
            delayTimer.Interval = TimeSpan.FromMilliseconds(1);
            delayTimer.Tick += async (ob, ev) =>
            {
                delayTimer.Stop();
                // Flushes pending background-priority dispatcher work so the window is drawn
                // before the controls are initialised.
                DoEvents();
                updtControl1.Init(this);
                updtControl2.Init(this);

                updateDomainUserControl.txtDomainUserName.Text = SrvData.DomainUserName;
                updateDomainUserControl.txtDomainUserPwd.Password = SrvData.DomainUserPwd;
                updateDomainUserControl.cbxLocalSystem.IsChecked = SrvData.UseLocalSystem;
                // The account name and password boxes are editable only when the service does not
                // run as the local system account.
                updateDomainUserControl.txtDomainUserName.IsEnabled = SrvData.UseLocalSystem==false;
                updateDomainUserControl.txtDomainUserPwd.IsEnabled = SrvData.UseLocalSystem==false;
                updateDomainUserControl.txtAdminEmail.Text = SrvData.WebServerAdminEmail;
                // The account fields are filled before Init is called and before
                // IsAuthenticatedDomainUser is read below.
                updateDomainUserControl.Init(this);
                DeleteOldLogFiles();
                if (AutoUpdate)
                {
                    
                    // An /auto run whose service uses a domain account that is not authenticated
                    // never reaches StartUpdate; it emails the admin address (an empty string when
                    // none is saved), saves the service data and closes.
                    if (IsInit==false && IsRestarted==false &&SrvData.UseLocalSystem==false && updateDomainUserControl.IsAuthenticatedDomainUser == false)
                    {
                        try
                        {
                            lblHeader.Content = "Jcomm Update User Account";
                            var emailSubject = $"ACTION REQUIRED – Avoid Fennotra Communication Service (JComm) Interruption on the server: {Environment.MachineName}; Account Code: {SrvData.AccountCode}";
                            await _accountInfoService.NotifyAdminAsync(emailSubject, new[] { SrvData.WebServerAdminEmail ?? "" });
                            await _configurationService.UpdateServiceDataConfigAsync(SrvData, _hostingSystem.PathCombine(programData,
                                VariableName.DATACFGPATH), _accountInfoService);
                        }
                        catch (Exception mailex)
                        {
                            Log.Write("Send email error: "+mailex.Message);
                        }

                        // The close is queued at background priority rather than done inline, so
                        // it happens after this tick handler returns; closing still runs
                        // Window_Closing.
                        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                            new Action(() => { this.Close(); }));
                        return;

                    }

                    

                    StartUpdate();
                    return;
                }



                // Interactive, /init and /restart runs all build the update list here before the
                // first Next click.
                StartUpdate();
            };
            delayTimer.Start();
        }
        /// <summary>
        /// start update
        /// </summary>
        private void StartUpdate()
        {
           updateDomainUserControl.Visibility = Visibility.Hidden;

            lblHeader.Content = "JCOMM Update";
            updtControl1.lblText2.Visibility = Visibility.Visible;
            updtControl1.lblText1.Visibility = Visibility.Visible;
            
            // /restart and /init are treated as /auto from here on, so both the early close after
            // an empty list and the automatic close in NextStep apply to them.
            if (IsRestarted || IsInit)
            {
                AutoUpdate = true;
            }
            // TmpDir is only set here, so when StartUpdate never runs it stays null and
            // Window_Closing passes an empty quoted path to Uninstall.exe.
            TmpDir = _hostingSystem.PathCombine(_hostingSystem.GetTempPath(), VariableName.TMP_FOLDER);
            // The list is rebuilt on every call, so repeated calls from Next and Previous do not
            // add duplicate entries.
            LocalRepoList = new List<string>();

            if (!string.IsNullOrEmpty(AppDir))
            {
                // Directory.GetFiles searches only the top level of AppDir; the backup copy named
                // TMPREPOLIST ends in "_tmp.list" and so is never matched here on a later run.
                foreach (var file in Directory.GetFiles(AppDir, "*repository.list"))
                {
                    if (File.Exists(file))
                    {
                        string directory = _hostingSystem.GetDirectoryName(file);
                        // Each list file is copied over the TMPREPOLIST file in the same folder
                        // before it is read, overwriting any earlier copy.
                        File.Copy(file, _hostingSystem.PathCombine(directory, VariableName.TMPREPOLIST), true);
                        // this file is being used to track the local repository
                        //  if any repository missing, add the missing one to updated

                        foreach (var line in File.ReadAllLines(file))
                        {
                            LocalRepoList.Add(line.Trim());
                        }
                    }
                }
            }

            DoEvents();

            // Asks the repository service for the lists of every name in AppRepos; when it returns
            // null, ServerRepoList, _updateList and SqlUpdates keep whatever values they held
            // before, and an unattended run closes.
            var serverRepoList = _repo.GetAllAppRepoList(VariableName.AppRepos);
            List<string> sqlUpdates = null;

            if (serverRepoList != null)
            {
                ServerRepoList = serverRepoList.ToArray();
                // Except returns the distinct server entries that no local list contains; the
                // local list is turned into an array at this point, so later changes to
                // LocalRepoList do not affect the result.
                var repList = ServerRepoList.Except(LocalRepoList.ToArray());


                // Example: server {A, B, Utils.jz-x} minus local {A} gives {B, Utils.jz-x};
                // because one entry starts with UTILS_SEARCH_FILTER, only entries starting with
                // that prefix or COMMON_SEARCH_FILTER are applied, and B waits for a later run.
                if (repList.Any(t => t.StartsWith(VariableName.UTILS_SEARCH_FILTER)))
                {
                    _updateList = repList.Where(t => t.StartsWith(VariableName.UTILS_SEARCH_FILTER) || t.StartsWith(VariableName.COMMON_SEARCH_FILTER));
                }
                else
                {
                    // sqlUpdates is filled only on this path; on the prefix path above it stays
                    // null.
                    _updateList = updtControl1.GetServerVersionUpdates(ref sqlUpdates);
                }

                SqlUpdates = sqlUpdates;
                btnNext.IsEnabled = true;


                if (IsInit || AutoUpdate || IsRestarted)
                {
                    // Setting the step to 10 makes NextStep skip both the welcome step (0) and the
                    // account step (1) and go straight to applying updates.
                    _ucCounter = 10;
                    if (_updateList != null && _updateList.Any())
                    {
                        // Queued at background priority so it runs after the current call finishes
                        // and the page has been drawn.
                        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                        {
                            NextStep();
                        }));
                    }
                    else
                    {
                        // With nothing to apply, the unattended run relabels Quit as Finish and
                        // closes, which still triggers Window_Closing.
                        btnNext.Visibility = Visibility.Hidden;
                        btnClose.Content = "Finish";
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
        #region Event Handlers
        /// <summary>
        /// close button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        /// <summary>
        /// do events
        /// </summary>
        public void DoEvents()
        {
            // Invoke is synchronous, so queuing an empty action at Background priority blocks
            // until all higher-priority dispatcher work, such as layout and rendering, has run.
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { }));
        }
        /// <summary>
        /// next button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            NextStep();
        }
        /// <summary>
        /// previous button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnPrev_Click(object sender, RoutedEventArgs e)
        {
            // The handler is wired only to btnPrevious, so the cast yields that button.
            var b = (Button)sender;
            btnClose.Content = "Quit";
            updtControl1.lblText1.Content = string.Empty;
            updtControl1.lblText2.Content = string.Empty;
            updtControl1.lblText3.Content = string.Empty;
            updtControl1.lblText4.Content = string.Empty;

          
            // Step 2 means the account page is showing; going back re-runs StartUpdate, shows the
            // welcome page and sets the step to 1, so the next Next shows the account page again.
            if (_ucCounter == 2)
            {
                updtControl1.lblText1.Content = "Welcome to the Fennotra Communication Service Update Wizard";
                updtControl1.Messages = new StringBuilder();
                StartUpdate();
                b.Visibility = Visibility.Hidden;
                updtControl2.Visibility = Visibility.Hidden;
                updtControl1.Visibility = Visibility.Visible;
                updateDomainUserControl.Visibility = Visibility.Hidden;
                _ucCounter--;
            }

            // Step 3 is reached after updates were applied with an empty list, which leaves
            // Previous visible; going back shows the account page at step 2. This check follows
            // the step-2 check, so one click moves back only one step.
            if (_ucCounter == 3)
            {
                updateDomainUserControl.Visibility = Visibility.Visible;
                updtControl1.Visibility = Visibility.Hidden;
                updtControl2.Visibility = Visibility.Hidden;
                btnNext.Visibility = Visibility.Visible;
                b.Visibility = Visibility.Visible;
                _ucCounter--;
            }
        }
        /// <summary>
        /// get installation directory
        /// </summary>
        /// <returns></returns>
        private string GetInstallationDir()
        {
            // get installation folder
            string folder = null;
            // Returns null when the config file is missing or has no matching line; the log path,
            // repository list search and Uninstall.exe path all depend on this value.
            var cfgPath = _hostingSystem.PathCombine(programData, VariableName.APPLICATIONCFGPATH);
            if (File.Exists(cfgPath))
            {
                var lines = File.ReadAllLines(cfgPath);
                foreach (var line in lines)
                {
                    // Splitting into at most two parts keeps any '=' inside the value, and the key
                    // is trimmed before comparing, so a line like "APPLICATION-key = path" yields
                    // the trimmed path; the first matching line wins.
                    var param = line.Split(new[]
                    {
                        '='
                    }, 2);
                    if (param.Count() > 1 && (param[0].Trim() == VariableName.APPLICATION))
                    {
                        folder = param[1].Trim();
                        break;
                    }
                }
            }

            return folder;
        }

        #region private methods
        /// <summary>
        /// Delete the old log files
        /// </summary>
        private void DeleteOldLogFiles()
        {
            try
            {
                var logDir = _hostingSystem.PathCombine(AppDir, "Logs");
                if (_hostingSystem.DirectoryExists(logDir))
                {
                    var dirInfo = _hostingSystem.GetDirectoryInformation(logDir);
                    // A file is removed when either its creation or its last write time is more
                    // than 90 days before now, so a file created 100 days ago is deleted even if
                    // it was written yesterday.
                    var files = _hostingSystem.GetFiles(dirInfo).Where(p =>
                        p.CreationTime < _hostingSystem.GetDateTimeNow().AddDays(-90)
                        ||
                        p.LastWriteTime < _hostingSystem.GetDateTimeNow().AddDays(-90)
                        )
                        .ToList();

                    if (files.Any())
                    {
                        var fileOperation = new FileOperation();
                        // ForEach stops at the first file that fails to delete; the catch below
                        // logs the error and the remaining files stay.
                        files.ForEach(f => fileOperation.FileDelete(f.FullName));
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("Error to delete old log files : " + ex.Message);
            }
        }
        /// <summary>
        /// get service data
        /// </summary>
        /// <returns></returns>
        private ServiceDataConfig GetSrvData()
        {
            var path = _hostingSystem.PathCombine(programData, VariableName.DATACFGPATH);
            return _configurationService.GetServiceDataConfig(path);
        }

        /// <summary>
        /// next step
        /// </summary>
        private void NextStep()
        {
            // The first Next from step 0 re-runs StartUpdate and then falls through into the
            // step-1 block in the same click.
            if (_ucCounter == 0)
            {
                StartUpdate();
                _ucCounter++;
            }

            // Shows the account page; Next stays disabled until the account is authenticated or
            // local system is chosen, and the test button is enabled only while it is not.
            if (_ucCounter == 1)
            {
                btnPrevious.Visibility = Visibility.Visible;
                updtControl1.Visibility = Visibility.Hidden;
                updateDomainUserControl.Visibility = Visibility.Visible;
                btnNext.IsEnabled = updateDomainUserControl.IsAuthenticatedDomainUser;
                updateDomainUserControl.btnTestDomainUser.IsEnabled = !updateDomainUserControl.IsAuthenticatedDomainUser;

                // Each time the account control raises ButtonIsVisible, Next and the test button
                // are set to opposite states depending on authentication or the local system
                // choice.
                updateDomainUserControl.ButtonIsVisible += (ctDomainUser, e) =>
                {
                    if (ctDomainUser is UpdateDomainUserControl udc)
                    {
                        if (udc.IsAuthenticatedDomainUser || udc.cbxLocalSystem.IsChecked == true)
                        {
                            btnNext.IsEnabled = true;
                            updateDomainUserControl.btnTestDomainUser.IsEnabled = false;
                        }
                        else
                        {
                            btnNext.IsEnabled = false;
                            updateDomainUserControl.btnTestDomainUser.IsEnabled = true;
                        }

                    }



                };
                _ucCounter++;

                return;
            }
            // With an empty update list nothing is applied and success stays true, so the Finish
            // text shows no error.
            var success = true;
            updtControl1.Visibility = Visibility.Hidden;
            updateDomainUserControl.Visibility = Visibility.Hidden;
            if (_updateList != null && _updateList.Any())
            {
                btnPrevious.Visibility = Visibility.Hidden;
                updtControl2.Visibility = Visibility.Visible;
                lblHeader.Content = "Updating Jcomm";
                btnNext.IsEnabled = false;
                // PerformUpdate runs on the UI thread and blocks here; the header changes to
                // "Completing Updates" only after it returns.
                success = updtControl2.PerformUpdate(_updateList);
                lblHeader.Content = "Completing Updates";
            }

            updtControl1.Visibility = Visibility.Visible;
            updtControl2.Visibility = Visibility.Hidden;
            updtControl1.lblText4.Content = "";
            if (success)
            {
                updtControl1.lblText1.Content = "Click Finish to exit the Jcomm Wizard.";
                updtControl1.lblText2.Content = "";
                updtControl1.lblText3.Content = "";
            }
            else
            {
                updtControl1.lblText1.Content = "Click Finish to exit the Fennotra Jcomm Wizard.";
                updtControl1.lblText2.Content = "Update was not successful.";
                updtControl1.lblText3.Content = " Please see log in installation folder and/or try update again.";
            }

            // Unattended runs queue their own close here, which runs Window_Closing to save
            // settings and start Uninstall.exe.
            if (IsInit || AutoUpdate || IsRestarted)
            {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    btnClose_Click(null, null);
                }));
            }

            btnClose.Content = "Finish";
            btnNext.Visibility = Visibility.Hidden;
            // Moving past step 2 is what lets Previous at step 3 return to the account page.
            _ucCounter++;
        }

        /// <summary>
        /// on closing event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {

            // The checkbox counts as checked only when IsChecked is true; null or false both mean
            // a domain account.
            SrvData.UseLocalSystem = updateDomainUserControl.cbxLocalSystem.IsChecked == true;
           
            
            SrvData.WebServerAdminEmail = updateDomainUserControl.txtAdminEmail.Text;
            SrvData.DomainUserName = updateDomainUserControl.txtDomainUserName.Text;
            SrvData.DomainUserPwd = updateDomainUserControl.txtDomainUserPwd.Password;
            // The window waits for this save, so it is written before the program ends.
            _configurationService.UpdateServiceDataConfigAsync(SrvData, _hostingSystem.PathCombine(programData,
                VariableName.DATACFGPATH), _accountInfoService).Wait();
           

            if (_appProfile != null && _appProfile.Any())
            {
                Log.Write("Updater not same version in package of setup.exe file.");
            }
            var uninst = _hostingSystem.PathCombine(AppDir, "Uninstall.exe");
            if (_fileOperation.FileExists(uninst))
            {
                
                var strRestart = IsRestarted ? "/restart" : "";
                // Example: with TmpDir "X" and a /restart run the arguments are /clear_tmp "X"
                // /restart; other runs omit /restart and leave a trailing space.
                var prm = "/clear_tmp \"" + TmpDir + "\" " + strRestart;
                Log.Write("starting Uninstall.exe " + prm);
                _hostingSystem.StartProcessHidden(uninst, prm, AppDir);
            }
        }

        #endregion

        #endregion
    }
}
