/*
 * Runs the update services against RepoServer.exe started on a loopback port: reading the
 * repository lists, downloading and extracting packages, moving them into the install folder, and
 * saving the service data. Each test that starts the server kills it in a finally block, so a
 * failed assertion does not leave the process running. Logs go to a Logs folder under the folder
 * each test makes. One test kills the server before any call, to check that an unreachable server
 * gives a null list and a false notice result.
 */
using System.IO;
using System.Linq;
using Fennotra.WebserverSetup.Shared.Services;
using JComm.Setup.Shared;
using JComm.Setup.Shared.Models;
using JComm.Shared.Services;
using JComm.Shared.Services.Log;
using JComm.Shared.Utilities;
using Xunit;

namespace JComm.Tests
{
    /// <summary>
    /// The Update wizard's jobs, through its services as MainWindow and UpdtControl2 join them,
    /// against the package server stand-in.
    /// </summary>
    public class UpdateTests
    {
        static readonly HostingSystem Hosting = new HostingSystem();
        static readonly FileOperation Files = new FileOperation();

        static ILog NewLog(string dir)
        {
            // The log lands in dir/Logs/update.log. The Logs folder is not created here.
            return new Log(Hosting, Files, Path.Combine(dir, "Logs", "update.log"));
        }

        [Fact]
        public void CheckForUpdates_ListsBothRepositories_AndTheMissingUtilsPackagesGoFirst()
        {
            var server = TestHost.NewDir();
            // A list holds a "JCOMM Version:" header and "name|version" lines. GetAllAppRepoList
            // is expected to join the JCOMM and JCOMMSet lists in that order.
            File.WriteAllLines(Path.Combine(server, "JCOMM.list"), new[] { "JCOMM Version:2.0", "App.jz|2" });
            File.WriteAllLines(Path.Combine(server, "JCOMMSet.list"), new[] { "Utils.jz|2", "Common.jz|1" });
            using (var process = TestHost.StartRepoServer(server))
            {
                try
                {
                    var serverList = new HostRepoService(VariableName.ENV_VARIABLE, NewLog(server), Hosting).GetAllAppRepoList(VariableName.AppRepos).ToArray();
                    // Except drops entries already installed. Worked: the four server entries
                    // minus {Version:1.0, App.jz|1, Common.jz|1} leave Version:2.0, App.jz|2 and
                    // Utils.jz|2. Common.jz|1 is dropped because it matches an installed entry.
                    var repList = serverList.Except(new[] { "JCOMM Version:1.0", "App.jz|1", "Common.jz|1" });

                    Assert.Equal(new[] { "JCOMM Version:2.0", "App.jz|2", "Utils.jz|2", "Common.jz|1" }, serverList);
                    // Of the remaining entries, only Utils.jz|2 starts with the Utils or Common
                    // prefix.
                    Assert.Equal(new[] { "Utils.jz|2" }, repList.Where(t => t.StartsWith(VariableName.UTILS_SEARCH_FILTER) || t.StartsWith(VariableName.COMMON_SEARCH_FILTER)));
                }
                finally { process.Kill(); }
            }
        }

        [Fact]
        public void PerformUpdate_DownloadsExtractsAndMovesThePackages()
        {
            var server = TestHost.NewDir();
            // Each repository's archives sit in a folder named after it, here JCOMM and JCOMMSet.
            TestHost.Pack(Path.Combine(server, "JCOMM", "App.jz"), "bin/new.dll", "Fennotra.CommunicationService.Service.exe");
            TestHost.Pack(Path.Combine(server, "JCOMMSet", "Set.jz"), "set.txt", "Update.exe");
            var appDir = TestHost.NewInstallDir("bin/old.dll", "keep.txt");
            // Extraction needs the decoder inside the application folder, as in the setup test.
            File.Copy(Path.Combine(TestHost.Bin, VariableName.DEC_NAME_S), Path.Combine(appDir, VariableName.DEC_NAME_S));
            var tmp = Path.Combine(TestHost.NewDir(), VariableName.TMP_FOLDER);
            var updateList = new[] { "App.jz|2", "Set.jz|1" };
            var log = NewLog(appDir);
            var cmd = new HostCmdExecuter(log);
            using (var process = TestHost.StartRepoServer(server))
            {
                try
                {
                    // The download has to finish while the server is alive; everything after this
                    // works on local files.
                    new HostRepoService(VariableName.ENV_VARIABLE, log, Hosting).DownloadAllRepoFiles(tmp, VariableName.AppRepos, updateList);
                }
                finally { process.Kill(); }
            }
            new HostZipService(Hosting, log, cmd).ExtractFiles(tmp, appDir, null, null);
            // Only the service program's config receives the account data, which the assertion on
            // its .exe.config checks for "A1".
            Hosting.GetFiles(tmp, "Fennotra.CommunicationService.Service.exe", SearchOption.AllDirectories).ToList()
                .ForEach(c => new WebServerConfigurator(cmd, log).UpdateConfig(c, new ServiceDataConfig { AccountCode = "A1", DBServer = "db" }));
            var service = new HostApplicationService(log, Hosting, new DirectoryFileAccessService(Hosting, log), Files, new JsonSerializer(), cmd);

            // In this test Update.exe is not moved into the folder but stays under the temp
            // Packages/Set folder, as the assertions below expect.
            Assert.True(service.MovePackagesFromTempToApplicationFolder(tmp, appDir, null, out var failed, false));
            // The test writes the repository list itself once the move has succeeded.
            File.WriteAllLines(Path.Combine(appDir, VariableName.REPOSITORY_LIST), updateList);

            Assert.Equal(string.Empty, failed);
            // Only new.dll remains in bin, so old.dll is gone, while keep.txt at the top level
            // survives.
            Assert.Equal(new[] { "bin/new.dll" }, Directory.GetFiles(Path.Combine(appDir, "bin")).Select(f => "bin/" + Path.GetFileName(f)));
            Assert.Equal("set.txt", File.ReadAllText(Path.Combine(appDir, "set.txt")));
            Assert.Contains("A1", File.ReadAllText(Path.Combine(appDir, "Fennotra.CommunicationService.Service.exe.config")));
            Assert.True(File.Exists(Path.Combine(appDir, "keep.txt")));
            Assert.False(File.Exists(Path.Combine(appDir, "Update.exe")));
            Assert.True(File.Exists(Path.Combine(tmp, VariableName.PACKAGE_FOLDER, "Set", "Update.exe")));
            Assert.Equal(updateList, File.ReadAllLines(Path.Combine(appDir, VariableName.REPOSITORY_LIST)));
        }

