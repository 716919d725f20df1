// Stand-in for the Windows service manager's System.ServiceProcess, which Mono does not
// implement on Linux. It knows one service, the print spooler of stubs/winspool.c: Running
// while the spooler folder exists (SPOOLER_DIR, default "spool"); Start() creates the folder.
using System.IO;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        Running = 4
    }

    public class ServiceController
    {
        public ServiceController(string name)
        {
        }

        static string SpoolerFolder
        {
            get { return Environment.GetEnvironmentVariable("SPOOLER_DIR") ?? "spool"; }
        }

        public ServiceControllerStatus Status
        {
            get { return Directory.Exists(SpoolerFolder) ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped; }
        }

        public void Start()
        {
            Directory.CreateDirectory(SpoolerFolder);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            while (Status != desiredStatus && DateTime.UtcNow < end)
                Thread.Sleep(100);
        }
    }
}
