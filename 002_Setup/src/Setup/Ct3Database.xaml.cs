using System;
using System.Windows;
using System.Windows.Controls;
using JComm.Shared.DBRepository;
using JComm.Shared.Services;
using JComm.Shared.Services.Interfaces;
using JComm.Shared.Utilities;

namespace Setup
{
    /// <summary>
    /// The database page. The connection test reads the account code from the
    /// FennotraConstructionDM database, with SQL Server authentication when the box is ticked and
    /// else with Windows authentication as the domain user. ButtonIsVisible is raised after each
    /// test and each change of the box; what is typed goes into SrvData when the page is left.
    /// </summary>
    public partial class Ct3Database : UserControl
    {
        public event EventHandler ButtonIsVisible;

        public bool IsConnected;
        public string DomainUserName { get; set; }
        public string DomainPassword { get; set; }

        private MainWindow _mw;
        private IHostingSystem _hostingSystem;
        private IConfigurationService _configurationService;

        public Ct3Database()
        {
            InitializeComponent();
        }

        public void Init(MainWindow mw)
        {
            _mw = mw;
            _hostingSystem = new HostingSystem();
            _configurationService = new ConfigurationService(_hostingSystem, new FileOperation(), SerializerFactory.Create(), new UserAccountService(mw.Log));
        }

        private void cbxDbCredential_Click(object sender, RoutedEventArgs e)
        {
            IsConnected = false;
            lblDBError.Visibility = Visibility.Hidden;
            ButtonIsVisible?.Invoke(this, EventArgs.Empty);
        }

        private void btnTestDbCon_Click(object sender, RoutedEventArgs e)
        {
            var connectionString = cbxDbCredential.IsChecked == true
                ? _configurationService.BuildSqlAuthenticationConnectionString(txtDbServer.Text, "FennotraConstructionDM", txtUserName.Text, txtPwd.Password)
                : _configurationService.BuildWindowsAuthenticationConnectionString(txtDbServer.Text, "FennotraConstructionDM", DomainUserName, DomainPassword);
            try
            {
                new DataRepositoryService(new DataRepositoryHandler(new DBConnectionFactory(connectionString), new WSDataReaderHandlerUtility(), _mw.Log), _hostingSystem, _mw.Log).GetAccountCode();
                IsConnected = true;
                lblDBError.Visibility = Visibility.Hidden;
            }
            catch (Exception ex)
            {
                IsConnected = false;
                lblDBError.Content = ex.Message;
                lblDBError.Visibility = Visibility.Visible;
            }
            ButtonIsVisible?.Invoke(this, EventArgs.Empty);
        }

        private void Page_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible || _mw?.SrvData == null)
                return;
            _mw.SrvData.DBServer = txtDbServer.Text;
            _mw.SrvData.UseSQLAuthorization = cbxDbCredential.IsChecked == true;
            _mw.SrvData.DBUserName = txtUserName.Text;
            _mw.SrvData.DBPassword = txtPwd.Password;
        }
    }
}