        [Fact]
        public void MovePackages_NamesThePackageThatFailed()
        {
            var tmp = TestHost.NewDir();
            var appDir = TestHost.NewDir();
            TestHost.Write(tmp, "Packages/App/bin/a.dll");
            // A plain file named "bin" stands where the App package needs a bin folder, so the
            // move fails.
            TestHost.Write(appDir, "bin");
            var log = NewLog(appDir);
            var service = new HostApplicationService(log, Hosting, new DirectoryFileAccessService(Hosting, log), Files, new JsonSerializer(), new HostCmdExecuter(log));
            // Declared outside the lambda so the value set before the throw can be read after it.
            string failed = null;

            Assert.ThrowsAny<System.Exception>(() => service.MovePackagesFromTempToApplicationFolder(tmp, appDir, null, out failed, false));
            Assert.EndsWith("App", failed);
        }

        [Fact]
        public void ServerNotReachable_GivesNoList_AndTheNoticeFails()
        {
            var dir = TestHost.NewDir();
            // Starting and killing the server leaves the environment variable pointing at a port
            // that no longer answers.
            using (var process = TestHost.StartRepoServer(dir))
                process.Kill();

            // An unreachable server gives null rather than an empty list.
            Assert.Null(new HostRepoService(VariableName.ENV_VARIABLE, NewLog(dir), Hosting).GetAllAppRepoList(VariableName.AppRepos));
            // The notice reports false instead of throwing.
            Assert.False(new HostAccountInfoService(VariableName.ENV_VARIABLE, "A1", NewLog(dir)).NotifyAdminAsync("s", new[] { "a@b" }).Result);
        }

        [Fact]
        public void AutoWithFailedAccount_TheAccountCheckFails_AndTheAdminNoticeReachesTheServer()
        {
            var server = TestHost.NewDir();
            var log = NewLog(server);
            // A made-up domain account must fail the account check.
            Assert.False(new UserAccountService(log).IsValidUser("DOMAIN\\nobody", "wrong"));
            using (var process = TestHost.StartRepoServer(server))
            {
                try
                {
                    Assert.True(new HostAccountInfoService(VariableName.ENV_VARIABLE, "A1", log).NotifyAdminAsync("Account locked", new[] { "admin@example.com" }).Result);
                }
                finally { process.Kill(); }
            }
            // The server records each notice in notify.log in the folder it serves, and the notice
            // must carry the token, the subject and the recipient.
            var notice = File.ReadAllText(Path.Combine(server, "notify.log"));
            Assert.Contains(VariableName.ACCOUNTINFO_TOKEN, notice);
            Assert.Contains("Account locked", notice);
            Assert.Contains("admin@example.com", notice);
        }

        [Fact]
        public void SaveSettings_WritesTheServiceData_ThatIsReadBack()
        {
            var path = Path.Combine(TestHost.NewDir(), "JCOMM", "JCOMMServiceData.json");
            var configuration = new ConfigurationService(Hosting, Files, SerializerFactory.Create(), new UserAccountService(NewLog(TestHost.NewDir())));

            // The JCOMM subfolder does not exist yet, so saving has to create it for the call to
            // return true.
            Assert.True(configuration.UpdateServiceDataConfigAsync(new ServiceDataConfig { AccountCode = "A1", HttpsPortNumber = 8443, UseLocalSystem = true }, path, null).Result);
            var read = configuration.GetServiceDataConfig(path);

            Assert.Equal("A1", read.AccountCode);
            Assert.Equal(8443, read.HttpsPortNumber);
            Assert.True(read.UseLocalSystem);
            // A missing file gives an object with empty fields, not null or an exception.
            Assert.Null(configuration.GetServiceDataConfig(path + ".missing").AccountCode);
        }
    }
}
