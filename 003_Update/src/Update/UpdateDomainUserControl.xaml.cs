/*
 * Lets the user choose the account the service runs under: either Local System through the
 * checkbox, or a domain user name and password checked by IUserAccountService. The result and the
 * UserAccountLock flag are written to the MainWindow's SrvData, so Init must run before any
 * handler that uses _mw or the service. Every change of the validated state goes through
 * ResetTestUserDomain, which updates IsAuthenticatedDomainUser and the result label and raises
 * ButtonIsVisible. Editing the name or password clears the validated state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using JComm.Setup.Shared;
using JComm.Shared.Services;
using JComm.Shared.Services.Interfaces;
using JComm.Shared.Services.Log;

namespace Update
{
    /// <summary>
    /// Interaction logic for UpdateDomainUserControl.xaml
    /// </summary>
    public partial class UpdateDomainUserControl : UserControl
    {
        /// <summary>
        /// Raised after the validated state or the checkbox changes; listeners can read
        /// IsAuthenticatedDomainUser when it fires.
        /// </summary>
        public event EventHandler ButtonIsVisible;

        private MainWindow _mw;

        /// <summary>
        /// True when Local System is chosen or the last check passed; the handlers change it only
        /// through ResetTestUserDomain.
        /// </summary>
        public bool IsAuthenticatedDomainUser;

        private readonly BrushConverter _brushConverter;

        private ILog _log;

        IUserAccountService userAccountService;

        public UpdateDomainUserControl()
        {
            InitializeComponent();
            IsAuthenticatedDomainUser = false;
            _brushConverter = new BrushConverter();
        }

        public void Init(MainWindow mw)
        {
            _mw = mw;
            _log = mw.Log;

            userAccountService = new UserAccountService(_log);
            // Local System stored in SrvData short-circuits the check. Otherwise IsAuthenticated
            // runs without unlock, so an account already locked in SrvData gives false without
            // contacting the service.
            IsAuthenticatedDomainUser = mw.SrvData.UseLocalSystem || IsAuthenticated();
            _mw.SrvData.UserAccountLock = !IsAuthenticatedDomainUser;
            btnTestDomainUser.IsEnabled = !IsAuthenticatedDomainUser;
            // Stores the startup result again and keeps the label hidden until the user runs a
            // test.
            ResetTestUserDomain(IsAuthenticatedDomainUser, Visibility.Hidden);

            this.Visibility = Visibility.Visible;
            _log = _mw.Log;
        }

        private void btnTestDomainUser_Click1(object sender, RoutedEventArgs e)
        {
            // Clears any earlier result first, so a failure or an exception leaves the state
            // unvalidated.
            ResetTestUserDomain(false, Visibility.Hidden);
            btnTestDomainUser.IsEnabled = false;
            this.Cursor = Cursors.Wait;
            try
            {
                // Passing true bypasses UserAccountLock, so an explicit test always reaches the
                // account service; the credentials reach SrvData only on success.
                if (IsAuthenticated(true))
                {
                    _log.Write("User: " + txtDomainUserName.Text + " has right permission to run the server");
                    btnTestDomainUser.IsEnabled = false;
                    _mw.SrvData.DomainUserName = txtDomainUserName.Text;
                    _mw.SrvData.DomainUserPwd = txtDomainUserPwd.Password;
                    _mw.SrvData.UserAccountLock = false;
                    ResetTestUserDomain(true, Visibility.Visible, VariableName.WinAccountMessage.UserValid, "#FF336325");
                }
                else
                {
                    btnTestDomainUser.IsEnabled = true;
                    ResetTestUserDomain(false, Visibility.Visible, VariableName.WinAccountMessage.FailedToValidate, "#FFEA3146");
                    _log.Write("User name: " + txtDomainUserName.Text + " and password are not valid");
                }
            }
            catch (Exception ex)
            {
                _log.Write("Validation of User: " + txtDomainUserName.Text + " failed. Error: " + ex.Message);
                ResetTestUserDomain(false, Visibility.Visible, VariableName.WinAccountMessage.FailedToValidate, "#FFEA3146");
                btnTestDomainUser.IsEnabled = true;
            }
            finally
            {
                this.Cursor = Cursors.Arrow;
            }
        }

        private void txtDomainUserName_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only resets when a listener is attached, so edits made before anyone subscribes
            // leave the state as it is.
            if (ButtonIsVisible != null)
                ResetTestUserDomain(false, Visibility.Hidden);
        }

        private void txtDomainUserPwd_PaswordChangedHandler(object sender, RoutedEventArgs args)
        {
            if (ButtonIsVisible != null)
                ResetTestUserDomain(false, Visibility.Hidden);
        }

        /// <summary>
        /// The colour is an ARGB string parsed by BrushConverter, e.g. "#FF336325"; null or empty
        /// keeps the current foreground.
        /// </summary>
        private void ResetTestUserDomain(bool isAuthenticateUser, Visibility lblUserValidVisibility, string lblUserValidContent = "", string lblUserValidForeground = null)
        {
            IsAuthenticatedDomainUser = isAuthenticateUser;

            lblUserValid.Visibility = lblUserValidVisibility;
            lblUserValid.Text = lblUserValidContent;

            if (!string.IsNullOrEmpty(lblUserValidForeground))
                lblUserValid.Foreground = (Brush)_brushConverter.ConvertFromString(lblUserValidForeground);

            if (ButtonIsVisible != null)
                ButtonIsVisible.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Order of checks: the checked Local System box wins, then the lock blocks the check
        /// unless unLock is true, then the service validates the credentials.
        /// </summary>
        private bool IsAuthenticated(bool unLock = false)
        {
            if (cbxLocalSystem.IsChecked != null)
                if (cbxLocalSystem.IsChecked.Value)
                    return true;

            var result = true;
            if (!unLock && _mw.SrvData.UserAccountLock)
                return false;

            try
            {
                _log.Write("Checking User Windows Account password");
                result = userAccountService.IsValidUser(txtDomainUserName.Text, txtDomainUserPwd.Password);
                _log.Write("Checked User Windows Account password");

                // A failed check sets the lock, so Init will not validate these credentials again;
                // only a Test Account click does.
                _mw.SrvData.UserAccountLock = !result;
            }
            catch (UnauthorizedAccessException ex)
            {
                _log.Write("Unauthorized Access Exception: " + ex.Message);
                result = false;
                ResetTestUserDomain(false, Visibility.Visible, VariableName.WinAccountMessage.FailedToValidate, "#FFEA3146");
            }

            return result;
        }

        /// <summary>
        /// Unlike unchecking, this leaves IsAuthenticatedDomainUser and the label unchanged and
        /// only notifies listeners.
        /// </summary>
        private void cbxLocalSystem_Checked(object sender, RoutedEventArgs e)
        {
            txtDomainUserName.IsEnabled = false;
            txtDomainUserPwd.IsEnabled = false;
            btnTestDomainUser.IsEnabled = false;

            if (ButtonIsVisible != null)
                ButtonIsVisible.Invoke(this, EventArgs.Empty);

        }
        private void cbxLocalSystem_UnChecked(object sender, RoutedEventArgs e)
        {
            txtDomainUserName.IsEnabled = true;
            txtDomainUserPwd.IsEnabled = true;
            btnTestDomainUser.IsEnabled = true;

            // Unchecking drops back to the unvalidated state, so the domain account has to be
            // tested again.
            ResetTestUserDomain(false, Visibility.Hidden);
        }

        /// <summary>
        /// The displayed text itself is the toggle state: the "i" marker expands to the note, and
        /// any other text collapses back to "i".
        /// </summary>
        private void Info_TextBlock_Clicked(object sender, RoutedEventArgs e)
        {
            if(LocalSystemInfo.Text.Equals("i"))
            {
                LocalSystemInfo.FontSize = 10;
                LocalSystemInfo.Text = "The Local System account may only be selected when the Fennotra Core is installed on the same server!";
            }
            else
            {
                LocalSystemInfo.FontSize = 12;
                LocalSystemInfo.Text = "i";
            }

        }
    }
}
