/*
 * Declares the host calls the JComm code goes through instead of touching the machine directly.
 * IHostingSystem covers path and folder handling, file listing, the clock, hidden processes, the
 * event log and argument parsing. File reading and writing, folder access rights, command
 * execution, package moving and Windows services are split into smaller interfaces. Log takes its
 * time stamps from GetDateTimeNow and creates its folder through CreateDirectory, and Ct9Progress
 * drives a whole install through these interfaces.
 */
using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.IO;

namespace JComm.Shared.Services.Interfaces
{
    /// <summary>
    /// Paths, folders, processes and other host calls, kept behind one interface so the tools can
    /// be driven on a made folder.
    /// </summary>
    public interface IHostingSystem
    {
        string PathCombine(params string[] paths);
        string PathCombine(string path1, string path2);
        string GetDirectoryName(string path);
        string GetFileName(string path);
        bool DirectoryExists(string path);
        /// <summary>
        /// Spelled FileExist here but FileExists on IFileOperation, so a class implementing both
        /// needs both names.
        /// </summary>
        bool FileExist(string path);
        void CreateDirectory(string path);
        void DeleteDirectory(string path, bool recursive);
        string[] GetFiles(string path);
        string[] GetFiles(string path, string searchPattern, SearchOption searchOption);
        FileInfo[] GetFiles(DirectoryInfo directory);
        string[] GetDirectories(string path);
        string[] GetDirectories(string path, string searchPattern, SearchOption searchOption);
        DirectoryInfo GetDirectoryInformation(string path);
        string GetTempPath();
        DateTime GetDateTimeNow();
        void StartProcessHidden(string fileName, string arguments, string workingDirectory);
        bool RemoveProcessByFilePath(string filePath);
        void WriteToEventViewer(string logName, string source, Exception ex, string message);
        StringDictionary GetCommandArguments(string[] args);
    }

    public interface IFileOperation
    {
        bool FileExists(string path);
        string[] ReadAllLines(string path);
        bool FileDelete(string path);
        void FileCopy(string source, string destination, bool overwrite);
        void WriteToFile(string path, IEnumerable<string> lines);
    }

    public interface IDirectoryFileAccessService
    {
        bool GrantDirAccess(string directory, System.Security.AccessControl.FileSystemRights rights);
    }

    public interface IHostCmdExecuter
    {
        /// <summary>
        /// Ct9Progress passes its progress step as both started and finished and ignores the
        /// returned int.
        /// </summary>
        int Execute(string fileName, string arguments, string workingDirectory, Action started = null, Action finished = null);
    }

    public interface IHostApplicationService
    {
        void MoveDirectory(string source, string destination);
        /// <summary>
        /// Ct9Progress passes true for moveUpdaterFiles and discards failedPackageDir.
        /// </summary>
        bool MovePackagesFromTempToApplicationFolder(string tmpDir, string appDir, Action progress, out string failedPackageDir, bool moveUpdaterFiles);
    }

    public interface IWindowServiceHelper
    {
        bool IsServiceInstalled(string serviceName);
        bool StopService(string serviceName);
        bool StartService(string serviceName);
    }
}
