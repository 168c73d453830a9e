using System.Collections.Generic;
using System.IO;
using JComm.Shared.Services.Interfaces;

namespace JComm.Shared.Services
{
    public class FileOperation : IFileOperation
    {
        public bool FileExists(string path) => File.Exists(HostingSystem.Native(path));

        public string[] ReadAllLines(string path) => File.ReadAllLines(HostingSystem.Native(path));

        /// <summary>
        /// True when the file was there and has been deleted.
        /// </summary>
        public bool FileDelete(string path)
        {
            path = HostingSystem.Native(path);
            if (!File.Exists(path))
                return false;
            File.SetAttributes(path, FileAttributes.Normal);
            File.Delete(path);
            return true;
        }

        public void FileCopy(string source, string destination, bool overwrite) => File.Copy(HostingSystem.Native(source), HostingSystem.Native(destination), overwrite);

        /// <summary>
        /// Replaces the file with the lines, creating its folder where it is missing.
        /// </summary>
        public void WriteToFile(string path, IEnumerable<string> lines)
        {
            path = HostingSystem.Native(path);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllLines(path, lines);
        }
    }
}
