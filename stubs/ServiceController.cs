// A stand-in for the Windows service manager, which Mono does not implement off Windows.
// Its services are files in the folder that the environment variable SERVICES_DIR names
// (default: "services" in the working directory): a file's name is the service's name, its
// text the status word.
using System.IO;
using System.Linq;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending,
        StopPending,
        Running,
        ContinuePending,
        PausePending,
        Paused
    }

    public class ServiceController
    {
        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; private set; }

        public ServiceControllerStatus Status
        {
            get { return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), File.ReadAllText(ServiceFile()).Trim(), true); }
        }

        public void Start()
        {
            File.WriteAllText(ServiceFile(), ServiceControllerStatus.Running.ToString());
        }

        public void Stop()
        {
            File.WriteAllText(ServiceFile(), ServiceControllerStatus.Stopped.ToString());
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime deadline = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= deadline)
                {
                    throw new System.TimeoutException("Time out has expired and the operation has not been completed.");
                }
                Thread.Sleep(250);
            }
        }

        public static ServiceController[] GetServices()
        {
            string folder = ServicesFolder();
            if (!Directory.Exists(folder))
            {
                return new ServiceController[0];
            }
            return Directory.GetFiles(folder).Select(file => new ServiceController(Path.GetFileName(file))).ToArray();
        }

        static string ServicesFolder()
        {
            return Environment.GetEnvironmentVariable("SERVICES_DIR") ?? "services";
        }

        string ServiceFile()
        {
            return Path.Combine(ServicesFolder(), ServiceName);
        }
    }
}
