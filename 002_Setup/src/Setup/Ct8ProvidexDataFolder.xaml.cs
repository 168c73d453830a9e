using System;
using System.Windows;
using System.Windows.Controls;
using JComm.Setup.Shared;
using JComm.Shared.Services;
using JComm.Shared.Services.Interfaces;

namespace Setup
{
    /// <summary>
    /// The Providex data folder (Fennotra_application_path\GJCWIN). The access test checks the
    /// domain user's account and shows the result; ButtonIsVisible is raised after it and after
    /// each change of the folder. The folder goes into SrvData when the page is left.
    /// </summary>
    public partial class Ct8ProvidexDataFolder : UserControl
    {
        public event EventHandler ButtonIsVisible;

        public string UserId { get; set; }
        public string Password { get; set; }
        public bool IsAuthenticatedDomainUser { get; set; }

        private MainWindow _mw;
        private IUserAccountService _userAccountService;

        public Ct8ProvidexDataFolder()
        {
            InitializeComponent();
        }

        public void Init(MainWindow mw)
        {
            _mw = mw;
            _userAccountService = new UserAccountService(mw.Log);
        }

        private void txtPVXDataDir_TextChanged(object sender, TextChangedEventArgs e)
        {
            ButtonIsVisible?.Invoke(this, EventArgs.Empty);
        }

        private void btnAccessTest_Click(object sender, RoutedEventArgs e)
        {
            IsAuthenticatedDomainUser = _userAccountService.IsValidUser(UserId, Password);
            lblUserValid.Text = IsAuthenticatedDomainUser ? VariableName.WinAccountMessage.UserValid : UserId + ": " + VariableName.WinAccountMessage.NotValidateAccount;
            ButtonIsVisible?.Invoke(this, EventArgs.Empty);
        }

        private void Page_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!IsVisible && _mw?.SrvData != null)
                _mw.SrvData.PvxInitPath = txtPVXDataDir.Text;
        }
    }
}
