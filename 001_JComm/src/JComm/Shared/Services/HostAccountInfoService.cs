/*
 * Sends an account notification to the server. The constructor resolves the server address once
 * through HostRepoService.ServerUrl. NotifyAdminAsync serializes a NotifyAdminMessage holding the
 * stored account code, posts it with a token-carrying client, and reports success or failure as a
 * bool instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JComm.Setup.Shared;
using JComm.Shared.Services.Interfaces;
using JComm.Shared.Services.Log;
using JComm.Shared.Utilities;

namespace JComm.Shared.Services
{
    /// <summary>
    /// Tells the server about the account: NotifyAdminAsync posts the subject and addresses as
    /// JSON to "{url}/accountinfo/notify" (server address as HostRepoService).
    /// </summary>
    public class HostAccountInfoService : IHostAccountInfoService
    {
        private readonly string _url;
        private readonly string _accountCode;
        private readonly ILog _log;

        public HostAccountInfoService(string envVariable, string accountCode, ILog log)
        {
            _url = HostRepoService.ServerUrl(envVariable);
            _accountCode = accountCode;
            _log = log;
        }

        public async Task<bool> NotifyAdminAsync(string subject, IEnumerable<string> emails)
        {
            try
            {
                // emails.ToArray() runs inside the try, so a null address list is logged and gives
                // false rather than an exception.
                var body = new JsonSerializer().Serialize(new NotifyAdminMessage { AccountCode = _accountCode, Subject = subject, Emails = emails.ToArray() });
                using (var client = HostRepoService.CreateClient(VariableName.ACCOUNTINFO_TOKEN))
                {
                    client.Headers.Add("Content-Type", "application/json");
                    await client.UploadStringTaskAsync(_url + "/accountinfo/notify", body);
                }
                _log.Write("Admin notified: " + subject);
                return true;
            }
            catch (Exception ex)
            {
                _log.Write("Notify admin failed: " + ex.Message);
                return false;
            }
        }

        public class NotifyAdminMessage
        {
            public string AccountCode { get; set; }
            public string Subject { get; set; }
            public string[] Emails { get; set; }
        }
    }
}
