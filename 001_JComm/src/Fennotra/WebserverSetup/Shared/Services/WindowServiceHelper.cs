/*
 * Controls one Windows service by name through ServiceController. StopService and StartService
 * each call IsServiceInstalled first, so they act only on a service that is present. StopService
 * stops the service and waits up to 30 seconds. If the service still is not Stopped after that, it
 * kills every process whose name equals the service name. StartService starts the service and
 * waits up to 60 seconds for Running. Failures are written to the injected log instead of being
 * thrown, and each method reports the outcome as a bool.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using JComm.Setup.Shared;
using JComm.Setup.Shared.Properties;
using JComm.Shared.Services;
using JComm.Shared.Services.Interfaces;
using JComm.Shared.Services.Log;

namespace Fennotra.WebserverSetup.Shared.Services
{
    public class WindowServiceHelper : IWindowServiceHelper
    {
        readonly ILog _log;
        private readonly IHostCmdExecuter _cmdExecutor;

        public WindowServiceHelper(ILog log, IHostCmdExecuter cmdExecutor)
        {
            _log = log;
            _cmdExecutor = cmdExecutor;
        }

        public bool IsServiceInstalled(string serviceName)
        {
            // get list of Windows services

            var services = ServiceController.GetServices();
            // Matches on the service (key) name, not the display name, and the == comparison is
            // case-sensitive.
            var installed = services.Where(s => s.ServiceName == serviceName).Any();
            // Disposes every controller returned by GetServices once the answer is known, which
            // releases the handle each one holds.
            Array.ForEach(services, s => s.Dispose());
            return installed;
        }

        /// Returns false when the service could not be stopped
        public bool StopService(string serviceName)
        {
            // Starts true, so a service that is not installed counts as stopped. Only a caught
            // exception sets it to false, and a later process kill sets it back to true.
            var result = true;
            if (IsServiceInstalled(serviceName))
            {
                using ServiceController service = new ServiceController(serviceName);
                try
                {
                    TimeSpan timeout = TimeSpan.FromMilliseconds(30000);
                    // An already stopped service returns true at once. The finally block still
                    // runs, sees Stopped and kills nothing.
                    if (service.Status == ServiceControllerStatus.Stopped)
                        return true;
                    service.Stop();
                    // If Stopped is not reached within 30 s, WaitForStatus throws. The catch below
                    // then logs the error and marks the result false.
                    service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                }
                catch (Exception e)
                {
                    _log.Write("Uninstall WinService Stop Service:" + e.Message);
                    result = false;
                }
                finally
                {
                    // Runs on every path out of the try, including the early return, so a service
                    // left in any state other than Stopped goes to the process-kill fallback.
                    if (service.Status != ServiceControllerStatus.Stopped)
                    {
                        try
                        {
                            // Looks processes up by the service name, so the fallback finds
                            // something only when the executable's process name equals that name.
                            Process[] processes = Process.GetProcessesByName(serviceName, Environment.MachineName);
                            if (processes.Any())
                            {
                                foreach (var p in processes)
                                {
                                    _log.Write("Could not stop " + serviceName + " service. Killing " + serviceName +
                                               " process");
                                    p.Kill();
                                    // A kill counts as success even when the stop attempt above
                                    // failed.
                                    result = true;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Kill failures are only logged, and result keeps whatever value it
                            // had.
                            _log.Write("Error to Kill process" + serviceName + ": " + ex.Message);
                        }
                    }
                }                
            }
            return result;
        }

        public bool StartService(string serviceName)
        {
            // Stays false for a service that is not installed, and for a start that throws or does
            // not reach Running in time.
            var result = false;
            if (IsServiceInstalled(serviceName))
            {
                using var service = new ServiceController(serviceName);
                if (service != null)
                {
                    // Do nothing when status is Running or StartPending
                    if (service.Status == ServiceControllerStatus.Running || service.Status == ServiceControllerStatus.StartPending)
                        return true;
                    try
                    {
                        TimeSpan timeout = TimeSpan.FromMilliseconds(60000);
                        service.Start();
                        // Throws if Running is not reached within 60 s, which skips the next line
                        // and leaves result false.
                        service.WaitForStatus(ServiceControllerStatus.Running, timeout);
                        result = true;
                    }
                    catch (Exception ex)
                    {
                        _log.Write(service.DisplayName + " service could not start. Error: " + ex.Message);
                    }
                }
            }
            return result;
        }

    }
}
