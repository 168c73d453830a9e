/*
 * Helpers shared by the test classes: fresh temp folders, files whose content is their own
 * relative path, sorted folder listings, the machine-wide Applications.cfg, and starting the built
 * programs, under mono when the tests run on Mono. StartRepoServer launches RepoServer.exe on a
 * free loopback port and sets the process environment variable the repository services read. It
 * must therefore run before those services contact the server. The assembly attribute below turns
 * off parallel test runs, since tests share the one Applications.cfg path and the process
 * environment.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using JComm.Setup.Shared;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JComm.Tests
{
    /// <summary>
    /// Made folders, the Applications.cfg and the programs started as the README starts them.
    /// </summary>
    static class TestHost
    {
        /// <summary>
        /// The built Setup.exe, Uninstall.exe, RepoServer.exe, the decoder and the shared dll are
        /// all looked up in this folder.
        /// </summary>
        public static readonly string Bin = Path.GetDirectoryName(typeof(TestHost).Assembly.Location);
        /// <summary>
        /// This is the real CommonApplicationData location, so tests that set it change the
        /// machine's file.
        /// </summary>
        public static readonly string AppCfg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Fennotra Software", "Applications.cfg");

        public static string NewDir()
        {
            // The "N" format gives 32 hex digits without hyphens, so each call makes a distinct
            // folder. Nothing here deletes it afterwards.
            var dir = Path.Combine(Path.GetTempPath(), "jcomm-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static void Write(string root, params string[] relativeFiles)
        {
            foreach (var file in relativeFiles)
            {
                var path = Path.Combine(root, file);
                // Creates any parent folders first. A bare file name has the root itself as its
                // parent.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Each file's content is its own relative path, so a test can check, for example,
                // that set.txt contains "set.txt".
                File.WriteAllText(path, file);
            }
        }

        public static string[] Tree(string root)
        {
            // The +1 drops the separator after the root. Entries keep the platform separator, and
            // an empty folder gives an empty array.
            return Directory.GetFiles(root, "*", SearchOption.AllDirectories).Select(f => f.Substring(root.Length + 1)).OrderBy(f => f).ToArray();
        }

        public static void SetAppCfg(params string[] lines)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(AppCfg));
            // SetAppCfg(null) binds the params array itself to null, which deletes the file.
            // File.Delete does not throw if the file is already gone.
            if (lines == null) File.Delete(AppCfg);
            else File.WriteAllLines(AppCfg, lines);
        }

        public static Process Start(string exe, string args, string workingDir = null)
        {
            // On Mono, the program runs as "mono" with the quoted exe path put in front of the
            // arguments. Otherwise the exe is started directly.
            var info = new ProcessStartInfo(Type.GetType("Mono.Runtime") != null ? "mono" : exe, (Type.GetType("Mono.Runtime") != null ? "\"" + exe + "\" " : "") + args)
            {
                // Shell execution must be off for standard output to be redirected.
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = workingDir ?? Bin
            };
            return Process.Start(info);
        }

        public static string Run(string exe, string args, string workingDir = null)
        {
            using (var process = Start(exe, args, workingDir))
            {
                // Output is read to the end before waiting, so a child that fills the pipe buffer
                // cannot block both processes.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // A non-zero exit code fails the test, with the program's output as the message.
                Assert.True(process.ExitCode == 0, output);
                return output;
            }
        }

        /// <summary>
        /// The package server stand-in on a free port of 127.0.0.1, serving the folder; the
        /// services find it through the FennotraRepo variable.
        /// </summary>
        public static Process StartRepoServer(string folder)
        {
            // Port 0 makes the operating system pick a free port. The listener is stopped at once
            // so RepoServer.exe can bind that port.
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var server = Start(Path.Combine(Bin, "RepoServer.exe"), "\"" + folder + "\" " + port);
            // Blocks until the server prints its first line, which is taken as the sign it is
            // ready. The text itself is ignored.
            server.StandardOutput.ReadLine();
            // Services built with VariableName.ENV_VARIABLE read this process-wide value to find
            // the server.
            Environment.SetEnvironmentVariable(VariableName.ENV_VARIABLE, "http://127.0.0.1:" + port);
            return server;
        }

        /// <summary>
        /// A package: a 7z archive of the given files.
        /// </summary>
        public static void Pack(string archive, params string[] files)
        {
            var content = NewDir();
            Write(content, files);
            Directory.CreateDirectory(Path.GetDirectoryName(archive));
            // "a archive ." adds the content folder's files with paths relative to it. Output is
            // drained so the process can finish.
            using (var process = Process.Start(new ProcessStartInfo("7z", "a \"" + archive + "\" .") { WorkingDirectory = content, UseShellExecute = false, RedirectStandardOutput = true }))
            {
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
            }
        }

        /// <summary>
        /// An install folder with Uninstall.exe copied in.
        /// </summary>
        public static string NewInstallDir(params string[] files)
        {
            var dir = NewDir();
            // Uninstall.exe and the shared dll it sits beside are copied in, so the uninstaller
            // can run from inside the folder.
            File.Copy(Path.Combine(Bin, "Uninstall.exe"), Path.Combine(dir, "Uninstall.exe"));
            File.Copy(Path.Combine(Bin, "Fennotra.WebserverSetup.Shared.dll"), Path.Combine(dir, "Fennotra.WebserverSetup.Shared.dll"));
            Write(dir, files);
            return dir;
        }
    }
}
