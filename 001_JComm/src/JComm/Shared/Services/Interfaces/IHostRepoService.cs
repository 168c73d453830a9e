/*
 * Declares the contracts that setup code works against for the package server, admin notification,
 * archive extraction, account checks, configuration and UI validation.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using JComm.Setup.Shared.Models;

namespace JComm.Shared.Services.Interfaces
{
    /// <summary>
    /// The package server: repository lists and package files.
    /// </summary>
    public interface IHostRepoService
    {
        /// <summary>
        /// HostRepoService returns null rather than an empty list when the server cannot be
        /// reached, so callers must check for null.
        /// </summary>
        IEnumerable<string> GetAllAppRepoList(IEnumerable<string> repos);
        /// <summary>
        /// Only updateList lines that contain '|' are downloaded; the text before the '|' names the
        /// file, and the repositories are tried in order.
        /// </summary>
        void DownloadAllRepoFiles(string tmpDir, IEnumerable<string> repos, IEnumerable<string> updateList);
    }

    public interface IHostAccountInfoService
    {
        Task<bool> NotifyAdminAsync(string subject, IEnumerable<string> emails);
    }

    public interface IHostZipService
    {
        void ExtractFiles(string tmpDir, string appDir, System.Action started, System.Action finished);
    }

    public interface IUserAccountService
    {
        bool IsValidUser(string userName, string password);
    }

    public interface IConfigurationService
    {
        ServiceDataConfig GetServiceDataConfig(string path);
        Task<bool> UpdateServiceDataConfigAsync(ServiceDataConfig srvData, string path, IHostAccountInfoService accountInfoService);
        void RegisterApplicationFolder(string applicationsCfg, string folder);
        string BuildSqlAuthenticationConnectionString(string server, string database, string userName, string password);
        string BuildWindowsAuthenticationConnectionString(string server, string database, string domainUserName, string domainUserPwd);
    }

    public interface IUIValidation
    {
        bool IsFennotraDirectory(string path);
    }
}
