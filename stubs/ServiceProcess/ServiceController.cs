// Stand-in for Windows' service manager (System.ServiceProcess): the installed services are the
// subkeys of HKLM SYSTEM\CurrentControlSet\Services that hold a DisplayName; a service runs while
// the ProcessId value of its key names a live process.
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    /// <summary>
    /// Only two of the real enum's seven states are here, with the same values, so a pending or
    /// paused state is never reported.
    /// </summary>
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    public class ServiceController
    {
        private const string REG_SERVICES_PATH = @"SYSTEM\CurrentControlSet\Services";
        private readonly string keyName;

        private ServiceController(string keyName, string displayName)
        {
            this.keyName = keyName;
            DisplayName = displayName;
        }

        public string DisplayName { get; private set; }

        public ServiceControllerStatus Status
        {
            get
            {
                // A service whose key is missing reads as Stopped here, whereas the real Status
                // throws InvalidOperationException for an unknown service.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(REG_SERVICES_PATH + "\\" + keyName))
                {
                    object pid = key == null ? null : key.GetValue("ProcessId");
                    if (pid == null)
                    {
                        return ServiceControllerStatus.Stopped;
                    }
                    try
                    {
                        using (Process process = Process.GetProcessById(Convert.ToInt32(pid)))
                        {
                            return process.HasExited ? ServiceControllerStatus.Stopped : ServiceControllerStatus.Running;
                        }
                    }
                    catch (ArgumentException)
                    {
                        return ServiceControllerStatus.Stopped;
                    }
                }
            }
        }

        public static ServiceController[] GetServices()
        {
            List<ServiceController> services = new List<ServiceController>();
            using (RegistryKey root = Registry.LocalMachine.OpenSubKey(REG_SERVICES_PATH))
            {
                if (root != null)
                {
                    foreach (string name in root.GetSubKeyNames())
                    {
                        using (RegistryKey key = root.OpenSubKey(name))
                        {
                            object displayName = key == null ? null : key.GetValue("DisplayName");
                            if (displayName != null)
                            {
                                services.Add(new ServiceController(name, displayName.ToString()));
                            }
                        }
                    }
                }
            }
            return services.ToArray();
        }
    }
}
