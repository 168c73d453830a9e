/*
 * Runs a step-by-step installer window. A counter selects which of the stacked page controls is
 * visible, and Next and Back move it one step at a time, copying values between pages and enabling
 * Next only when the current page's checks pass. Startup work waits for a timer tick after the
 * window appears. That tick reads any earlier install location and saved service settings into
 * SrvData, and passes this window to the pages through their Init calls. When command-line
 * switches are present the pages are skipped: AutoRun fills SrvData from the switches, moves the
 * counter to the install step and queues a Next click, and a close of the window is queued after
 * it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using JComm.Setup.Shared;
using JComm.Setup.Shared.Models;
using JComm.Shared.DBRepository;
using JComm.Shared.Models;
using JComm.Shared.Services;
using JComm.Shared.Services.Interfaces;
using JComm.Shared.Services.Log;
using JComm.Shared.Utilities;
using Microsoft.Win32;
using System.Data.SqlClient;

namespace Setup
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Current wizard step: a Next click at value N shows the page for step N+1 and raises the
        /// counter to N+1, while Back lowers it by one. The value 0 is the welcome page and 5 runs
        /// the install. After the install the counter ends at 7, which no branch handles.
        /// </summary>
        private int _ucCounter;
        public string AppDir { get; set; }
        public string DataCfgPath { get; set; }
        /// <summary>
        /// Null until the startup tick either creates it or loads it from the saved settings file,
        /// so pages must not read it before that tick has run.
        /// </summary>
        public ServiceDataConfig SrvData { get; set; }
        /// <summary>
        /// Set only by AutoRun, to mark an unattended run.
        /// </summary>
        public bool IsAuto;
        /// <summary>
        /// AutoRun replaces this with a log under the fixed install folder, so later writes in an
        /// unattended run go there instead of beside the executable.
        /// </summary>
        public ILog Log{ get; set;}
        private readonly IHostingSystem _hostingSystem;
        private readonly IFileOperation _fileOperation;
        private readonly IConfigurationService _configurationService;
        private readonly IUIValidation _uiValidation;  
       
        public MainWindow()
        {
            InitializeComponent();
            this._hostingSystem = new HostingSystem();
            this._fileOperation= new FileOperation();
            // The log folder sits beside the running executable and is created on first use. The
            // file name depends only on the current day, in yyyyMMdd form.
            string logfolder = _hostingSystem.PathCombine(AppDomain.CurrentDomain.BaseDirectory, "JCOMM_Logs");
            if(!_hostingSystem.DirectoryExists(logfolder))
            {
                _hostingSystem.CreateDirectory(logfolder);
            }
            Log = LogFactory.Create(_hostingSystem.PathCombine(logfolder, string.Format("{0:yyyyMMdd}.install.log", _hostingSystem.GetDateTimeNow())));
            Log.Write("***************");

           // The configuration service is what reads the saved settings file. The validation
           // helper gets its own HostingSystem instance rather than the shared field.
           this._configurationService = new ConfigurationService(_hostingSystem, _fileOperation, SerializerFactory.Create(), new UserAccountService(Log));
            this._uiValidation = new UIValidation(new HostingSystem(), Log);

            // A one-millisecond timer defers all initialisation until after the window is shown,
            // and the tick runs on the UI thread. The timer is stopped first so the tick runs only
            // once.
            var delayTimer = new DispatcherTimer() { Interval = TimeSpan.FromMilliseconds(1) };
            delayTimer.Tick += (ob, ev) =>
            {
                delayTimer.Stop();
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { })); //Pump Dispatcher queue to render UI
                SrvData = new ServiceDataConfig();
                btnPrevious.Visibility = Visibility.Hidden;
                this.ct3Database.lblDBError.Visibility = Visibility.Hidden;
                this._ucCounter = 0;

                // Looks up a previous install folder in a shared key=value file under the common
                // application data folder. Each line is split at the first '=' only, so a value
                // such as C:\A=B stays whole. The first line whose trimmed key matches wins.
                var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                var appcfg = this._hostingSystem.PathCombine(programData, VariableName.APPLICATIONCFGPATH);
                if (this._fileOperation.FileExists(appcfg))
                {
                    var alllines = this._fileOperation.ReadAllLines(appcfg);
                    foreach (var line in alllines)
                    {
                        var keyvalue = line.Split(new char[] { '=' }, 2);
                        if (keyvalue.Length > 1 && keyvalue[0].Trim() == VariableName.APPLICATION)
                        {
                            this.AppDir = keyvalue[1].Trim();
                            break;
                        }
                    }
                }

                // When the previous install folder holds an updater, it is started hidden and a
                // close is queued. The rest of this tick still runs before that queued close is
                // processed.
                if (!string.IsNullOrEmpty(this.AppDir))
                {
                    var update = this._hostingSystem.PathCombine(this.AppDir, "Update.exe");
                    if (this._fileOperation.FileExists(update))
                    {
                        this._hostingSystem.StartProcessHidden(update, "", this.AppDir);
                        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                        {
                            Close();
                        }));
                    }
                }

                // Saved settings from an earlier run are loaded when the file exists. Otherwise
                // the folder for them is created and SrvData keeps the defaults of a new object.
                this.DataCfgPath = this._hostingSystem.PathCombine(programData, VariableName.DATACFGPATH);
                if (this._fileOperation.FileExists(this.DataCfgPath))
                {
                    this.SrvData = _configurationService.GetServiceDataConfig(this.DataCfgPath);
                }
                else
                {
                    var tarFolder = this._hostingSystem.PathCombine(programData, "Fennotra Software", "JCOMM");
                    this._hostingSystem.CreateDirectory(tarFolder);
                }


                // Switches on the command line divert to unattended mode. AutoRun may queue a Next
                // click, and the close queued here is added after it at the same priority, so the
                // dispatcher runs the install first and closes afterwards. When AutoRun fails, the
                // window stays open with its message.
                var args = Environment.GetCommandLineArgs();
                var argsDic = _hostingSystem.GetCommandArguments(args);
                if (argsDic.Count > 1)
                {
                    if (AutoRun(argsDic))
                        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                        {
                            btnClose_Click(btnClose, null);
                        }));

                    return;

                }

                // Set default values to text boxes, now the folder page works use this way
                ct2Directory.Init(this);

              

                //Set default value for Windows account page
                this.Ct4WindowsAccount.txtDomainUserName.Text = this.SrvData.DomainUserName;
                // Pre-fills the pages from SrvData, so a rerun shows the values saved last time.
                this.Ct4WindowsAccount.cbxLocalSystem.IsChecked = this.SrvData.UseLocalSystem;
                this.Ct4WindowsAccount.Init(this);

                // SQL Database info page
                this.ct3Database.txtDbServer.Text = this.SrvData.DBServer;
                this.ct3Database.txtUserName.Text = this.SrvData.DBUserName;
                this.ct3Database.txtPwd.Password = this.SrvData.DBPassword;
                // The SQL credential box starts ticked when SQL authentication was saved or when
                // the local system account is used.
                this.ct3Database.cbxDbCredential.IsChecked = this.SrvData.UseSQLAuthorization || this.SrvData.UseLocalSystem;


                // setup info page
                this.ct5Http.txtAccountCode.Text = this.SrvData.AccountCode;
                this.ct5Http.txtAdminEmail.Text = this.SrvData.WebServerAdminEmail;
                // A stored port of 0 means none was saved, so the defaults 8351 for TCP and 8484
                // for HTTPS are shown instead.
                this.ct5Http.txtTCPPort.Text = this.SrvData.TcpPortNumber == 0 ? VariableName.DEFAULT_TCP_PORT.ToString() : this.SrvData.TcpPortNumber.ToString();
                this.ct5Http.txtHttpsPort.Text = this.SrvData.HttpsPortNumber == 0 ? VariableName.DEFAULT_HTTPS_PORT.ToString() : this.SrvData.HttpsPortNumber.ToString();
                this.ct5Http.txtSSLCertificate.Text = this.SrvData.SslCertificate;

                this.ct5Http.txtCnCertificate.Text = this.SrvData.CnCertificate;

                if (this.ct8ProvidexDataFolder.txtPVXDataDir != null)
                {
                    this.ct8ProvidexDataFolder.txtPVXDataDir.Text = this.SrvData.PvxInitPath;
                }

                // The progress page is initialised only on this interactive path; AutoRun does its
                // own Init because the tick returns before reaching here.
                this.ct3Database.Init(this);
                this.ct9Progress.Init(this);
                
            };
            delayTimer.Start();
        }

        /// <summary>
        /// Builds the unattended configuration from the switch dictionary. It shows a message and
        /// returns false when help is asked for or when dbserver or pvxpath is missing.
        /// StringDictionary returns null for an absent key, which is what the empty checks and ??
        /// fallbacks rely on.
        /// </summary>
        private bool AutoRun(StringDictionary args)
        {
            // The help switch writes the usage text into the current directory and stops without
            // installing.
            if (args["help"] != null)
            {
                var path = _hostingSystem.PathCombine(Environment.CurrentDirectory, "JCommSetupHelp.txt");
                ShowUsagePattern(path);
                CloseAutoRun("Please read help in \n " + path);
                return false;
            }

            SrvData.DomainUserName = args["user"];
            SrvData.DomainUserPwd = args["pwd"];
            if (string.IsNullOrEmpty(SrvData.DomainUserName) && string.IsNullOrEmpty(SrvData.DomainUserPwd))
            {
                SrvData.UseLocalSystem = true;
                SrvData.DomainUserName = string.Empty;
                SrvData.DomainUserPwd = string.Empty;
            }

            SrvData.DBServer = args["dbserver"];
            if (string.IsNullOrEmpty(SrvData.DBServer))
            {
                CloseAutoRun("[dbserver] parameter is missing)");
                return false;
            }
            
            SrvData.PvxInitPath = args["pvxpath"];
            if (string.IsNullOrEmpty(SrvData.PvxInitPath))
            {
                CloseAutoRun("[pvxpath] parameter is missing)");
                return false;
            }

            // int.TryParse leaves 0 for a missing or non-numeric value. So --tcpport:abc and an
            // absent switch both fall back to 8351, and httpsport falls back to 8484 the same way.
            int.TryParse(args["tcpport"], out int tcpport);
            SrvData.TcpPortNumber = tcpport == 0 ? VariableName.DEFAULT_TCP_PORT : tcpport;

            int.TryParse(args["httpsport"], out int httpsport);
            SrvData.HttpsPortNumber = httpsport == 0 ? VariableName.DEFAULT_HTTPS_PORT : httpsport;

            // A missing certificate switch falls back to a fixed default name.
            SrvData.SslCertificate = args["sslcert"] ?? "service.hostedapps.example";
            SrvData.DBUserName = args["sqluser"];

            // In unattended mode the install folder is always this fixed path under Program Files
            // (x86); any folder found in the shared file is overwritten.
            AppDir = _hostingSystem.PathCombine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Fennotra Software", "Fennotra Communication Services");

            SrvData.DBPassword = args["sqlpwd"];
            // SQL authentication is used only when both the SQL user and the SQL password are
            // given. Otherwise the connection uses Windows authentication with the domain user,
            // which is empty when the local system account was chosen.
            SrvData.UseSQLAuthorization = !string.IsNullOrEmpty(SrvData.DBUserName) && !string.IsNullOrEmpty(SrvData.DBPassword);

            var parent = _hostingSystem.PathCombine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Fennotra Software", "Fennotra Communication Services");
            var logFolder = _hostingSystem.PathCombine(parent, "Logs");
            // From here on, logging goes to a Logs folder under the fixed install folder.
            Log = LogFactory.Create(_hostingSystem.PathCombine(logFolder, _hostingSystem.GetDateTimeNow().ToString("yyyyMMdd") + ".install.log"));

            // The repository is built only to look up the account code. Its connection string
            // targets a fixed database name on the given server.
            var repositoryService = new DataRepositoryService(
                new DataRepositoryHandler(
                    new DBConnectionFactory( SrvData.UseSQLAuthorization
                                                    ? _configurationService.BuildSqlAuthenticationConnectionString(SrvData.DBServer, "FennotraConstructionDM", SrvData.DBUserName, SrvData.DBPassword)
                                                    : _configurationService.BuildWindowsAuthenticationConnectionString(SrvData.DBServer, "FennotraConstructionDM", SrvData.DomainUserName, SrvData.DomainUserPwd)
                                            ),
                    new WSDataReaderHandlerUtility(),
                    Log),
                _hostingSystem,
                Log);

            // Because of ??, the database is queried only when no account switch was given.
            SrvData.AccountCode = args["accountcode"] ?? repositoryService.GetAccountCode();
            SrvData.WebServerAdminEmail = args["email"];
            SrvData.CnCertificate = args["cncert"];

            IsAuto = true;
            // Setting the counter to 5 makes the queued Next click run the install branch
            // directly, skipping every page.
            _ucCounter = 5; //last step
            ct9Progress.Init(this); 
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                btnNext_Click(btnNext, null);
            }));                        
           
            return true;
        }
        /// <summary>
        /// Replaces any existing file at filePath with the usage text. The text is written as a
        /// single entry, so its embedded line breaks are kept.
        /// </summary>
        private void ShowUsagePattern(string filePath)
        {
            
            if (_hostingSystem.FileExist(filePath))
                _fileOperation.FileDelete(filePath);

            var Usage = @"
               =======================================================================================================================================================================================
                Example: JCOMMSetup.<version#>.EXE --dbserver:localhost --user:domain\user --pwd:[password] --pvxpath:Fennotra_application_path\GJCWIN --tcpport:8351 --email:email@domain.com
               =======================================================================================================================================================================================
                            --user or /user         - Domain user name that will run Fennotra Communication service
                            --pwd or /pwd           - Password for the user
                                                    Note: if user or pwd is not provided, local system account will be used to run the service.
                            --pvxpath or /pvxpath       - Providex Application Folder. please enter Fennotra_application_path\GJCWIN
                        ========================================================================================================================================
                          Data base Info:
                            --dbserver or /dbserver      database sever name
                                    if you use SQL Server authentication please set:
                                            --sqluser or /sqluser    -SQL user name
                                            --sqlpwd or /sqlpwd     -SQL password
                       ========================================================================================================================================     
                        --tcpport or /tcpport           - TCP port default 8351
                        --httpsport or /httpsport         - HTTPS port default 8484
                        --sslcert or/sslcert           - SSL Certificate default service.hostedapps.example
                        --email or /email             - Administrator email
                        --accountcode or /accountcode       - Site Id
                        --cncert or /cncert            - CN Certificate
                   ";

            var lines = new List<string>();
            lines.Add(Usage);            
            _fileOperation.WriteToFile(filePath, lines);
        }

        /// <summary>
        /// Ends an unattended run that cannot proceed. It shows the message on the welcome page,
        /// turns Cancel into Close and hides Next, so closing is the only action left.
        /// </summary>
        private void CloseAutoRun(string message)
        {
            this.ct1Welcome.lblText.Content = new TextBlock()
            {
                Text = message + ".\n Please run the executable with help parameter for details",
                TextWrapping = TextWrapping.Wrap
            };

            (MainGrid.FindName("btnClose") as Button).Content = "Close";
            this.btnNext.Visibility = Visibility.Hidden;
            ++_ucCounter;
        }
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Every page shares grid row 1, so each step hides all pages before making one visible.
        /// The background image is not touched here.
        /// </summary>
        private void HideAllControls()
        {
            this.ct1Welcome.Visibility = Visibility.Hidden;
            this.ct2Directory.Visibility = Visibility.Hidden;
            this.ct3Database.Visibility = Visibility.Hidden;
            this.Ct4WindowsAccount.Visibility = Visibility.Hidden;
            this.ct5Http.Visibility = Visibility.Hidden;
            this.ct8ProvidexDataFolder.Visibility = Visibility.Hidden;
            this.ct9Progress.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Advances one step. The sender, not the field, is used as the Next button, so a queued
        /// call must pass btnNext, and the handlers attached below capture this local. The branches
        /// are tested out of numeric order, but each returns after moving the counter, so only one
        /// runs per click.
        /// </summary>
        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            var lblHeader = MainGrid.FindName("lblHeader") as Label;
            var btnNext = sender as Button;

            //welcome
            if (this._ucCounter == 0)
            {
                // Step 0 to 1: leaves the welcome page for the folder page and takes its current
                // folder as AppDir.
                btnPrevious.Visibility = Visibility.Hidden;
                this.imgBackground.Visibility = Visibility.Hidden;

               
                HideAllControls();

                // installation folder
                this.ct2Directory.Visibility = Visibility.Visible;
                lblHeader.Content = "Installation Folder"; 
                this.AppDir=this.ct2Directory.GetInstallationFolder();
                ++_ucCounter;

                return;
            }            

            if (this._ucCounter == 2)
            {
                // Step 2 to 3: moves from the Windows account page to the database page and hands
                // the domain credentials over.
                ct3Database.DomainUserName = this.Ct4WindowsAccount.txtDomainUserName.Text;
                ct3Database.DomainPassword = this.Ct4WindowsAccount.txtDomainUserPwd.Password;
                // When the service runs as local system, SQL credentials are forced and the box is
                // locked. With the box ticked, Next waits for a successful connection test. With
                // it clear, the connection is marked as done and Next is enabled, because Windows
                // authentication needs no test here.
                this.ct3Database.cbxDbCredential.IsEnabled = this.Ct4WindowsAccount.cbxLocalSystem.IsChecked != true;
                if ((this.Ct4WindowsAccount.cbxLocalSystem.IsChecked.HasValue && this.Ct4WindowsAccount.cbxLocalSystem.IsChecked.Value) ||
                    (this.ct3Database.cbxDbCredential.IsChecked.HasValue && this.ct3Database.cbxDbCredential.IsChecked.Value))
                {
                    this.ct3Database.cbxDbCredential.IsChecked = true;
                    btnNext.IsEnabled =  false; 
                    this.ct3Database.txtUserName.Text = this.SrvData.DBUserName;
                    this.ct3Database.txtPwd.Password = this.SrvData.DBPassword;
                }
                else
                {
                    this.ct3Database.cbxDbCredential.IsChecked = false;
                    ct3Database.IsConnected = true;
                    btnNext.IsEnabled = true;
                }
                AppDir = this.ct2Directory.GetInstallationFolder();
                btnPrevious.Visibility = Visibility.Visible;

             

                HideAllControls();

                // Database credentials
                this.ct3Database.Visibility = Visibility.Visible;
                lblHeader.Content = "Database Info";
                
                // An IsConnected flag left by an earlier test keeps Next enabled when the page is
                // revisited.
                if (ct3Database.IsConnected)
                {
                    btnNext.IsEnabled = true;
                    ct3Database.btnTestDbCon.IsEnabled = false; 
                }
                else
                {
                    btnNext.IsEnabled = false;
                }
               

                // On each page event, Next is enabled after a successful test or when SQL
                // credentials are not used. The test button is offered only while neither holds.
                ct3Database.ButtonIsVisible += (ctDb, args) =>
                {
                    var controlDb = ctDb as Ct3Database;
                    if (controlDb.IsConnected || (controlDb.cbxDbCredential.IsChecked.HasValue && !controlDb.cbxDbCredential.IsChecked.Value))
                    {
                        btnNext.IsEnabled = true;
                        ct3Database.btnTestDbCon.IsEnabled = false;
                    }
                    else
                    {
                        btnNext.IsEnabled = false;
                        ct3Database.btnTestDbCon.IsEnabled = true; 
                    }
                };
                ++_ucCounter;
                return;
            }

            if (this._ucCounter == 1)
            {
                // Step 1 to 2: the Windows account page. Next is enabled only for the local system
                // account or for a domain user that has already passed its test, and the page is
                // told the install folder.
                btnNext.IsEnabled = this.Ct4WindowsAccount.cbxLocalSystem.IsChecked == true;

                this.Ct4WindowsAccount.btnTestDomainUser.IsEnabled = true;

                btnPrevious.Visibility = Visibility.Visible;

               

                HideAllControls();

                // Windows Account
                this.Ct4WindowsAccount.Visibility = Visibility.Visible;
                this.Ct4WindowsAccount.InstallPath = AppDir;
                lblHeader.Content = "Windows Account Credentials";

                if (this.Ct4WindowsAccount.IsAuthenticatedDomainUser || this.Ct4WindowsAccount.cbxLocalSystem.IsChecked == true)
                {
                    btnNext.IsEnabled = true;
                    this.Ct4WindowsAccount.btnTestDomainUser.IsEnabled = false;
                }
                else
                {
                    btnNext.IsEnabled = false;
                }

                // The same rule is re-evaluated whenever the page raises this event, switching
                // Next and the domain test button.
                this.Ct4WindowsAccount.ButtonIsVisible += (ctAccount, args) =>
                {
                    if ((ctAccount as Ct4WindowsAccount).IsAuthenticatedDomainUser || this.Ct4WindowsAccount.cbxLocalSystem.IsChecked == true)
                    {
                        btnNext.IsEnabled = true;
                        this.Ct4WindowsAccount.btnTestDomainUser.IsEnabled = false; 
                    }
                    else
                    {
                        btnNext.IsEnabled = false;
                        this.Ct4WindowsAccount.btnTestDomainUser.IsEnabled = true;
                    }
                };


                ++_ucCounter;
                return;
            }

            if (this._ucCounter == 3)
            {
                // Step 3 to 4: the setup details page. Next keeps its current state, because this
                // page has no check of its own here.
                btnPrevious.Visibility = Visibility.Visible;

             

                HideAllControls();

                // setup
                this.ct5Http.Visibility = Visibility.Visible;
                lblHeader.Content = "Setup Details";

                ++_ucCounter;
                return;
            }

            // App Data Folder
            if (this._ucCounter == 4)
            {
                // Step 4 to 5: the application data folder page. It receives the domain
                // credentials, and IsAuthenticatedDomainUser starts true only for the local system
                // account. Next needs that flag and a folder that the validation helper accepts.
                btnPrevious.Visibility = Visibility.Visible;

               

                HideAllControls();

                this.ct8ProvidexDataFolder.Visibility = Visibility.Visible;
                if (lblHeader != null)
                {
                    lblHeader.Content = "Providex Data Folder SetUp";
                }
             
                this.ct8ProvidexDataFolder.Init(this);
                this.ct8ProvidexDataFolder.UserId = this.Ct4WindowsAccount.txtDomainUserName.Text;
                this.ct8ProvidexDataFolder.Password = this.Ct4WindowsAccount.txtDomainUserPwd.Password;
                this.ct8ProvidexDataFolder.IsAuthenticatedDomainUser = this.Ct4WindowsAccount.cbxLocalSystem.IsChecked == true;
                this.ct8ProvidexDataFolder.lblUserValid.Text = "Please enter your Fennotra_application_path\\gjcwin";
                btnNext.IsEnabled = this.ct8ProvidexDataFolder.IsAuthenticatedDomainUser &&
                                       _uiValidation.IsFennotraDirectory(this.ct8ProvidexDataFolder.txtPVXDataDir.Text);
                this.ct8ProvidexDataFolder.btnAccessTest.IsEnabled = !this.ct8ProvidexDataFolder.IsAuthenticatedDomainUser;
                // On each page event, authentication is recomputed, now also counting a domain
                // user that has passed its test. Next follows the same rule, and the access test
                // button is offered only while the user is not authenticated.
                this.ct8ProvidexDataFolder.ButtonIsVisible += (ctAppDataFolder, args) =>
                {
                    var control = ctAppDataFolder as Ct8ProvidexDataFolder;
                    if (control == null) return;
                    control.IsAuthenticatedDomainUser = this.Ct4WindowsAccount.cbxLocalSystem.IsChecked == true || this.Ct4WindowsAccount.IsAuthenticatedDomainUser;
                    btnNext.IsEnabled = control.IsAuthenticatedDomainUser && _uiValidation.IsFennotraDirectory(control.txtPVXDataDir.Text);
                    this.ct8ProvidexDataFolder.btnAccessTest.IsEnabled = !control.IsAuthenticatedDomainUser;
                };
                ++_ucCounter;
                return;
            }

            // Progress
            if (this._ucCounter == 5)
            {
                // Step 5 runs the install inside this click handler and waits for its result. The
                // welcome control then becomes the completion screen.
                btnPrevious.Visibility = Visibility.Hidden;

               

                HideAllControls();

                this.ct9Progress.Visibility = Visibility.Visible;
                this.imgBackground.Visibility = Visibility.Visible;

                lblHeader.Content = "Installing Fennotra Communication Services";

                btnNext.IsEnabled = false;

                bool isOk = ct9Progress.PerformInstall();

                ++_ucCounter;

                this.ct9Progress.Visibility = Visibility.Hidden;

                // Completing the JCOMM Wizard
                this.ct1Welcome.Visibility = Visibility.Visible;

                lblHeader.Content = "Completing the JCOMM Wizard";

                // The install result chooses the completion text; failure points the user at the
                // log.
                if (isOk)
                {
                    this.ct1Welcome.lblText.Content = "Click Finish to exit the JCOMM Wizard.";
                }
                else // Error
                {
                    this.ct1Welcome.lblText.Content = new TextBlock()
                    {
                        Text = "Installation was completed with errors.\nPlease see log and/or reinstall Fennotra Communication Services.",
                        TextWrapping = TextWrapping.Wrap
                    };
                }

                (MainGrid.FindName("btnClose") as Button).Content = "Finish";
                btnNext.Visibility = Visibility.Hidden;

                // This is the second increment in this branch, so the counter ends at 7 and later
                // Next calls match no branch.
                ++_ucCounter;
            }
        }

        /// <summary>
        /// Only ever shows Next: true makes it visible, and false leaves it as it is.
        /// </summary>
        public void ShowNextBtn(bool isVisible)
        {
            if(isVisible)
                btnNext.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Moves back one step, showing the previous page and recomputing Next with the same rules
        /// as the forward step. At 0 it only hides Back.
        /// </summary>
        private void btnPrev_Click(object sender, RoutedEventArgs e)
        {
            var lblHeader = MainGrid.FindName("lblHeader") as Label;
            var btnPrevious = sender as Button;

            //welcome
            if (this._ucCounter == 0)
            {
                btnPrevious.Visibility = Visibility.Hidden;
            }
            else
            {
                if (this._ucCounter == 1)
                {
                    // From the folder page back to the welcome page.
                    btnPrevious.Visibility = Visibility.Hidden;
                    this.imgBackground.Visibility = Visibility.Hidden;
                    

                    HideAllControls();
                    this.ct1Welcome.Visibility = Visibility.Visible;

                    --_ucCounter;
                    return;
                }

                // Select installation Folder
                if (this._ucCounter ==2)
                {
                    // From the Windows account page back to the folder page, re-reading the folder
                    // into AppDir. Next is enabled because nothing on the folder page disables it.
                    btnNext.IsEnabled = true;
                    btnPrevious.Visibility = Visibility.Hidden;
                    this.imgBackground.Visibility = Visibility.Hidden;

               

                    HideAllControls();
                    this.ct2Directory.Visibility = Visibility.Visible;
                    lblHeader.Content = "Installation Folder";
                    AppDir = this.ct2Directory.GetInstallationFolder();
                    --_ucCounter;
                    return;
                }

    
                if (this._ucCounter == 4)
                {
                    // From the setup details page back to the database page. Local system again
                    // forces SQL credentials, and Next depends on an earlier successful
                    // connection, including the Windows authentication case that was marked as
                    // connected.
                    this.ct3Database.cbxDbCredential.IsEnabled = this.Ct4WindowsAccount.cbxLocalSystem.IsChecked != true;
                    if(this.Ct4WindowsAccount.cbxLocalSystem.IsChecked.HasValue)
                        if(this.Ct4WindowsAccount.cbxLocalSystem.IsChecked.Value)
                            this.ct3Database.cbxDbCredential.IsChecked = true;

                    if (this.ct3Database.IsConnected)
                    {
                        btnNext.IsEnabled = true;
                        this.ct3Database.btnTestDbCon.IsEnabled = false;
                    }
                    else
                    {
                        btnNext.IsEnabled = false;
                        this.ct3Database.btnTestDbCon.IsEnabled = true;
                    }

                    HideAllControls();

                    // Database credentials
                    this.ct3Database.Visibility = Visibility.Visible;
                    lblHeader.Content = "Database Info";

                    --_ucCounter;
                    return;
                }

                if (this._ucCounter == 3)
                {
                    // From the database page back to the Windows account page, with the same Next
                    // rule as the forward step.
                    if (this.Ct4WindowsAccount.IsAuthenticatedDomainUser || this.Ct4WindowsAccount.cbxLocalSystem.IsChecked == true)
                    {
                        this.btnNext.IsEnabled = true;
                        this.Ct4WindowsAccount.btnTestDomainUser.IsEnabled = false;
                    }
                    else
                    {
                        this.btnNext.IsEnabled = false;
                        this.Ct4WindowsAccount.btnTestDomainUser.IsEnabled = true;
                    }
                    this.Ct4WindowsAccount.InstallPath = AppDir;
                    btnPrevious.Visibility = Visibility.Visible;

                    HideAllControls();
                    this.Ct4WindowsAccount.Visibility = Visibility.Visible;
                    lblHeader.Content = "Windows Account Credentials";

                    --_ucCounter;
                    return;
                }

                if (this._ucCounter == 5)
                {
                    // From the data folder page back to the setup details page, which has no check
                    // of its own, so Next is enabled.
                    btnNext.IsEnabled = true;
                    btnPrevious.Visibility = Visibility.Visible; 

                    HideAllControls();
                    lblHeader.Content = "Setup Details";
                    this.ct5Http.Visibility = Visibility.Visible;
                    --_ucCounter;
                    return;
                }
            }
        }
    }
}
