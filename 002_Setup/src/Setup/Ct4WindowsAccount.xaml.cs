/*
 * Init must run first: it wires the page to MainWindow's log, makes the account service and resets
 * the test state. Every state change goes through SetAuthenticated, which records the flag,
 * enables the name and password boxes only while Local System is unticked, and raises
 * ButtonIsVisible. The test button validates the typed credentials, then logs, shows and stores
 * the result. Editing credentials or toggling Local System clears the stored result, and leaving
 * the page copies the choice into SrvData.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using JComm.Setup.Shared;
using JComm.Shared.Services;
using JComm.Shared.Services.Interfaces;

namespace Setup
{
    /// <summary>
    /// The account the service runs under: Local System, or a domain user that passes
    /// IUserAccountService.IsValidUser. Editing the name or password clears a passed test.
    /// ButtonIsVisible is raised after each change of that state; what is chosen goes into SrvData
    /// when the page is left.
    /// </summary>
    public partial class Ct4WindowsAccount : UserControl
    {
        public event EventHandler ButtonIsVisible;

        /// <summary>
        /// Set from the last test and cleared by SetAuthenticated(false) on each credential edit or
        /// Local System toggle.
        /// </summary>
        public bool IsAuthenticatedDomainUser;
        public string InstallPath { get; set; }

        private MainWindow _mw;
        private IUserAccountService _userAccountService;

        public Ct4WindowsAccount()
        {
            InitializeComponent();
        }

        public void Init(MainWindow mw)
        {
            _mw = mw;
            _userAccountService = new UserAccountService(mw.Log);
            SetAuthenticated(false);
        }

        private void SetAuthenticated(bool isAuthenticated)
        {
            IsAuthenticatedDomainUser = isAuthenticated;
            txtDomainUserName.IsEnabled = txtDomainUserPwd.IsEnabled = cbxLocalSystem.IsChecked != true;
            ButtonIsVisible?.Invoke(this, EventArgs.Empty);
        }

        private void cbxLocalSystem_Click(object sender, RoutedEventArgs e)
        {
            SetAuthenticated(false);
        }

        private void Credential_Changed(object sender, RoutedEventArgs e)
        {
            // Raises ButtonIsVisible only on the change from passed to not passed, not on each
            // keystroke.
            if (IsAuthenticatedDomainUser)
                SetAuthenticated(false);
        }

        private void btnTestDomainUser_Click(object sender, RoutedEventArgs e)
        {
            var isValid = _userAccountService.IsValidUser(txtDomainUserName.Text, txtDomainUserPwd.Password);
            var message = isValid ? VariableName.WinAccountMessage.UserValid : VariableName.WinAccountMessage.NotValidateAccount;
            _mw.Log.Write(txtDomainUserName.Text + ": " + message);
            MessageBox.Show(message, VariableName.DISPLAY_NAME);
            SetAuthenticated(isValid);
        }

        private void Page_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible || _mw?.SrvData == null)
                return;
            _mw.SrvData.UseLocalSystem = cbxLocalSystem.IsChecked == true;
            // With Local System, the domain name and password are stored as empty strings,
            // whatever is left in the boxes.
            _mw.SrvData.DomainUserName = _mw.SrvData.UseLocalSystem ? string.Empty : txtDomainUserName.Text;
            _mw.SrvData.DomainUserPwd = _mw.SrvData.UseLocalSystem ? string.Empty : txtDomainUserPwd.Password;
        }
    }
}
