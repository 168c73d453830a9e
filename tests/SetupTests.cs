/*
 * Drives the setup services in the order an install runs them: extract the packed payload, rewrite
 * the service program's config with the service data, move packages from the temp folder into the
 * application folder, save the service data JSON, register the folder in Applications.cfg, then
 * try the service install command. All tests share one HostingSystem and FileOperation. Each test
 * writes its log to a fresh temp folder so the log text can be read back and asserted. The other
 * tests cover command-line parsing, folder validation, connection-string building and the logged
 * failure when the database cannot be reached.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using Fennotra.WebserverSetup.Shared.Services;
using JComm.Setup.Shared;
using JComm.Setup.Shared.Models;
using JComm.Shared.DBRepository;
using JComm.Shared.Services;
using JComm.Shared.Utilities;
using Xunit;

namespace JComm.Tests
{
    /// <summary>
    /// The Setup wizard's install and checks, through its services as Ct9Progress and MainWindow
    /// join them.
    /// </summary>
    public class SetupTests
    {
        /// <summary>
        /// Shared across tests. This is workable because TestHost's assembly attribute turns off
        /// parallel test runs.
        /// </summary>
        static readonly HostingSystem Hosting = new HostingSystem();
        static readonly FileOperation Files = new FileOperation();

        /// <summary>
        /// The connection-string test passes a null log here, because it only calls the
        /// string-building methods.
        /// </summary>
        static ConfigurationService NewConfiguration(Shared.Services.Log.ILog log)
        {
            return new ConfigurationService(Hosting, Files, SerializerFactory.Create(), new UserAccountService(log));
        }

        [Fact]
        public void Install_PlacesThePayload_SavesTheSettings_RegistersTheFolder_AndInstallsTheService()
        {
            var root = TestHost.NewDir();
            var appDir = Path.Combine(root, "Fennotra Communication Services");
            var tmp = Path.Combine(root, VariableName.TMP_FOLDER);
            var dataCfg = Path.Combine(root, "JCOMM", "JCOMMServiceData.json");
            var appCfg = Path.Combine(root, "Applications.cfg");
            // Seeds an unrelated line and a JCOMM line with an old path, so the final check can
            // show the JCOMM line replaced in place and the OTHER line kept, in the same order.
            File.WriteAllLines(appCfg, new[] { "OTHER=C:\\Other", "JCOMM=C:\\Old" });
            // Reads the resources embedded in the built Setup.exe next to the test assembly, so
            // the decoder and Packages archive are the same bytes that Setup.exe carries.
            var payload = new ResourceManager("Setup.Properties.Resources", Assembly.LoadFrom(Path.Combine(TestHost.Bin, "Setup.exe")));
            Directory.CreateDirectory(tmp);
            Directory.CreateDirectory(appDir);
            // The decoder is written into the application folder before extraction, and the tree
            // check below expects it to stay there.
            File.WriteAllBytes(Path.Combine(appDir, VariableName.DEC_NAME_S), (byte[])payload.GetObject("_7zDec"));
            File.WriteAllBytes(Path.Combine(tmp, "Packages.jz"), (byte[])payload.GetObject("Packages"));
            // The password holds a space and a trailing backslash, which exercise argument quoting
            // in the logged install command.
            var srvData = new ServiceDataConfig { AccountCode = "A1", DBServer = "db", DomainUserName = "DOM\\svc", DomainUserPwd = "p w\\" };
            var log = new Shared.Services.Log.Log(Hosting, Files, Path.Combine(root, "install.log"));
            var cmd = new HostCmdExecuter(log);
            var configuration = NewConfiguration(log);

            new HostZipService(Hosting, log, cmd).ExtractFiles(tmp, appDir, null, null);
            Hosting.GetFiles(tmp, VariableName.APP_FILE_EXE, SearchOption.AllDirectories).ToList()
                .ForEach(c => new WebServerConfigurator(cmd, log).UpdateConfig(c, srvData));
            new HostApplicationService(log, Hosting, new DirectoryFileAccessService(Hosting, log), Files, SerializerFactory.Create(), cmd)
                .MovePackagesFromTempToApplicationFolder(tmp, appDir, null, out var failed, true);
            // Wait blocks until the JSON is written; GetServiceDataConfig reads it back further
            // down.
            configuration.UpdateServiceDataConfigAsync(srvData, dataCfg, null).Wait();
            configuration.RegisterApplicationFolder(appCfg, appDir);
            var jcommPath = Path.Combine(appDir, VariableName.APP_FILE_EXE);
            // The install command is expected to throw in the test environment. Only the command
            // line it logs is checked, including the double space after "install".
            Assert.ThrowsAny<Exception>(() => cmd.Execute(jcommPath, "install  -username:" + HostCmdExecuter.QuoteArgument(srvData.DomainUserName) + " -password:" + HostCmdExecuter.QuoteArgument(srvData.DomainUserPwd) + " --autostart", null));

            // Tree gives sorted relative paths, so an extra or missing file in the payload fails
            // this check.
            Assert.Equal(new[] { VariableName.DEC_NAME_S, "Fennotra.WebserverSetup.Shared.dll", "Fennotra.WebserverSetup.Shared.dll.config", "Uninstall.exe", "Uninstall.exe.config", "Update.exe", "Update.exe.config" }, TestHost.Tree(appDir));
            Assert.Equal("DOM\\svc", configuration.GetServiceDataConfig(dataCfg).DomainUserName);
            Assert.Equal(new[] { "OTHER=C:\\Other", "JCOMM=" + appDir }, File.ReadAllLines(appCfg));
            // Worked quoting: DOM\svc becomes "DOM\svc" because its backslash is not before a
            // quote. The password p w\ becomes "p w\\" because a backslash just before the closing
            // quote is doubled.
            Assert.Contains("Execute: " + jcommPath + " install  -username:\"DOM\\svc\" -password:\"p w\\\\\" --autostart", File.ReadAllText(log.LogFileName));
        }

        [Fact]
        public void CommandArguments_TakeBothSwitchForms_AndAMissingSwitchIsNull()
        {
            // The first element is the program name. Both "--name:value" and "/name:value" forms
            // are parsed, and a switch with no colon, such as /help, maps to an empty string.
            var args = Hosting.GetCommandArguments(new[] { "Setup.exe", "--dbserver:sql1", "/pvxpath:C:\\F\\GJCWIN", "/help" });

            Assert.Equal("sql1", args["dbserver"]);
            Assert.Equal("C:\\F\\GJCWIN", args["pvxpath"]);
            Assert.Equal(string.Empty, args["help"]);
            // An absent switch reads as null rather than throwing on lookup.
            Assert.Null(Hosting.GetCommandArguments(new[] { "Setup.exe", "--pvxpath:x" })["dbserver"]);
        }

        [Fact]
        public void IsFennotraDirectory_NeedsTheProgramInTheFolderOrItsParent()
        {
            var root = TestHost.NewDir();
            // Places the program file at the root and creates GJCWIN as a child folder, so the
            // child passes through its parent.
            TestHost.Write(root, VariableName.FENNOTRA_EXE, "GJCWIN/data.txt");
            var other = TestHost.NewDir();
            var validation = new UIValidation(Hosting, new Shared.Services.Log.Log(Hosting, Files, Path.Combine(other, "install.log")));

            Assert.True(validation.IsFennotraDirectory(Path.Combine(root, "GJCWIN")));
            Assert.False(validation.IsFennotraDirectory(other));
            // A folder that does not exist gives false rather than an exception.
            Assert.False(validation.IsFennotraDirectory(Path.Combine(other, "missing")));
        }

        [Fact]
        public void ConnectionStrings_CarryTheSqlLogin_OrUseWindowsAuthentication()
        {
            var configuration = NewConfiguration(null);

            // Parsing the result back through SqlConnectionStringBuilder compares fields, so key
            // order and spelling in the built string do not matter.
            var sql = new System.Data.SqlClient.SqlConnectionStringBuilder(configuration.BuildSqlAuthenticationConnectionString("db1", "FennotraConstructionDM", "sa", "secret"));
            var windows = new System.Data.SqlClient.SqlConnectionStringBuilder(configuration.BuildWindowsAuthenticationConnectionString("db1", "FennotraConstructionDM", "DOM\\svc", "pw"));

            Assert.Equal(new[] { "db1", "FennotraConstructionDM", "sa", "secret" }, new[] { sql.DataSource, sql.InitialCatalog, sql.UserID, sql.Password });
            Assert.False(sql.IntegratedSecurity);
            // With Windows authentication the given user name and password are not put in the
            // string: UserID is empty and IntegratedSecurity is set.
            Assert.Equal(new[] { "db1", "FennotraConstructionDM", "" }, new[] { windows.DataSource, windows.InitialCatalog, windows.UserID });
            Assert.True(windows.IntegratedSecurity);
        }

        [Fact]
        public void AccountCode_WithTheDatabaseUnreachable_IsLoggedAndThrown()
        {
            var dir = TestHost.NewDir();
            var log = new Shared.Services.Log.Log(Hosting, Files, Path.Combine(dir, "install.log"));
            // "localhost,1" is server-comma-port form for port 1, where no server is expected to
            // listen. The appended Connect Timeout=2 keeps the failure to about two seconds.
            var connectionString = NewConfiguration(log).BuildSqlAuthenticationConnectionString("localhost,1", "FennotraConstructionDM", "sa", "pw") + ";Connect Timeout=2";

            Assert.ThrowsAny<Exception>(() => new DataRepositoryService(new DataRepositoryHandler(new DBConnectionFactory(connectionString), new WSDataReaderHandlerUtility(), log), Hosting, log).GetAccountCode());
            // The failure must be written to the log as well as thrown.
            Assert.Contains("Database query failed", File.ReadAllText(log.LogFileName));
        }
    }
}
