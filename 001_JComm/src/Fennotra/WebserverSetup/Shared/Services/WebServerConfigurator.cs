/*
 * Writes the service data into the XML config file beside a service executable and removes the
 * HTTPS URL reservation for its port. UpdateConfig loads the file or starts a new one, upserts the
 * appSettings entries and one connection string per database through SetEntry, then saves.
 * DeleteUrlAcl runs netsh through the injected command executer. SetEntry is the shared upsert: it
 * finds or creates the section under the root, then reuses the first matching add element or
 * appends a new one.
 */
using System;
using System.IO;
using System.Xml;
using JComm.Setup.Shared;
using JComm.Setup.Shared.Models;
using JComm.Shared.Services;
using JComm.Shared.Services.Interfaces;
using JComm.Shared.Services.Log;

namespace Fennotra.WebserverSetup.Shared.Services
{
    /// <summary>
    /// Writes the service data into the service's own config ("&lt;exe&gt;.config": appSettings
    /// and one connection string per VariableName.DataBaseNames) and removes its HTTPS URL
    /// reservation.
    /// </summary>
    public class WebServerConfigurator
    {
        private readonly IHostCmdExecuter _cmdExecuter;
        private readonly ILog _log;

        public WebServerConfigurator(IHostCmdExecuter cmdExecuter, ILog log)
        {
            _cmdExecuter = cmdExecuter;
            _log = log;
        }

        public void UpdateConfig(string exePath, ServiceDataConfig srvData)
        {
            // The path goes through HostingSystem.Native before ".config" is appended, so
            // "C:\Svc\web.exe" gives "C:\Svc\web.exe.config" on Windows.
            var configFile = HostingSystem.Native(exePath) + ".config";
            var doc = new XmlDocument();
            if (File.Exists(configFile))
                doc.Load(configFile);
            else
                doc.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration />");
            SetAppSetting(doc, "AccountCode", srvData.AccountCode);
            SetAppSetting(doc, "HttpsPortNumber", srvData.HttpsPortNumber.ToString());
            SetAppSetting(doc, "TcpPortNumber", srvData.TcpPortNumber.ToString());
            SetAppSetting(doc, "SslCertificate", srvData.SslCertificate);
            SetAppSetting(doc, "CnCertificate", srvData.CnCertificate);
            SetAppSetting(doc, "WebServerAdminEmail", srvData.WebServerAdminEmail);
            SetAppSetting(doc, "PvxInitPath", srvData.PvxInitPath);
            // Only the two connection-string builders are called, and neither reads the
            // constructor's dependencies, so nulls are passed.
            var configuration = new ConfigurationService(null, null, null, null);
            foreach (var db in VariableName.DataBaseNames)
            {
                // SQL authentication puts the database user and password into the string; Windows
                // authentication builds an integrated-security string and leaves the domain
                // credentials out.
                var connectionString = srvData.UseSQLAuthorization
                    ? configuration.BuildSqlAuthenticationConnectionString(srvData.DBServer, db.DataBaseName, srvData.DBUserName, srvData.DBPassword)
                    : configuration.BuildWindowsAuthenticationConnectionString(srvData.DBServer, db.DataBaseName, srvData.DomainUserName, srvData.DomainUserPwd);
                // Entries are matched by ConnectionName, so a rerun updates the existing add
                // element instead of adding a second one.
                var entry = SetEntry(doc, "connectionStrings", "name", db.ConnectionName);
                entry.SetAttribute("connectionString", connectionString);
                entry.SetAttribute("providerName", "System.Data.SqlClient");
            }
            // Settings and sections not touched above are kept, because the existing document was
            // loaded first and is saved back over the same file.
            doc.Save(configFile);
            _log.Write("Updated " + configFile);
        }

        /// <summary>
        /// Runs "netsh http delete urlacl" for the HTTPS port; a failure is logged.
        /// </summary>
        public void DeleteUrlAcl(ServiceDataConfig srvData, Action progress)
        {
            try
            {
                _cmdExecuter.Execute("netsh", string.Format("http delete urlacl url=https://+:{0}/", srvData.HttpsPortNumber), null, progress, progress);
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so the caller carries on.
                _log.Write("DeleteUrlAcl failed: " + ex.Message);
            }
        }

        private static void SetAppSetting(XmlDocument doc, string key, string value)
        {
            // A null value is written as an empty string, so the value attribute is set on every
            // call.
            SetEntry(doc, "appSettings", "key", key).SetAttribute("value", value ?? string.Empty);
        }

        private static XmlElement SetEntry(XmlDocument doc, string section, string keyName, string key)
        {
            // The indexer returns the first child element with that name; a new section is
            // appended to the root only when none exists.
            var sectionNode = doc.DocumentElement[section] ?? (XmlElement)doc.DocumentElement.AppendChild(doc.CreateElement(section));
            // GetElementsByTagName searches all descendants, not only direct children, and the
            // first match is returned, so later duplicates are left as they are.
            foreach (XmlElement add in sectionNode.GetElementsByTagName("add"))
                if (add.GetAttribute(keyName) == key)
                    return add;
            // A new entry carries only the key attribute; the caller sets the other attributes on
            // the returned element.
            var entry = (XmlElement)sectionNode.AppendChild(doc.CreateElement("add"));
            entry.SetAttribute(keyName, key);
            return entry;
        }
    }
}
