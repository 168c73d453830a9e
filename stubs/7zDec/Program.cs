// Stand-in for the 7-Zip decoder 7zDec.exe, which is outside code. Usage as the decoder's:
// 7zDec.exe <e|x|l|t> <archive>, extracting into the current folder. It hands the work on to the
// 7z program of the 7-Zip package (Debian's p7zip-full) and returns its exit code.
using System.Diagnostics;

namespace SevenZipDecoder
{
    class Program
    {
        static int Main(string[] args)
        {
            var command = args.Length > 0 ? args[0] : "l";
            var archive = args.Length > 1 ? args[1] : string.Empty;
            var info = new ProcessStartInfo("7z", command + " -y \"" + archive + "\"") { UseShellExecute = false };
            using (var process = Process.Start(info))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
