/*
 * Wraps two operations on a named Windows service. Each opens the service through a
 * ServiceController that is disposed afterwards. SetServiceStartMode changes only the start type.
 * SetServiceCurrentStatus starts or stops the service and waits up to 30 seconds for it to reach
 * that state.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace PaxtonBridge
{
    // Sets the start type and the state of a Windows service; errors throw.
    public static class ServiceHelper
    {
        // The values are the service manager's SERVICE_AUTO_START and SERVICE_DEMAND_START.
        public enum StartMode { Automatic = 2, Manual = 3 }

        public enum Operator { Start, Stop }

        /// <summary>
        /// Tells ChangeServiceConfig to keep a numeric setting as it is. The null string arguments
        /// likewise leave those settings unchanged, so only the start type changes.
        /// </summary>
        private const uint SERVICE_NO_CHANGE = 0xffffffff;

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool ChangeServiceConfig(SafeHandle service, uint serviceType, uint startType, uint errorControl,
            string binaryPathName, string loadOrderGroup, IntPtr tagId, string dependencies, string serviceStartName, string password, string displayName);

        public static void SetServiceStartMode(string serviceName, StartMode mode)
        {
            using (ServiceController service = new ServiceController(serviceName))
            {
                if (!ChangeServiceConfig(service.ServiceHandle, SERVICE_NO_CHANGE, (uint)mode, SERVICE_NO_CHANGE, null, null, IntPtr.Zero, null, null, null, null))
                {
                    // The parameterless Win32Exception reads the last Win32 error, which
                    // SetLastError = true keeps from the failed call.
                    throw new Win32Exception();
                }
            }
        }

        public static void SetServiceCurrentStatus(string serviceName, Operator op)
        {
            using (ServiceController service = new ServiceController(serviceName))
            {
                ServiceControllerStatus wanted = op == Operator.Start ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
                // Only the exact end state returns early. Pending states such as StartPending go
                // on to Start or Stop.
                if (service.Status == wanted)
                {
                    return;
                }
                if (op == Operator.Start)
                {
                    service.Start();
                }
                else
                {
                    service.Stop();
                }
                // Throws System.ServiceProcess.TimeoutException if 30 seconds pass before the
                // service reaches the wanted state.
                service.WaitForStatus(wanted, TimeSpan.FromSeconds(30));
            }
        }
    }
}
