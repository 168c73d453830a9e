using System.Windows;
using System.Windows.Controls;
using JComm.Setup.Shared;

namespace Setup
{
    /// <summary>
    /// The setup details page; what is typed goes into SrvData when the page is left; an empty
    /// port takes the default, as in an unattended run.
    /// </summary>
    public partial class Ct5Http : UserControl
    {
        public Ct5Http()
        {
            InitializeComponent();
        }

        private void Page_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var srvData = (Window.GetWindow(this) as MainWindow)?.SrvData;
            if (IsVisible || srvData == null)
                return;
            srvData.AccountCode = txtAccountCode.Text;
            srvData.WebServerAdminEmail = txtAdminEmail.Text;
            int.TryParse(txtTCPPort.Text, out int tcpPort);
            srvData.TcpPortNumber = tcpPort == 0 ? VariableName.DEFAULT_TCP_PORT : tcpPort;
            int.TryParse(txtHttpsPort.Text, out int httpsPort);
            srvData.HttpsPortNumber = httpsPort == 0 ? VariableName.DEFAULT_HTTPS_PORT : httpsPort;
            srvData.SslCertificate = txtSSLCertificate.Text;
            srvData.CnCertificate = txtCnCertificate.Text;
        }
    }
}
