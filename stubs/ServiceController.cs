// Stand-in for the service control manager's ServiceController, which Mono leaves unimplemented.
// It reads the services that stubs/sc keeps as folders services/NAME in the working directory:
// Running while mono-service's lock file is there, Stopped otherwise.
using System.IO;

namespace System.ServiceProcess
{
    public class ServiceController : IDisposable
    {
        private readonly string folder;

        public ServiceController(string name)
        {
            folder = Path.Combine("services", name);
        }

        public ServiceControllerStatus Status
        {
            get
            {
                if (!Directory.Exists(folder))
                {
                    throw new InvalidOperationException($"Service {Path.GetFileName(folder)} was not found on computer '.'.");
                }
                return File.Exists(Path.Combine(folder, "lock")) ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
            }
        }

        // Holds no handle to release: each Status reads the folder afresh
        public void Dispose()
        {
        }
    }
}
