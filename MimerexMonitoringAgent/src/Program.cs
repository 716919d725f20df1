using System;
using System.Threading;

namespace Mimerex.Monitoring.Agent
{
    static class Program
    {
        /// <summary>
        /// Runs the print monitor for the user of this session until Enter is pressed or standard
        /// input ends, writing each log entry and each logged print job to standard output.
        /// </summary>
        static void Main()
        {
            Win32PrinterMonitorBackgroundWorker worker = new Win32PrinterMonitorBackgroundWorker(Environment.UserName);
            ManualResetEvent finished = new ManualResetEvent(false);
            worker.NewEntry += (text, type) => Console.WriteLine("{0}: {1}", type, text);
            worker.LogPrintJob += job => Console.WriteLine("Print job: {0}", job);
            worker.RunWorkerCompleted += (sender, e) => finished.Set();
            worker.RunWorkerAsync();
            Console.ReadLine();
            worker.CancelAsync();
            finished.WaitOne();
        }
    }
}
