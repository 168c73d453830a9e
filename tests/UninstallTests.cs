/*
 * Runs the built Uninstall.exe as a separate process against install folders made by TestHost,
 * then checks the folder and the machine-wide Applications.cfg. A plain run leaves only
 * Uninstall.exe and removes its JCOMM line. With /clear_tmp and a staging folder it brings staged
 * package files in, removes files not on the REPOFILES list and deletes the staging folder. Log
 * files are left out of each tree comparison.
 */
using System.IO;
using System.Linq;
using JComm.Setup.Shared;
using Xunit;

namespace JComm.Tests
{
    public class UninstallTests
    {
        /// <summary>
        /// Builds expected paths with the same separator that Tree returns.
        /// </summary>
        static readonly char S = Path.DirectorySeparatorChar;

        [Fact]
        public void Uninstall_EmptiesTheInstallFolder_AndDropsItsApplicationsLine()
        {
            var dir = TestHost.NewInstallDir("bin/a.dll", "Packages/x/y.txt", "readme.txt", VariableName.APP_FILE_EXE);
            // The spaces around key and value still let the JCOMM line be recognised and removed,
            // while OTHER stays.
            TestHost.SetAppCfg("OTHER=/other", " JCOMM = " + dir + " ");

            TestHost.Run(Path.Combine(dir, "Uninstall.exe"), "");

            Assert.Equal(new[] { "Uninstall.exe" }, TestHost.Tree(dir).Where(f => !f.StartsWith("Logs")));
            Assert.Equal(new[] { "OTHER=/other" }, File.ReadAllLines(TestHost.AppCfg));
        }

        [Fact]
        public void Uninstall_WithoutApplicationsCfg_TakesItsOwnFolder()
        {
            var dir = TestHost.NewInstallDir("bin/a.dll", "readme.txt");
            // With no Applications.cfg, the uninstaller is expected to work on the folder it runs
            // from.
            TestHost.SetAppCfg(null);

            // Here /clear_tmp is given without a staging path, and the folder is still emptied.
            TestHost.Run(Path.Combine(dir, "Uninstall.exe"), "/clear_tmp");

            Assert.Equal(new[] { "Uninstall.exe" }, TestHost.Tree(dir).Where(f => !f.StartsWith("Logs")));
        }

        [Fact]
        public void ClearTmp_MovesStagedPackages_AndPrunesUnlistedFiles()
        {
            // Expected below: stale.txt, TMPREPOLIST and ELK/old.txt go, while Logs/keep.log,
            // DEC_NAME_S and REPOSITORY_LIST stay although REPOFILES does not list them.
            var dir = TestHost.NewInstallDir("bin/old.dll", "stale.txt", "Logs/keep.log", VariableName.DEC_NAME_S, VariableName.REPOSITORY_LIST, VariableName.TMPREPOLIST, "ELK/old.txt");
            // REPOFILES names what may stay, and is itself absent from the expected tree.
            File.WriteAllLines(Path.Combine(dir, VariableName.REPOFILES), new[] { "bin" + S + "new.dll", "app.txt", "Uninstall.exe", "Fennotra.WebserverSetup.Shared.dll" });
            var staging = TestHost.NewDir();
            // The JCOMM package's files land in the install folder, but site.pfx and key.txt are
            // not expected there. The ELK files do not appear in it, and Common goes to the shared
            // folder.
            TestHost.Write(staging, "Packages/JCOMM/bin/new.dll", "Packages/JCOMM/app.txt", "Packages/JCOMM/site.pfx", "Packages/JCOMM/key.txt",
                "Packages/ELK/ELK/new.txt", "Packages/ELK/elk.txt", "Packages/Common/common.txt", "JCOMM.jz");
            TestHost.SetAppCfg("JCOMM=" + dir);
            // Mono has no Program Files folder (""), so the shared Common folder lies under the working folder.
            var work = TestHost.NewDir();

            // The staging path is quoted so a path with spaces stays one argument.
            TestHost.Run(Path.Combine(dir, "Uninstall.exe"), "/clear_tmp \"" + staging + "\"", work);

            Assert.Equal(new[] { "Fennotra.WebserverSetup.Shared.dll", VariableName.DEC_NAME_S, VariableName.REPOSITORY_LIST, "Uninstall.exe", "app.txt", "bin" + S + "new.dll", "Logs" + S + "keep.log" }.OrderBy(f => f),
                TestHost.Tree(dir).Where(f => !f.EndsWith(".uninstall_clean.log")));
            Assert.False(Directory.Exists(staging));
            Assert.True(File.Exists(Path.Combine(work, "Fennotra Software Applications", "Common", "common.txt")));
        }

        [Fact]
        public void ClearTmp_WithoutStagingFolder_OnlyDropsTheTemporaryList()
        {
            var dir = TestHost.NewInstallDir("stale.txt", VariableName.TMPREPOLIST);
            TestHost.SetAppCfg("JCOMM=" + dir);

            // With a staging folder that does not exist, nothing is removed except TMPREPOLIST, so
            // stale.txt survives.
            TestHost.Run(Path.Combine(dir, "Uninstall.exe"), "/clear_tmp \"" + Path.Combine(dir, "missing") + "\"");

            Assert.True(File.Exists(Path.Combine(dir, "stale.txt")));
            Assert.False(File.Exists(Path.Combine(dir, VariableName.TMPREPOLIST)));
        }
    }
}
