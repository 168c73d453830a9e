/*
 * Plain get/set holders: one carries a service setup's account, database, port, certificate and
 * login settings, and DataBaseConnection pairs a database name with a connection name.
 */
namespace JComm.Setup.Shared.Models
{
    public class ServiceDataConfig
    {
        public string AccountCode { get; set; }
        public string SslCertificate { get; set; } //base 64 string
        public string CnCertificate { get; set; } //base 64 string
        public string DBPassword { get; set; }
        public string DBServer { get; set; }
        public string DBUserName { get; set; }
        public string DomainUserName { get; set; }
        public string DomainUserPwd { get; set; }
        public int HttpPortNumber { get; set; }
        public int TcpPortNumber { get; set; }
        public int HttpsPortNumber { get; set; }
        public bool UserAccountLock { get; set; }
        /// <summary>
        /// Chooses between SQL login credentials and the domain or local account settings above.
        /// How that choice is applied is up to the code that reads the object.
        /// </summary>
        public bool UseSQLAuthorization { get; set; }
        public string WebServerAdminEmail { get; set; }
        public string PvxInitPath { get; set; }
        public bool UseLocalSystem { get; set; }

    }

    /// <summary>
    /// VariableName.DataBaseNames holds the fixed set of these pairs that the setup tools share.
    /// </summary>
    public class DataBaseConnection
    {
        public string DataBaseName { get; set; }
        public string ConnectionName { get; set; }
    }
}
