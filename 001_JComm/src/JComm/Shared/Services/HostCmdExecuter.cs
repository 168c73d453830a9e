using System;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using JComm.Shared.Services.Interfaces;
using JComm.Shared.Services.Log;

namespace JComm.Shared.Services
{
    /// <summary>
    /// Runs a program hidden, waits for it and logs its output and exit code. started is called
    /// once the program runs and finished once it has ended; a program that cannot be started
    /// throws.
    /// </summary>
    public class HostCmdExecuter : IHostCmdExecuter
    {
        private readonly ILog _log;

        public HostCmdExecuter(ILog log)
        {
            _log = log;
        }

        public int Execute(string fileName, string arguments, string workingDirectory, Action started = null, Action finished = null)
        {
            _log.Write("Execute: " + fileName + " " + arguments);
            var errors = new StringBuilder();
            var info = new ProcessStartInfo(HostingSystem.Native(fileName), arguments)
            {
                WorkingDirectory = HostingSystem.Native(workingDirectory) ?? string.Empty,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var process = Process.Start(info))
            {
                started?.Invoke();
                process.ErrorDataReceived += (s, e) => { if (e.Data != null) errors.AppendLine(e.Data); };
                process.BeginErrorReadLine();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                _log.Write(output + errors + "Exit code: " + process.ExitCode);
                finished?.Invoke();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Quotes one value so that the started program reads it whole: a quote in it, and the
        /// backslashes before a quote or at its end, are escaped; null gives "".
        /// </summary>
        public static string QuoteArgument(string value)
        {
            return "\"" + Regex.Replace(value ?? "", @"(\\*)(""|\z)", m => m.Groups[1].Value + m.Groups[1].Value + (m.Groups[2].Value == "\"" ? "\\\"" : "")) + "\"";
        }
    }
}
