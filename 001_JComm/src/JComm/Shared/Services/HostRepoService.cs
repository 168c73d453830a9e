using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using JComm.Setup.Shared;
using JComm.Setup.Shared.Properties;
using JComm.Shared.Services.Interfaces;
using JComm.Shared.Services.Log;

namespace JComm.Shared.Services
{
    /// <summary>
    /// Talks to the package server. Its address is the value of the environment variable named
    /// by the caller, else the WEBAPIURL setting. "GET {url}/repository/{repo}" gives a
    /// repository's list and "GET {url}/repository/{repo}/{file}" one of its package files.
    /// </summary>
    public class HostRepoService : IHostRepoService
    {
        private readonly ILog _log;
        private readonly IHostingSystem _hostingSystem;
        private readonly string _url;

        public HostRepoService(string envVariable, ILog log, IHostingSystem hostingSystem)
        {
            _log = log;
            _hostingSystem = hostingSystem;
            _url = ServerUrl(envVariable);
        }

        internal static string ServerUrl(string envVariable)
        {
            var url = Environment.GetEnvironmentVariable(envVariable);
            return (string.IsNullOrEmpty(url) ? Settings.Default.WEBAPIURL : url).TrimEnd('/');
        }

        internal static WebClient CreateClient(string token)
        {
            var client = new WebClient { Encoding = Encoding.UTF8 };
            client.Headers.Add("Token", token);
            return client;
        }

        /// <summary>
        /// The lines of all the repositories' lists, in the given order; null when the server
        /// cannot be reached.
        /// </summary>
        public IEnumerable<string> GetAllAppRepoList(IEnumerable<string> repos)
        {
            var result = new List<string>();
            try
            {
                using (var client = CreateClient(VariableName.GETREPO_TOKEN))
                {
                    foreach (var repo in repos)
                    {
                        var text = client.DownloadString(_url + "/repository/" + Uri.EscapeDataString(repo));
                        result.AddRange(text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).Where(l => l.Length > 0));
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                _log.Write("Repository server " + _url + " is not available: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Downloads the file named before the '|' of each listed package line into tmpDir, from
        /// the first repository that holds it. A package that no repository holds throws.
        /// </summary>
        public void DownloadAllRepoFiles(string tmpDir, IEnumerable<string> repos, IEnumerable<string> updateList)
        {
            _hostingSystem.CreateDirectory(tmpDir);
            using (var client = CreateClient(VariableName.GETREPO_TOKEN))
            {
                foreach (var file in updateList.Where(l => l.Contains("|")).Select(l => l.Split('|')[0].Trim()))
                {
                    var target = _hostingSystem.PathCombine(tmpDir, file);
                    var done = false;
                    foreach (var repo in repos)
                    {
                        try
                        {
                            client.DownloadFile(_url + "/repository/" + Uri.EscapeDataString(repo) + "/" + Uri.EscapeDataString(file), target);
                            done = true;
                            break;
                        }
                        catch (WebException ex) when ((ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.NotFound)
                        {
                        }
                    }
                    if (!done)
                        throw new Exception("Package " + file + " was not found on the server.");
                    _log.Write("Downloaded " + file);
                }
            }
        }
    }
}
