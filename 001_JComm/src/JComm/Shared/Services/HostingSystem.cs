using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using JComm.Shared.Services.Interfaces;

namespace JComm.Shared.Services
{
    /// <summary>
    /// The host calls of the tools. Paths are written with '\' throughout the code; where the
    /// platform separator is another, Native turns them into that separator.
    /// </summary>
    public class HostingSystem : IHostingSystem
    {
        internal static string Native(string path)
        {
            return path == null || Path.DirectorySeparatorChar == '\\' ? path : path.Replace('\\', Path.DirectorySeparatorChar);
        }

        public string PathCombine(params string[] paths)
        {
            return Path.Combine(paths.Select(Native).ToArray());
        }

        public string PathCombine(string path1, string path2)
        {
            return PathCombine(new[] { path1, path2 });
        }

        public string GetDirectoryName(string path) => Path.GetDirectoryName(Native(path));

        public string GetFileName(string path) => Path.GetFileName(Native(path));

        public bool DirectoryExists(string path) => Directory.Exists(Native(path));

        public bool FileExist(string path) => File.Exists(Native(path));

        public void CreateDirectory(string path) => Directory.CreateDirectory(Native(path));

        public void DeleteDirectory(string path, bool recursive) => Directory.Delete(Native(path), recursive);

        public string[] GetFiles(string path) => Directory.GetFiles(Native(path));

        public string[] GetFiles(string path, string searchPattern, SearchOption searchOption) => Directory.GetFiles(Native(path), searchPattern, searchOption);

        public FileInfo[] GetFiles(DirectoryInfo directory) => directory.GetFiles();

        public string[] GetDirectories(string path) => Directory.GetDirectories(Native(path));

        public string[] GetDirectories(string path, string searchPattern, SearchOption searchOption) => Directory.GetDirectories(Native(path), searchPattern, searchOption);

        public DirectoryInfo GetDirectoryInformation(string path) => new DirectoryInfo(Native(path));

        public string GetTempPath() => Path.GetTempPath();

        public DateTime GetDateTimeNow() => DateTime.Now;

        public void StartProcessHidden(string fileName, string arguments, string workingDirectory)
        {
            Process.Start(new ProcessStartInfo(Native(fileName), arguments)
            {
                WorkingDirectory = Native(workingDirectory) ?? string.Empty,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });
        }

        /// <summary>
        /// Kills every process started from the given file other than this one; true when one
        /// was found.
        /// </summary>
        public bool RemoveProcessByFilePath(string filePath)
        {
            var found = false;
            var file = Path.GetFullPath(Native(filePath));
            var name = Path.GetFileNameWithoutExtension(file);
            foreach (var process in Process.GetProcessesByName(name).Where(p => p.Id != Process.GetCurrentProcess().Id))
            {
                string path;
                try { path = process.MainModule.FileName; }
                catch (Exception) { continue; }
                if (string.Equals(path, file, StringComparison.OrdinalIgnoreCase))
                {
                    process.Kill();
                    found = true;
                }
            }
            return found;
        }

        /// <summary>
        /// Writes an error entry; where the event log cannot be written it goes to the console.
        /// </summary>
        public void WriteToEventViewer(string logName, string source, Exception ex, string message)
        {
            var text = message + ": " + ex;
            try
            {
                if (!EventLog.SourceExists(source))
                    EventLog.CreateEventSource(source, logName);
                EventLog.WriteEntry(source, text, EventLogEntryType.Error);
            }
            catch (Exception)
            {
                Console.Error.WriteLine(text);
            }
        }

        /// <summary>
        /// "--key:value", "/key:value", "--key" and "/key" become key and value (an empty value
        /// where none is given; the value is what follows the first ':'). Keys are case-insensitive.
        /// Any other argument, such as the program path, is kept under its position.
        /// </summary>
        public StringDictionary GetCommandArguments(string[] args)
        {
            var result = new StringDictionary();
            for (var i = 0; args != null && i < args.Length; i++)
            {
                var arg = args[i];
                var start = arg.StartsWith("--") ? 2 : arg.StartsWith("/") ? 1 : 0;
                if (start == 0 || arg.Length == start)
                {
                    result[i.ToString()] = arg;
                    continue;
                }
                var pair = arg.Substring(start).Split(new[] { ':' }, 2);
                result[pair[0]] = pair.Length > 1 ? pair[1] : string.Empty;
            }
            return result;
        }
    }
}
