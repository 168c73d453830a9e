/*
 * Stops and starts Windows services by name through ServiceController, always checking first that
 * a service with exactly that name is registered. Stopping waits up to 30 seconds; if the service
 * is still not stopped afterwards, it kills local processes whose name equals the service name.
 * Starting waits up to 60 seconds. Failures are written to the injected log and reported as false
 * rather than thrown.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using JComm.Shared.Services.Interfaces;
using JComm.Shared.Services.Log;

namespace Fennotra.WebserverSetup.Shared.Services
{
    public class WindowServiceHelper : IWindowServiceHelper
    {
        private readonly ILog _log;

        private readonly IHostCmdExecuter _cmdExecutor;

        public WindowServiceHelper(ILog log, IHostCmdExecuter cmdExecutor)
        {
            _log = log;
            _cmdExecutor = cmdExecutor;
        }

        public bool IsServiceInstalled(string serviceName)
        {
            // An exact, case-sensitive comparison on ServiceName, made against a fresh list of
            // every service on each call.
            var services = ServiceController.GetServices();
            var installed = services.Where(s => s.ServiceName == serviceName).Any();
            Array.ForEach(services, s => s.Dispose());
            return installed;
        }

        public bool StopService(string serviceName)
        {
            // Starts as true, so a service that is not installed counts as stopped.
            var result = true;
            if(IsServiceInstalled(serviceName))
            {
                using var jserv = new ServiceController(serviceName);
                try
                {
                    var timeout = TimeSpan.FromMilliseconds(30000);
                    if(jserv.Status == ServiceControllerStatus.Stopped)
                        return true;

                    jserv.Stop();
                    jserv.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                }
                catch (Exception ex)
                {
                    _log.Write("Uninstall WinService Stop Service:" + ex.Message);
                    result = false;
                }
                finally
                {
                    // The finally block runs on success as well as on failure; the kill fallback
                    // only acts when the status is still not Stopped.
                    if(jserv.Status != ServiceControllerStatus.Stopped)
                    {
                        try
                        {
                            // Looks for processes named like the service, so the fallback only
                            // finds the process when its executable name equals the service name.
                            var jprcs = Process.GetProcessesByName(serviceName, Environment.MachineName);
                            if(jprcs.Any())
                            {
                                foreach(var item in jprcs)
                                {
                                    _log.Write("Could not stop " + serviceName + " service. Killing " + serviceName + " process");
                                    item.Kill();
                                    // A successful kill turns a failed or timed-out stop into a
                                    // true result.
                                    result = true;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            _log.Write("Error to Kill process" + serviceName + ": " + ex.Message);
                        }
                    }
                }
            }
            return result;
        }

        public bool StartService(string serviceName)
        {
            var result = false;
            if(IsServiceInstalled(serviceName))
            {
                using var jserv = new ServiceController(serviceName);
                if(jserv != null)
                {
                    // An already running or starting service is treated as success, without
                    // waiting for it to reach Running.
                    if(jserv.Status == ServiceControllerStatus.Running || jserv.Status == ServiceControllerStatus.StartPending)
                        return true;

                    try
                    {
                        var timeout = TimeSpan.FromMilliseconds(60000);
                        jserv.Start();
                        // If Running is not reached within 60 seconds, WaitForStatus throws; the
                        // catch logs it and result stays false.
                        jserv.WaitForStatus(ServiceControllerStatus.Running, timeout);
                        result = true;
                    }
                    catch (Exception ex)
                    {
                        _log.Write(jserv.DisplayName + " service could not start. Error: " + ex.Message);
                    }
                }
            }
            return result;
        }
    }
}
