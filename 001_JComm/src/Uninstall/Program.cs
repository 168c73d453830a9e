/*
 * A command-line tool with two modes that share one start-up step. That step reads the key=value
 * application list under the common application data folder to find the install folder, or uses
 * the running executable's folder when the list is absent. With /clear_tmp and a folder argument,
 * it finishes an update: it moves package folders and files into place, deletes the temporary
 * folder, prunes files not listed in REPOFILES and restarts the updater when needed. Any other
 * arguments uninstall the service, empty the folder, remove the registry entries and rewrite the
 * list. The static fields hold services that Main must set before the helpers use them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using JComm.Setup.Shared;
using JComm.Shared.Services;
using JComm.Shared.Services.Interfaces;
using JComm.Shared.Services.Log;
using JComm.Shared.Utilities;
using Fennotra.WebserverSetup.Shared.Services;

namespace Uninstall
{
    class Program
    {
        private static IHostingSystem _hostingSystem;
        private static IFileOperation _fileOperation;
        private static IDirectoryFileAccessService _directoryFileAccessService;
        /// <summary>
        /// Each mode assigns this when it builds its log file; in uninstall mode,
        /// UninstallWinService does it. RemoveProcess writes to it without a null check, so it must
        /// be set before RemoveProcess is called.
        /// </summary>
        private static ILog _log;
        private static IHostApplicationService _hostApplicationService;
        private static IHostCmdExecuter _cmdExecuter;
        static void Main(string[] args)
        {
            _hostingSystem = new HostingSystem();
            _fileOperation = new FileOperation();
            var appDirs = new Dictionary<string, string>();
            var fennotraDir = string.Empty;

            var applicationCfgDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var applicationscfg = _hostingSystem.PathCombine(new[] { applicationCfgDir, VariableName.APPLICATIONCFGPATH });
            Console.WriteLine("applicationsCfg: " + applicationscfg);
            if (_fileOperation.FileExists(applicationscfg))
            {
                var lines = _fileOperation.ReadAllLines(applicationscfg);
                foreach (var line in lines)
                {
                    // Splits at the first '=' only, so a value may itself contain '='. Lines
                    // without '=' are skipped, both sides are trimmed, and a repeated key keeps
                    // its last value.
                    var arr = line.Split(new[] { '=' }, 2);
                    if (arr.Length > 1)
                    {
                        appDirs[arr[0].Trim()] = arr[1].Trim();
                    }
                }
                // If the list exists but has no APPLICATION entry, fennotraDir stays empty. Clear
                // mode then does nothing, and uninstall mode skips all folder cleanup.
                if (appDirs.ContainsKey(VariableName.APPLICATION))
                {
                    fennotraDir = appDirs[VariableName.APPLICATION];
                }
            }
            // Backup normal environment uninstall
            else
            {
                // Without the application list, the install folder is taken to be the folder that
                // holds the running executable.
                fennotraDir = _hostingSystem.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            }

            // Both the flag and a folder argument are required. /clear_tmp on its own falls
            // through to the uninstall branch.
            if (args != null && args.Length > 1 && args[0] == "/clear_tmp")
            {
                // normal environment uninstall /clear_tmp "1-folder path" '2-Clearing OLD files after upgrading.

                var logDir = _hostingSystem.PathCombine(new[] { fennotraDir, "Logs" });
                // The log file name starts with today's date in yyyyMMdd form, so runs on the same
                // day get the same file name under Logs.
                string logFile = _hostingSystem.PathCombine(new string[] { logDir, DateTime.Now.Date.ToString("yyyyMMdd") + ".uninstall_clean.log" });
                _log = new Log(_hostingSystem, _fileOperation, logFile);

                _directoryFileAccessService = new DirectoryFileAccessService(_hostingSystem, _log);
                _cmdExecuter = new HostCmdExecuter(_log);
                var jsonSerializer = new JsonSerializer();
                _hostApplicationService = new HostApplicationService(_log, _hostingSystem, _directoryFileAccessService, _fileOperation, jsonSerializer, _cmdExecuter);

                // The REPOFILES cleanup below keeps this shortcut name even when the list does not
                // name it.
                var fennotraAppLnk = "JCOMM.lnk";
                Console.WriteLine("fennotraAppLnk: " + fennotraAppLnk);

                if (!string.IsNullOrEmpty(fennotraDir))
                {
                    var tmprepoListFile = _hostingSystem.PathCombine(new[] { fennotraDir, VariableName.TMPREPOLIST });

                    // Grants read access on the install folder, then creates the log folder if
                    // needed and grants full control on it, all before any file is moved.
                    _directoryFileAccessService.GrantDirAccess(fennotraDir, FileSystemRights.ReadAndExecute);

                    if (!_hostingSystem.DirectoryExists(logDir))
                    {
                        _hostingSystem.CreateDirectory(logDir);
                    }
                    _directoryFileAccessService.GrantDirAccess(logDir, FileSystemRights.FullControl);
                    _log.Write(string.Format("GrantDirAccess: {0}", FileSystemRights.FullControl));

                    var oldFilesFolder = args[1];

                    // With a missing or empty folder argument nothing is moved. Only the temporary
                    // repository list is removed, in the else branch at the end.
                    if (!string.IsNullOrEmpty(oldFilesFolder) && _hostingSystem.DirectoryExists(oldFilesFolder))
                    {
                        // True when any file in the folder has UTILS in its path, in any case, and
                        // the third argument is not /restart. A run started with /restart
                        // therefore never takes the updater path.
                        var isUpdaterExistedInTemp = _hostingSystem.GetFiles(oldFilesFolder).Any(t => t.ToUpper().Contains("UTILS")) && (args.Length <= 2 || args[2] != "/restart"); //check the folder that contains files copied during updating
                        if (isUpdaterExistedInTemp)
                        {
                            _log.Write("Updater will be restarted");

                            Thread.Sleep(30000); // 30 s

                            // On the updater path, the Utils line of the current repository list
                            // is carried into the temporary list, which replaces the current one.
                            // The running Update.exe is then stopped; it is relaunched with
                            // /restart at the end.
                            UpdateRepoFile(_hostingSystem.PathCombine(new[] { fennotraDir, VariableName.REPOSITORY_LIST }), tmprepoListFile);

                            RemoveProcess(_hostingSystem.PathCombine(new[] { fennotraDir, "Update.exe" }));
                        }
                        else
                        {
                            //Wait 4 seconds
                            Thread.Sleep(4096);
                        }

                        // Copy temp repo files to Fennotra folder 
                        if (_hostingSystem.DirectoryExists(_hostingSystem.PathCombine(new[] { oldFilesFolder, VariableName.PACKAGE_FOLDER })))
                        {
                            // Each subfolder of Packages is one repository. Its subfolders replace
                            // folders of the same name at the destination, and its loose files are
                            // copied over files there.
                            foreach (var repo in _hostingSystem.GetDirectories(oldFilesFolder + "\\" + VariableName.PACKAGE_FOLDER))
                            {
                                _log.Write("Package: " + repo);
                                var destOtherDir = fennotraDir;
                                // The Common package goes to a Common folder under Program Files,
                                // which also gets read access. Every other package goes into the
                                // install folder.
                                if (repo.EndsWith(_hostingSystem.PathCombine(new[] { VariableName.PACKAGE_FOLDER, "Common" })))
                                {
                                    destOtherDir = _hostingSystem.PathCombine(new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Fennotra Software Applications\\Common" });
                                    _directoryFileAccessService.GrantDirAccess(destOtherDir, FileSystemRights.ReadAndExecute);
                                }

                                foreach (var tempDir in _hostingSystem.GetDirectories(repo))
                                {
                                    // The destination keeps the package subfolder's own name. For
                                    // example, Packages\X\bin in the temporary folder goes to bin
                                    // in the install folder.
                                    var destDir = _hostingSystem.PathCombine(new[] { destOtherDir, _hostingSystem.GetFileName(tempDir) });
                                    try
                                    {
                                        // The existing destination is deleted before the ELK
                                        // check. For a package whose path contains ELK, the
                                        // matching installed folder is therefore removed and
                                        // nothing replaces it.
                                        if (_hostingSystem.DirectoryExists(destDir))
                                            _hostingSystem.DeleteDirectory(destDir, true);

                                        if (repo.Contains("ELK"))
                                            continue;

                                        // Creates the parent of destDir so the move has somewhere
                                        // to land; destDir itself was removed just above.
                                        _hostingSystem.CreateDirectory(_hostingSystem.GetDirectoryName(destDir));
                                        _hostApplicationService.MoveDirectory(tempDir, destDir);
                                        _log.Write("Folder: " + tempDir + " has been moved to " + destDir);
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failed folder move is only logged, and the loop goes
                                        // on with the next folder.
                                        _log.Write("Error to move folder: " + tempDir + " to " + destDir + ". Error: " + ex.Message);
                                    }
                                }

                                var files = _hostingSystem.GetFiles(repo);
                                foreach (var file in files)
                                {
                                    // ELK package files are deleted rather than copied. So is any
                                    // file, in any package, whose name ends with an SslUpdateFiles
                                    // suffix.
                                    if (repo.Contains("ELK"))
                                    {
                                        _fileOperation.FileDelete(file);
                                        continue;
                                    }
                                    if (VariableName.SslUpdateFiles.Any(t => file.EndsWith(t)))
                                    {
                                        _fileOperation.FileDelete(file);
                                        continue;
                                    }
                                    var destFileName = _hostingSystem.GetFileName(file);
                                    var destFile = _hostingSystem.PathCombine(new[] { destOtherDir, destFileName });

                                    try
                                    {
                                        _log.Write("Temp file is " + file);
                                        // Copy with overwrite, then delete. If the copy fails, the
                                        // temporary file stays where it is until the whole
                                        // temporary folder is removed below.
                                        _fileOperation.FileCopy(file, destFile, true);
                                        _fileOperation.FileDelete(file);
                                        _log.Write("File: " + file + " has been moved to " + destFile);
                                    }
                                    catch (Exception ex)
                                    {
                                        _log.Write("Error moving " + file + " to " + destFile + " : " + ex.Message);
                                    }
                                }
                            }
                        }

                        // Final Housekeeping
                        try
                        {
                            // Remove temporary folder
                            if (_hostingSystem.DirectoryExists(oldFilesFolder))
                                _hostingSystem.DeleteDirectory(oldFilesFolder, true);
                        }
                        catch (Exception ex)
                        {
                            if (_log != null && !string.IsNullOrEmpty(_log.LogFileName))
                                _log.Write("Uninstall.exe/temp-clean is failed. Error: " + ex.Message);
                        }

                        try
                        {
                            // Pruning happens only when the REPOFILES list exists. If it does,
                            // every file under the install folder that is not in the list or among
                            // the three added names is deleted, except files under Logs.
                            var clientFilesFile = _hostingSystem.PathCombine(new[] { fennotraDir, VariableName.REPOFILES });
                            if (_fileOperation.FileExists(clientFilesFile))
                            {
                                var allowExists = _fileOperation.ReadAllLines(clientFilesFile).ToList();
                                allowExists.AddRange(new[] { VariableName.DEC_NAME_S, VariableName.REPOSITORY_LIST, fennotraAppLnk });
                                var deleteFiles = new List<string>();
                                // Full paths of every file under the install folder, subfolders
                                // included.
                                var repofiles = _hostingSystem.GetFiles(fennotraDir, "*.*", System.IO.SearchOption.AllDirectories);
                                // This assumes fennotraDir has no trailing separator. For example,
                                // with "C:\App" and the file "C:\App\bin\x.dll", the length is 6 +
                                // 1 = 7 and cutFile is "bin\x.dll".
                                var topFolderLength = fennotraDir.Length + 1;
                                foreach (var file in repofiles)
                                {
                                    var cutFile = file.Substring(topFolderLength);
                                    // The top-level Logs folder is skipped, which keeps the log
                                    // file this run is writing.
                                    if (cutFile.StartsWith("Logs" + System.IO.Path.DirectorySeparatorChar))
                                        continue;
                                    // List.Contains is an exact, case-sensitive match, so a listed
                                    // entry must have the same spelling and separators as the
                                    // relative path.
                                    if (!allowExists.Contains(cutFile))
                                        deleteFiles.Add(file);
                                }
                                foreach (var file in deleteFiles)
                                {
                                    try
                                    {
                                        _fileOperation.FileDelete(_hostingSystem.PathCombine(new[] { fennotraDir, file }));
                                    }
                                    catch (Exception ex)
                                    {
                                        _log?.Write("Uninstall.exe/temp-clean is failed. Error", ex);
                                    }
                                }
                            }

                            // The temporary repository list is removed whether or not REPOFILES
                            // existed.
                            if (_fileOperation.FileExists(tmprepoListFile))
                                _fileOperation.FileDelete(tmprepoListFile);
                            if (isUpdaterExistedInTemp && !string.IsNullOrEmpty(fennotraDir))
                            {
                                _log?.Write("Auto Updater is restarted");
                                var destFile = _hostingSystem.PathCombine(new[] { fennotraDir, "update.exe" });
                                // Only on the updater path is the updater relaunched, hidden, with
                                // /restart as its argument and the install folder as its working
                                // directory.
                                _hostingSystem.StartProcessHidden(destFile, "/restart", fennotraDir);
                            }
                        }
                        catch (Exception ex)
                        {
                            if (_log != null && !string.IsNullOrEmpty(_log.LogFileName))
                                _log.Write("Uninstall.exe/temp-clean is failed. Error: " + ex.Message);
                        }
                    }
                    else if (_fileOperation.FileExists(tmprepoListFile))
                    {
                        _fileOperation.FileDelete(tmprepoListFile);
                    }
                }
            }
            else
            {
                // JCOMM windows service UnInstall
                UninstallWinService(_hostingSystem.PathCombine(new[] { fennotraDir, VariableName.APP_FILE_EXE }));
                // Pauses about one second between unregistering the service and deleting the
                // install folder's contents.
                Thread.Sleep(1024);

                // Skipped when the install folder is empty or missing; the registry cleanup and
                // the rewrite of the application list below still run.
                if (!string.IsNullOrEmpty(fennotraDir) && _hostingSystem.DirectoryExists(fennotraDir))
                {
                    // Subfolders are deleted first, each recursively. One that cannot be deleted
                    // is logged, and the rest are still tried.
                    foreach (var dir in _hostingSystem.GetDirectories(fennotraDir))
                    {
                        try
                        {
                            _hostingSystem.DeleteDirectory(dir, true);
                        }
                        catch (Exception ex)
                        {
                            // UninstallWinService set _log just above, so these warnings go to
                            // that day's uninstall log.
                            _log?.Write("Warning Uninstall.exe", ex);
                        }
                    }
                    foreach (var file in _hostingSystem.GetFiles(fennotraDir))
                    {
                        try
                        {
                            // Every top-level file except Uninstall.exe is deleted here;
                            // Uninstall.exe is left for the delayed cmd.exe step below.
                            if (!file.EndsWith(System.IO.Path.DirectorySeparatorChar + "Uninstall.exe"))
                                _fileOperation.FileDelete(file);
                        }
                        catch (Exception ex)
                        {
                            _log?.Write("Warning Uninstall.exe", ex);
                        }
                    }
                    // Uninstall in Application.cfg file
                    if (appDirs.ContainsKey(VariableName.APPLICATION))
                        appDirs.Remove(VariableName.APPLICATION);

                    // Delay deleting uninstall.exe; where cmd.exe or the short name cannot be had, the
                    // warning is logged and the rest of the uninstall goes on.
                    try
                    {
                        // Use short name because of space/blank chars
                        string longPath = _hostingSystem.PathCombine(new[] { fennotraDir, "Uninstall.exe" });
                        // If no short name can be obtained, the long path is used; it is quoted either way.
                        string shortPath = GetShortPathName(longPath);

                        // ping sends four echoes to the loopback address, a delay of about three
                        // seconds, which gives this process time to exit before del removes the
                        // file. /q suppresses prompts, and /s also matches the name in subfolders.
                        var arguments = string.Format("/c \"ping 127.0.0.1 -n 4 > nul & del /s /q \"{0}\"\"", shortPath);
                        // Runs hidden with the desktop as working directory, which keeps the
                        // install folder out of the cmd process's working directory.
                        _hostingSystem.StartProcessHidden("cmd.exe", arguments, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
                    }
                    catch (Exception ex)
                    {
                        _log?.Write("Warning Uninstall.exe", ex);
                    }
                }

                // Remove from control panel
                var updateUninstall = new UpdateUninstall(VariableName.DISPLAY_NAME, fennotraDir);
                // Deletes every uninstall registry entry whose DisplayName equals DISPLAY_NAME,
                // under both the current user and the local machine.
                updateUninstall.DeleteAllUninstalls();

                // Update Applications.cfg
                List<string> lines =
                    appDirs.Select(p => p.Key + "=" + p.Value).OrderBy(p => p).ToList();
                // Lines are sorted by the whole key=value text. When the list file did not exist,
                // appDirs is empty, so an empty list is written to that path.
                _fileOperation.WriteToFile(applicationscfg, lines);
            }
        }

        /// <summary>
        /// Replaces the repository list with the temporary one when both exist, keeping the current
        /// Utils line: the current list's first Utils line overwrites the first Utils line in the
        /// temporary lines. For example, current [X, Utils.jz a] and temporary [Utils.jz b, Y] give
        /// [Utils.jz a, Y]. If either file lacks a Utils line, nothing changes. When only the
        /// current list exists, its lines starting with the APPLICATION value are dropped instead.
        /// </summary>
        private static void UpdateRepoFile(string repoListFile, string tmprepoListFile)
        {
            if (_fileOperation.FileExists(repoListFile) && _fileOperation.FileExists(tmprepoListFile))
            {
                var repoTxt = _fileOperation.ReadAllLines(repoListFile).FirstOrDefault(t => t.ToUpper().StartsWith(VariableName.UTILS_SEARCH_FILTER.ToUpper()));

                var tmpRepoLines = _fileOperation.ReadAllLines(tmprepoListFile).ToList();
                var repoLines = _fileOperation.ReadAllLines(repoListFile).ToList();

                // This prefix test is case-insensitive, unlike the case-sensitive APPLICATION
                // filter in the else branch.
                var utilsRowIndex = repoLines.FindIndex(a => a.ToUpper().StartsWith(VariableName.UTILS_SEARCH_FILTER.ToUpper()));
                var tmputilsRowIndex = tmpRepoLines.FindIndex(a => a.ToUpper().StartsWith(VariableName.UTILS_SEARCH_FILTER.ToUpper()));

                if (utilsRowIndex > -1 && tmputilsRowIndex > -1 && !string.IsNullOrEmpty(repoTxt))
                {
                    tmpRepoLines[tmputilsRowIndex] = repoTxt;
                    if (_fileOperation.FileExists(repoListFile))
                        _fileOperation.FileDelete(repoListFile);
                    _fileOperation.WriteToFile(repoListFile, tmpRepoLines);
                }
            }
            else if (_fileOperation.FileExists(repoListFile))
            {
                // StartsWith here is case-sensitive, so a line is dropped only when it starts with
                // the APPLICATION text exactly as written.
                var lines = _fileOperation.ReadAllLines(repoListFile).Where(t => !t.StartsWith(VariableName.APPLICATION));
                _fileOperation.FileDelete(repoListFile);
                _fileOperation.WriteToFile(repoListFile, lines.ToList());
            }
        }

        /// <summary>
        /// Derives the install folder from the service executable's path and opens that day's
        /// uninstall log there as the shared _log. It then stops the configured service and runs
        /// the executable with the uninstall argument from that folder. Each step catches its own
        /// failure and writes it to the Windows event log, so the uninstall step still runs when
        /// stopping fails.
        /// </summary>
        public static void UninstallWinService(string exeFile)
        {
            var fennotraDir = _hostingSystem.GetDirectoryName(exeFile);

            var logDir = _hostingSystem.PathCombine(new[] { fennotraDir, "Logs" });
            string logFile = _hostingSystem.PathCombine(new string[] { logDir, DateTime.Now.Date.ToString("yyyyMMdd") + ".uninstall.log" });
            _log = new Log(_hostingSystem, _fileOperation, logFile);

            // Stop service
            try
            {
                var windowServiceService = new WindowServiceHelper(_log, new HostCmdExecuter(_log));
                // The service name comes from the application settings, not from exeFile.
                // StopService treats a name that is not installed as already stopped.
                windowServiceService.StopService(JComm.Setup.Shared.Properties.Settings.Default.JCOMMServiceName);
            }
            catch (Exception ex)
            {
                _hostingSystem.WriteToEventViewer(VariableName.EVENT_VIEWER_LOG_NAME, VariableName.EVENT_VIEWER_SOURCE, ex, "stop " + JComm.Setup.Shared.Properties.Settings.Default.JCOMMServiceName);
            }
            // Uninstall
            try
            {
                _cmdExecuter = new HostCmdExecuter(_log);
                // Runs the service executable itself with the uninstall argument, using the
                // install folder as its working directory.
                _cmdExecuter.Execute(exeFile, "uninstall",
                        fennotraDir);
            }
            catch (Exception ex)
            {
                _hostingSystem.WriteToEventViewer(VariableName.EVENT_VIEWER_LOG_NAME, VariableName.EVENT_VIEWER_SOURCE, ex, "uninstall " + JComm.Setup.Shared.Properties.Settings.Default.JCOMMServiceName);
            }
        }

        /// <summary>
        /// Returns the short (8.3) form of a path through the kernel32 call, or longPath unchanged
        /// when the call returns 0 on failure. The buffer holds longPath.Length + 1 characters,
        /// room for a short path plus its terminator.
        /// </summary>
        public static string GetShortPathName(string longPath)
        {
            var shortPathBuilder = new StringBuilder(longPath.Length + 1);
            if (GetShortPathName(longPath, shortPathBuilder, shortPathBuilder.Capacity) == 0)
                return longPath;
            return shortPathBuilder.ToString();
        }

        /// <summary>
        /// Logs the result of RemoveProcessByFilePath for the given executable path. Any exception
        /// is logged instead of thrown, which needs _log to be set first.
        /// </summary>
        private static void RemoveProcess(string destFile)
        {
            try
            {
                // close the same process
                _log.Write("Remove Process Path:" + destFile + " => " + _hostingSystem.RemoveProcessByFilePath(destFile));
            }
            catch (Exception ex)
            {
                _log.Write(string.Format("Error to Remove process: {0} => {1}", destFile, ex));
            }
        }

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        static extern bool SendNotifyMessage(IntPtr hWnd, uint Msg, UIntPtr wParam, string lParam);

        /// <summary>
        /// Win32 GetShortPathName returns the number of characters written, the required size when
        /// the buffer is too small, or 0 on failure.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        static extern int GetShortPathName([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPTStr)] string path, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPTStr)] System.Text.StringBuilder shortPath, int shortPathLength);
    }
}
