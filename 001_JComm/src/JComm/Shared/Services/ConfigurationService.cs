using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using JComm.Setup.Shared;
using JComm.Setup.Shared.Models;
using JComm.Shared.Services.Interfaces;
using JComm.Shared.Utilities;

namespace JComm.Shared.Services
{
    /// <summary>
    /// Reads and writes the service data file (JCOMMServiceData.json), registers the install
    /// folder in Applications.cfg and builds the database connection strings.
    /// </summary>
    public class ConfigurationService : IConfigurationService
    {
        private readonly IHostingSystem _hostingSystem;
        private readonly IFileOperation _fileOperation;
        private readonly ISerializer _serializer;
        private readonly IUserAccountService _userAccountService;

        public ConfigurationService(IHostingSystem hostingSystem, IFileOperation fileOperation, ISerializer serializer, IUserAccountService userAccountService)
        {
            _hostingSystem = hostingSystem;
            _fileOperation = fileOperation;
            _serializer = serializer;
            _userAccountService = userAccountService;
        }

        /// <summary>
        /// A missing or empty file gives a new, empty ServiceDataConfig.
        /// </summary>
        public ServiceDataConfig GetServiceDataConfig(string path)
        {
            if (!_fileOperation.FileExists(path))
                return new ServiceDataConfig();
            return _serializer.Deserialize<ServiceDataConfig>(string.Join("\n", _fileOperation.ReadAllLines(path))) ?? new ServiceDataConfig();
        }

        public Task<bool> UpdateServiceDataConfigAsync(ServiceDataConfig srvData, string path, IHostAccountInfoService accountInfoService)
        {
            return Task.Run(() =>
            {
                _fileOperation.WriteToFile(path, new[] { _serializer.Serialize(srvData) });
                return true;
            });
        }

        /// <summary>
        /// Makes folder the one JCOMM entry of Applications.cfg; the other applications' lines
        /// stay.
        /// </summary>
        public void RegisterApplicationFolder(string applicationsCfg, string folder)
        {
            var lines = _fileOperation.FileExists(applicationsCfg) ? _fileOperation.ReadAllLines(applicationsCfg) : new string[0];
            _fileOperation.WriteToFile(applicationsCfg, lines.Where(l => l.Split('=')[0].Trim() != VariableName.APPLICATION)
                .Concat(new[] { VariableName.APPLICATION + "=" + folder }));
        }

        public string BuildSqlAuthenticationConnectionString(string server, string database, string userName, string password)
        {
            return new SqlConnectionStringBuilder { DataSource = server, InitialCatalog = database, UserID = userName, Password = password }.ConnectionString;
        }

        /// <summary>
        /// Windows authentication logs on as the account that runs the caller (the domain user
        /// the service runs as), so the user name and password are not part of the string.
        /// </summary>
        public string BuildWindowsAuthenticationConnectionString(string server, string database, string domainUserName, string domainUserPwd)
        {
            return new SqlConnectionStringBuilder { DataSource = server, InitialCatalog = database, IntegratedSecurity = true }.ConnectionString;
        }
    }
}
