using System;
using System.ComponentModel;
using System.Diagnostics;

using Mimerex.Monitoring.Protocol;

namespace Mimerex.Monitoring.Agent
{
    /// <summary>
    /// Watches the print jobs of one user and reports them through its events.
    /// </summary>
    public abstract class PrinterMonitoriBackgroundWorker : BackgroundWorker
    {
        public event Action<string, EventLogEntryType> NewEntry;
        public event Action<PrintJob> LogPrintJob;

        /// <summary>
        /// The account name as the spooler reports it.
        /// </summary>
        public string UserName { get; private set; }
        /// <summary>
        /// The same user in domain form.
        /// </summary>
        public string UserNameWithDomain { get; private set; }

        protected PrinterMonitoriBackgroundWorker(string userName)
        {
            WorkerSupportsCancellation = true;
            UserName = userName;
            UserNameWithDomain = User.FriendlyNameToFQDN(Environment.UserDomainName + "\\" + userName);
        }

        protected void OnNewEntry(string text, EventLogEntryType type)
        {
            if (NewEntry != null)
                NewEntry(text, type);
        }

        protected void OnLogPrintJob(PrintJob job)
        {
            if (LogPrintJob != null)
                LogPrintJob(job);
        }
    }
}
