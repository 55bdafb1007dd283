/*
 * Looks up a service by exact name among all installed services and, depending on its status,
 * resumes or starts it. The result only reports whether the service was found.
 */
using System.ServiceProcess;

namespace Intel.Utilities
{
    public static class WindowsService
    {
        // Wraps service restart attempt, returns true if the service is found and
        // false if it is not found. Pending-pause services are continued, stopped
        // or stopping services are started.

        static public bool StartService(string service_name)
        {
            ServiceController service_controller = null;

            ServiceController[] ctrl_all = ServiceController.GetServices();
            foreach (ServiceController ctrl in ctrl_all)
            {
                // Plain string equality, so the name must match ServiceName case for case, and the
                // first match wins.
                if (ctrl.ServiceName == service_name)
                {
                    service_controller = ctrl;
                    break;
                }
            }

            if (service_controller != null)
            {
                switch (service_controller.Status)
                {
                    // A paused service is left paused, and Running and the other pending states
                    // match no case and are left untouched.
                    case ServiceControllerStatus.Paused:
                        break;
                    case ServiceControllerStatus.PausePending:
                        service_controller.Continue();
                        break;
                    case ServiceControllerStatus.Stopped:
                        service_controller.Start();
                        break;
                    case ServiceControllerStatus.StopPending:
                        // Blocks with no timeout until the stop finishes, because Start needs a
                        // service that has stopped.
                        service_controller.WaitForStatus(ServiceControllerStatus.Stopped);
                        service_controller.Start();
                        break;
                }
            }

            // True means the service was found, not that it ended up running.
            return service_controller != null;
        }
    }
}
