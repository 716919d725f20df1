/*
 * Watches the Windows print spooler for printers and print jobs, and reports finished jobs that
 * belong to the worker's user and to this computer. OnDoWork opens the local print server and
 * subscribes to its change notifications. It starts monitoring every existing printer, then once a
 * second sweeps the job table and enumerates printers again until cancellation. Spooler
 * notifications arrive on thread-pool callbacks: the computer callback adds new printers, and each
 * printer's callback renames or removes that printer or updates job records. The worker loop and
 * the callbacks share _printers and _jobs under locks on those dictionaries, and each one-shot
 * wait registration is renewed at the end of its callback.
 */
using System;
using System.ServiceProcess;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Management;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using Microsoft.Win32.SafeHandles;

using Mimerex.Global;

using Mimerex.Monitoring.Agent.Resources;
using Mimerex.Monitoring.Agent.WinAPI;
using Mimerex.Monitoring.Protocol;

namespace Mimerex.Monitoring.Agent
{
    class Win32PrinterMonitorBackgroundWorker : PrinterMonitoriBackgroundWorker
    {
        /// <summary>
        /// Seconds a job must go without any notification before the sweep in OnDoWork decides
        /// whether to report it, drop it or keep waiting; with 5, a job last notified 6 seconds ago
        /// is examined.
        /// </summary>
        const int DeadJobIntervalSeconds = 5;

        /// <summary>
        /// Groups the spooler handles and the wait registration for one printer; PrinterWaitHandle
        /// is set to null when the printer is removed, which stops its callback from registering
        /// again.
        /// </summary>
        class MonitoredPrinter
        {
            public IntPtr PrinterChangeHandle;
            public IntPtr PrinterHandle;

            public Guid Ident { get; private set;}
            public string Name { get; set;}
            public ManualResetEvent PrinterWaitHandle { get; set;}
            public RegisteredWaitHandle PrinterChangeNotificationHandle { get; set; }
            public MonitoredPrinter()
            {
                // A fresh GUID per instance tells log entries apart when a printer of the same
                // name is monitored again.
                Ident = Guid.NewGuid();
            }
        }

        /// <summary>
        /// Extends the protocol print job with tracking state; fields marked NonSerialized stay out
        /// of the serialized form and are used only while the job is being watched.
        /// </summary>
        [Serializable]
        class PrintJobAdapter : Mimerex.Monitoring.Protocol.PrintJobWithTZone
        {
            [NonSerialized]
            public MonitoredPrinter MonitoredPrinter;
            [NonSerialized]
            public int LastNotificationNum = 0;
            [NonSerialized]
            public DateTime LastNotification = DateTime.MinValue;
            [NonSerialized]
            public int TotalPages = 0;
            [NonSerialized]
            public string MachineName;
            [NonSerialized]
            public string DeviceName = "";
            /// <summary>
            /// Passes the stream on to the base constructor and sets no tracking fields, so
            /// MonitoredPrinter stays null on this path.
            /// </summary>
            public PrintJobAdapter (System.IO.Stream stream): base(stream)
            {
            }

            /// <summary>
            /// Used when a job id is first seen in a printer notification; the printer is kept so
            /// the sweep can later ask that printer's handle whether the job still exists.
            /// </summary>
            public PrintJobAdapter (uint jobId, MonitoredPrinter printer): base(jobId)
            {
                MonitoredPrinter = printer;
            }

            public override string ToString()
            {
                // Dereferences MonitoredPrinter, so it needs an instance built with the printer
                // constructor.
                return base.ToString() + "\nLastNotification: " + LastNotification + "\nPrinter Ident: " + MonitoredPrinter.Ident + "\nTotalPages: " + TotalPages + "\nMachineName: " + MachineName;
            }
        }


        /// <summary>
        /// Handle returned by FindFirstPrinterChangeNotification for the whole print server;
        /// ComputerNotifyWaitCallback passes it to FindNextPrinterChangeNotification.
        /// </summary>
        IntPtr _computerChangeHandle;
        /// <summary>
        /// Print server handle opened in OnDoWork and closed there after the main loop ends.
        /// </summary>
        IntPtr _computerHandle;
        /// <summary>
        /// Event whose wait handle is replaced by the server change handle, so it is signalled by
        /// spooler changes.
        /// </summary>
        ManualResetEvent _computerWaitHandle;
        /// <summary>
        /// One-shot thread-pool registration for the server notification, replaced each time
        /// ComputerNotifyWaitCallback runs.
        /// </summary>
        RegisteredWaitHandle _computerChangeNotificationHandle;
        
        /// <summary>
        /// Monitored printers keyed by printer name; MonitorPrinter skips names already present,
        /// and RenameMonitoredPrinter re-keys entries.
        /// </summary>
        Dictionary<string, MonitoredPrinter> _printers;

        /// <summary>
        /// Jobs keyed by spooler job id, filled by printer callbacks and emptied by the
        /// once-a-second sweep, both while holding a lock on this dictionary.
        /// </summary>
        Dictionary<uint, PrintJobAdapter> _jobs;

        public Win32PrinterMonitorBackgroundWorker(string userName): base(userName)
        {
        }

        protected override void OnDoWork(DoWorkEventArgs e)
        {
            // The base work runs first; the dictionaries are created only afterwards, before any
            // callback can use them.
            base.OnDoWork(e);

            _printers = new Dictionary<string, MonitoredPrinter>();
            _jobs = new Dictionary<uint, PrintJobAdapter>();
            try
            {
                // Without a running spooler nothing can be opened, so the worker just idles until
                // it is cancelled and monitors nothing.
                if(!EnsurePrintSpoolIsRunning())
                {
                    while(!CancellationPending)
                    Thread.Sleep(1000);
                    return;
                }

                // otevreni printeru
                if (!WinSpool.OpenPrinter(@"\\" + Environment.MachineName, out _computerHandle, 0))
                {
                    // Opening "\\" plus the local machine name gives a handle to the print server
                    // itself, not to one printer.
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                WinSpool.PRINTER_NOTIFY_OPTIONS options = new WinSpool.PRINTER_NOTIFY_OPTIONS(false, true);
                // The handle is compared with INVALID_HANDLE_VALUE through an int cast; on failure
                // the Win32 error is raised and reported by the outer catch.
                _computerChangeHandle = WinSpool.FindFirstPrinterChangeNotification(_computerHandle, 0xFF, 0, options);
                if ((int)_computerChangeHandle == WinSpool.INVALID_HANDLE_VALUE)
                {
                    throw new Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
                }
                _computerWaitHandle = new ManualResetEvent(false);
                // The spooler change handle becomes the event's wait handle, so the thread pool
                // waits on spooler notifications. The handle stays the spooler's and is closed with
                // FindClosePrinterChangeNotification when the worker ends.
                _computerWaitHandle.SafeWaitHandle = new SafeWaitHandle(_computerChangeHandle, false);
                // The timeout of -1 waits forever, and executeOnlyOnce is true, so the callback
                // fires once and must register itself again.
                _computerChangeNotificationHandle = ThreadPool.RegisterWaitForSingleObject(_computerWaitHandle, ComputerNotifyWaitCallback, _computerWaitHandle, -1, true);
                
                // Only the printers that exist now are added below; printers created later come
                // through ComputerNotifyWaitCallback, and the once-a-second check catches any it
                // misses.
                OnNewEntry("Monitoring computer for new printers", EventLogEntryType.Information);
                // monitorovani vsech jiz existujicich printeru
                lock (_printers)
                foreach (WinSpool.PRINTER_INFO_2 printer in EnumPrinters())
                {
                    // MonitorPrinter does not lock by itself, so every caller holds the _printers
                    // lock, as here.
                    MonitorPrinter(printer.pPrinterName, "startup");
                }
                while (!CancellationPending)
                {
                    // Sleeping one second sets the sweep and check period; cancellation is checked
                    // again after the sleep so the loop stops before touching the tables.
                    Thread.Sleep(1000);
                    if (CancellationPending)
                        break;
                    // Ids are gathered and removed after the loop, because removing from a
                    // Dictionary while enumerating its Keys throws InvalidOperationException.
                    List<uint> forDelete = new List<uint>();
                    lock (_jobs)
                    {
                        foreach (uint jobId in _jobs.Keys)
                        {
                            PrintJobAdapter pj = _jobs[jobId];

                            // A job that is still receiving notifications is left alone; only one
                            // silent for more than DeadJobIntervalSeconds is judged.
                            if ((DateTime.UtcNow - pj.LastNotification).TotalSeconds > DeadJobIntervalSeconds)
                            {
                                // A job counts as ended when its last status has the printed,
                                // deleted or deleting bit, or when TotalPages is above zero and
                                // the printed page count has reached it, for example 4 of 4.
                                if ((pj.LastState & PrintJob.JOBSTATUS.JOB_STATUS_PRINTED) == PrintJob.JOBSTATUS.JOB_STATUS_PRINTED ||
                                    (pj.LastState & PrintJob.JOBSTATUS.JOB_STATUS_DELETED) == PrintJob.JOBSTATUS.JOB_STATUS_DELETED ||
                                    (pj.LastState & PrintJob.JOBSTATUS.JOB_STATUS_DELETING) == PrintJob.JOBSTATUS.JOB_STATUS_DELETING ||
                                    (pj.TotalPages > 0) && (pj.TotalPages == pj.Pages))
                                {
                                    // Logs which of the four end conditions held, as four booleans
                                    // in the same order as the test above.
                                    OnNewEntry(string.Format("reason: {0} {1} {2} {3}", ((pj.LastState & PrintJob.JOBSTATUS.JOB_STATUS_PRINTED) == PrintJob.JOBSTATUS.JOB_STATUS_PRINTED) , ((pj.LastState & PrintJob.JOBSTATUS.JOB_STATUS_DELETED) == PrintJob.JOBSTATUS.JOB_STATUS_DELETED) , ((pj.LastState & PrintJob.JOBSTATUS.JOB_STATUS_DELETING) == PrintJob.JOBSTATUS.JOB_STATUS_DELETING) , ((pj.TotalPages > 0) && (pj.TotalPages == pj.Pages)) ), EventLogEntryType.Information);
                                    // LogJob decides whether the job is reported; the entry is
                                    // dropped either way.
                                    LogJob(_jobs[jobId]);
                                    // Jobs with a known user other than the worker's user are
                                    // forgotten without being reported.
                                    forDelete.Add(jobId);
                                }
                                else if (!string.IsNullOrEmpty(pj.User) && !JobForUser(pj))
                                {
                                    // tuto tiskovou ulohu neodesilam a muzu ji uplne zapomenout
                                    forDelete.Add(jobId);
                                }
                                else if ((DateTime.UtcNow - pj.LastNotification).TotalSeconds > DeadJobIntervalSeconds && !JobExists(pj.MonitoredPrinter.PrinterHandle, jobId))
                                {
                                    // When the spooler no longer knows the job, it is reported
                                    // only if it had been seen printing; otherwise it is dropped
                                    // silently.
                                    OnNewEntry(string.Format("removed job {0} because it doesnt exist", jobId), EventLogEntryType.Information);
                                    // pokud jiz bylo zachyceno odeslani, tak ho odesilam i pokud nevim kdo ho zrusil
                                    if ((pj.LastState & PrintJob.JOBSTATUS.JOB_STATUS_PRINTING) == PrintJob.JOBSTATUS.JOB_STATUS_PRINTING)
                                        LogJob(_jobs[jobId]);
                                    forDelete.Add(jobId);
                                }
                            }
                        }
                        // Deletion happens here, still under the _jobs lock, so callbacks never
                        // see a partly cleaned table.
                        foreach (uint jobId in forDelete)
                        {
                            _jobs.Remove(jobId);
                        }
                    }

                    lock (_printers)
                    {
                        try
                        {
                            // Enumerating printers each second picks up printers whose add
                            // notification was missed; names already monitored are skipped by
                            // MonitorPrinter.
                            foreach (WinSpool.PRINTER_INFO_2 printer in EnumPrinters())
                            {
                                MonitorPrinter(printer.pPrinterName, "check");
                            }
                        }
                        catch (Win32Exception)
                        {
                            // Enumeration fails with Win32Exception when the spooler is
                            // unavailable, so the loop tries to bring the service back instead of
                            // ending.
                            EnsurePrintSpoolIsRunning();
                        }
                    }
                }
                lock (_printers)
                foreach(MonitoredPrinter printer in _printers.Values)
                {
                    // Passing false keeps RemoveMonitoredPrinter from removing entries from
                    // _printers while its Values are being enumerated; the table is cleared once
                    // afterwards.
                    RemoveMonitoredPrinter(printer, false);
                }
                _printers.Clear();
                // The server registration is unregistered before its change handle is closed, so
                // the thread pool does not keep waiting on a closed handle.
                _computerChangeNotificationHandle.Unregister(null);
                WinSpool.FindClosePrinterChangeNotification(_computerChangeHandle);
                WinSpool.ClosePrinter(_computerHandle);


            }
            catch (Exception ex)
            {
                // Any exception from setup or the loop ends the work and is written to the event
                // log with its whole exception chain.
                OnNewEntry(String.Format(Localization.PrintMonExStartup, StringLib.ExplodeException(ex)), EventLogEntryType.Error);
            }

        }

        
        /// <summary>
        /// Makes up to three attempts, each starting the Spooler service if it is neither running
        /// nor starting and then waiting up to 10 seconds for it to run; returns true only if it
        /// ends up running.
        /// </summary>
        private bool EnsurePrintSpoolIsRunning()
        {
            int retries = 0;
            ServiceController spoolServiceController = null;

            do
            {
                // A new controller on each attempt reads the current service status.
                spoolServiceController = new ServiceController("Spooler");
                if (spoolServiceController.Status != ServiceControllerStatus.Running)
                {
                    OnNewEntry(Localization.SpoolerSvNotRunningTry, EventLogEntryType.Warning);
                    // Start is skipped while the service is already starting, and the attempt only
                    // waits.
                    if (spoolServiceController.Status != ServiceControllerStatus.StartPending)
                        spoolServiceController.Start();
                    spoolServiceController.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 10));
                }
            } while (++retries < 3 && spoolServiceController.Status != ServiceControllerStatus.Running);

            if (spoolServiceController.Status != ServiceControllerStatus.Running)
            {
                OnNewEntry(Localization.SpoolerSvNotRunning, EventLogEntryType.Error);
                return false;
            }
            return true; 
        }

        /// <summary>
        /// Asks the spooler for level-1 job data with a zero-size buffer, so no data is copied. An
        /// existing job makes the call fail with ERROR_INSUFFICIENT_BUFFER, which is read as
        /// "exists". Any other error is read as "gone".
        /// </summary>
        private bool JobExists(IntPtr hPrinter, uint printJobId)
        {
            uint neededBytes = 0;
            if (!WinSpool.GetJob(hPrinter, printJobId, 1,  IntPtr.Zero, 0, ref neededBytes))
            {
                int errorCode = Marshal.GetLastWin32Error();
                if (errorCode != WinSpool.ERROR_INSUFFICIENT_BUFFER)
                    return false;
                return true;
            }
            return false;
            
            
        }

        /// <summary>
        /// Opens the named printer, subscribes to its change notifications and registers
        /// PrinterNotifyWaitCallback with the MonitoredPrinter as state. Names already in _printers
        /// are skipped. The caller must hold the _printers lock. Failures are logged and the
        /// printer is not added, so a later check can try it again.
        /// </summary>
        private void MonitorPrinter(string printerName, string source)
        {
            try
            {
                if (_printers.ContainsKey(printerName))
                    return;
                MonitoredPrinter printer = new MonitoredPrinter ();

                // otevreni printeru
                if (!WinSpool.OpenPrinter(printerName, out printer.PrinterHandle, 0))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                WinSpool.PRINTER_NOTIFY_OPTIONS options = new WinSpool.PRINTER_NOTIFY_OPTIONS(false, false);

                printer.Name = printerName;
                // vytvoreni handlu pro notifikaci
                printer.PrinterChangeHandle = WinSpool.FindFirstPrinterChangeNotification(printer.PrinterHandle, 0x7777FFFF, 0, options);
                // If the notification cannot be created, the printer handle opened above is closed
                // before the error is raised, so nothing is left open for a printer that is not
                // added.
                if ((int)printer.PrinterChangeHandle == WinSpool.INVALID_HANDLE_VALUE)
                {
                    Win32Exception error = new Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
                    WinSpool.ClosePrinter(printer.PrinterHandle);
                    throw error;
                }
                // registrace wait handle pro notifikace
                printer.PrinterWaitHandle = new ManualResetEvent(false);
                // As with the server handle, the spooler change handle becomes the event's wait
                // handle without being owned by it; RemoveMonitoredPrinter closes it.
                printer.PrinterWaitHandle.SafeWaitHandle = new SafeWaitHandle(printer.PrinterChangeHandle, false);
                // vytvoreni callback handleru pro notifikace
                printer.PrinterChangeNotificationHandle = ThreadPool.RegisterWaitForSingleObject(printer.PrinterWaitHandle, PrinterNotifyWaitCallback, printer, -1, true);
                
                // The printer is added only after every handle and the registration exist, so a
                // listed printer always has handles to release.
                _printers.Add(printerName, printer);
                OnNewEntry(string.Format("monitoring printer {2}: {0} from {1}", printerName, source, printer.Ident), EventLogEntryType.Information);
            }
            catch (Exception ex)
            {
                OnNewEntry(String.Format(Localization.PrintMonitorExWithPrinter, printerName, StringLib.ExplodeException(ex)), EventLogEntryType.Error);
            }
            return;
            
        }

        /// <summary>
        /// Copies size bytes from unmanaged memory into a managed buffer and writes them to the
        /// stream.
        /// </summary>
        private void DumpData(IntPtr ptr, System.IO.Stream outStream, int size)
        {
            byte[] b = new byte[size];
            Marshal.Copy(ptr, b, 0, size);
            outStream.Write(b, 0, size);
        }

        
         /// <summary>
         /// Runs on a thread-pool thread when the server change handle is signalled. It fetches the
         /// notification info and, for printer-added changes, starts monitoring each printer name
         /// it contains. Then it frees the spooler buffer and registers itself again unless
         /// cancelling.
         /// </summary>
         public void ComputerNotifyWaitCallback(object state, bool timeOut)
        {
            int IntPtrSize = System.IntPtr.Size;
            int changeFlags = 0;
            IntPtr pInfo = IntPtr.Zero;

            WinSpool.PRINTER_NOTIFY_OPTIONS OptionsRefresh = new WinSpool.PRINTER_NOTIFY_OPTIONS(true, true);
          

            try
            {
                bool retval = false;
                // Failure to read the notification raises an exception that is logged in the
                // catch; the method still registers again below.
                retval = WinSpool.FindNextPrinterChangeNotification(_computerChangeHandle, out changeFlags, OptionsRefresh, out pInfo);
                if (!retval)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                if (pInfo != IntPtr.Zero)
                {

                    // The buffer starts with a PRINTER_NOTIFY_INFO header whose Count gives the
                    // number of data entries that follow it.
                    WinSpool.PRINTER_NOTIFY_INFO pni = (WinSpool.PRINTER_NOTIFY_INFO)Marshal.PtrToStructure(pInfo, typeof(WinSpool.PRINTER_NOTIFY_INFO));

                    if ((pni.Flags & WinSpool.PRINTER_NOTIFY_INFO_DISCARDED) == WinSpool.PRINTER_NOTIFY_INFO_DISCARDED)
                    {
                        // A discarded flag means the spooler dropped notifications, and this
                        // buffer's entries are not used.
                        OnNewEntry("info discarded!!!", EventLogEntryType.Warning);
                    }
                    else if ((changeFlags & WinSpool.PRINTER_CHANGE_ADD_PRINTER) == WinSpool.PRINTER_CHANGE_ADD_PRINTER)
                    {
                        // Entries follow the header. If the header marshals to 12 bytes on a
                        // 64-bit process, 12 % 8 = 4, so data starts at offset 12 + 4 = 16.
                        IntPtr pData = new IntPtr(pInfo.ToInt64() + Marshal.SizeOf(typeof(WinSpool.PRINTER_NOTIFY_INFO)));
                        // pokud neni struktura PRINTER_NOTIFY_INFO zarovnana na velikost pointeru v pameti, dopocitam jeste padding
                        if (Marshal.SizeOf(typeof(WinSpool.PRINTER_NOTIFY_INFO)) % IntPtrSize != 0)
                            pData = new IntPtr(pData.ToInt64() + Marshal.SizeOf(typeof(WinSpool.PRINTER_NOTIFY_INFO)) % IntPtrSize);

                        // nactu si jednotlive info-data
                        WinSpool.PRINTER_NOTIFY_INFO_DATA[] notifyData = new WinSpool.PRINTER_NOTIFY_INFO_DATA[pni.Count];
                        // Entries are laid out back to back, each
                        // Marshal.SizeOf(PRINTER_NOTIFY_INFO_DATA) bytes after the previous one.
                        for (uint i = 0; i < pni.Count; i++)
                        {
                            notifyData[i] = (WinSpool.PRINTER_NOTIFY_INFO_DATA)Marshal.PtrToStructure(pData, typeof(WinSpool.PRINTER_NOTIFY_INFO_DATA));
                            pData = new IntPtr(pData.ToInt64() + Marshal.SizeOf(typeof(WinSpool.PRINTER_NOTIFY_INFO_DATA)));
                        }
                        for (int i = 0; i < notifyData.Length; i++)
                        {
                            // Notification strings are read as Unicode from pBuf.
                            string s = Marshal.PtrToStringUni(notifyData[i].NotifyData.Data.pBuf);
                            // Only printer-type entries carrying the printer name are used; their
                            // string is the new printer's name.
                            if (notifyData[i].Type == WinSpool.PrinterNotifyType.PRINTER_NOTIFY_TYPE)
                            {
                                if (notifyData[i].Field == WinSpool.PrinterNotifyFields.PRINTER_NOTIFY_FIELD_PRINTER_NAME)
                                {
                                    lock (_printers)
                                    {
                                        if (!_printers.ContainsKey(s))
                                        {
                                            // Called under the _printers lock, which
                                            // MonitorPrinter expects; the lock is re-entrant, so
                                            // the worker thread's own locks are unaffected.
                                            MonitorPrinter(s, "notification");

                                        }
                                    }                                    
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                OnNewEntry(String.Format(Localization.PrintMonExNewPrinter, StringLib.ExplodeException(ex)), EventLogEntryType.Error);
            }
            finally
            {
                // The buffer belongs to the spooler and is released with FreePrinterNotifyInfo on
                // every path, including after an exception.
                if (pInfo != IntPtr.Zero)
                    WinSpool.FreePrinterNotifyInfo(pInfo);

            }
            if (!CancellationPending)
            {
                // The registration was one-shot, so the event is reset and a new registration
                // replaces the old one in the field.
                _computerWaitHandle.Reset();
                _computerChangeNotificationHandle = ThreadPool.RegisterWaitForSingleObject(_computerWaitHandle, ComputerNotifyWaitCallback, _computerWaitHandle, -1, true);
            }
        }

        /// <summary>
        /// Runs when one printer's change handle is signalled, with the MonitoredPrinter as state.
        /// It may remove or rename the printer, or merge job fields into _jobs. It registers again
        /// only while the printer still has a wait handle and the worker is not cancelling.
        /// </summary>
        public void PrinterNotifyWaitCallback(object state, bool timedOut)
        {
           
            int IntPtrSize = System.IntPtr.Size;
            MonitoredPrinter printer = (MonitoredPrinter)state;
            int changeFlags = 0;
            bool gotNewOptions;
            

            IntPtr pInfo = IntPtr.Zero;
            WinSpool.PRINTER_NOTIFY_OPTIONS OptionsRefresh = new WinSpool.PRINTER_NOTIFY_OPTIONS(true, false);
            
                try
                {
                    // vypsani vsech tiskovych notifikaci
   
                    WinSpool.PRINTER_NOTIFY_INFO pni = new WinSpool.PRINTER_NOTIFY_INFO();
                    // aktualizace informaci pro notifikace
                    do 
                    {
                        // When the spooler reports discarded notifications, the buffer is freed
                        // and the call is made again, repeating until a buffer without that flag
                        // or no buffer at all comes back.
                        gotNewOptions = false;
                        bool retval = WinSpool.FindNextPrinterChangeNotification(printer.PrinterChangeHandle, out changeFlags, OptionsRefresh, out pInfo);
                        if (!retval)
                        {
                            throw new Win32Exception(Marshal.GetLastWin32Error());
                        }
                        if (pInfo != IntPtr.Zero)
                        {
                            pni = (WinSpool.PRINTER_NOTIFY_INFO)Marshal.PtrToStructure(pInfo, typeof(WinSpool.PRINTER_NOTIFY_INFO));
                            if ((pni.Flags & WinSpool.PRINTER_NOTIFY_INFO_DISCARDED) == WinSpool.PRINTER_NOTIFY_INFO_DISCARDED)
                            {
                                OptionsRefresh = new WinSpool.PRINTER_NOTIFY_OPTIONS(true, false);
                                gotNewOptions = true;
                                WinSpool.FreePrinterNotifyInfo(pInfo);
                                pInfo = IntPtr.Zero;
                            }
                        }
                    } 
                    while (gotNewOptions);

                    // A zero pointer means no details came with the change, so nothing is updated
                    // and only the re-registration runs.
                    if(pInfo!=IntPtr.Zero)
                    {
                        if ((pni.Flags & WinSpool.PRINTER_NOTIFY_INFO_DISCARDED) == WinSpool.PRINTER_NOTIFY_INFO_DISCARDED)
                        {
                            OnNewEntry("info discarded!!!", EventLogEntryType.Warning);
                        }
                        // pokud je uzavren printer handle, mohu odregistrovat handler
                        else if ((changeFlags & WinSpool.PRINTER_CHANGE_DELETE_PRINTER) == WinSpool.PRINTER_CHANGE_DELETE_PRINTER)
                        {
                            // RemoveMonitoredPrinter sets PrinterWaitHandle to null, which keeps
                            // this callback from registering again at the end.
                            RemoveMonitoredPrinter(printer);                            
                        }
                        else if ((changeFlags & WinSpool.PRINTER_CHANGE_SET_PRINTER) == WinSpool.PRINTER_CHANGE_SET_PRINTER)
                        {
                            // Same header and padding layout as in ComputerNotifyWaitCallback:
                            // data entries start after the header, aligned to pointer size.
                            IntPtr pData = new IntPtr(pInfo.ToInt64() + Marshal.SizeOf(typeof(WinSpool.PRINTER_NOTIFY_INFO)));
                            // pokud neni struktura PRINTER_NOTIFY_INFO zarovnana na velikost pointeru v pameti, dopocitam jeste padding
                            if (Marshal.SizeOf(typeof(WinSpool.PRINTER_NOTIFY_INFO)) % IntPtrSize != 0)
                                pData = new IntPtr(pData.ToInt64() + Marshal.SizeOf(typeof(WinSpool.PRINTER_NOTIFY_INFO)) % IntPtrSize);

                            // nactu si jednotlive info-data
                            for (uint i = 0; i < pni.Count; i++)
                            {
                                WinSpool.PRINTER_NOTIFY_INFO_DATA notifyData = (WinSpool.PRINTER_NOTIFY_INFO_DATA)Marshal.PtrToStructure(pData, typeof(WinSpool.PRINTER_NOTIFY_INFO_DATA));
                                pData = new IntPtr(pData.ToInt64() + Marshal.SizeOf(typeof(WinSpool.PRINTER_NOTIFY_INFO_DATA)));
                                string s = Marshal.PtrToStringUni(notifyData.NotifyData.Data.pBuf);

                                if (notifyData.Type == WinSpool.PrinterNotifyType.PRINTER_NOTIFY_TYPE)
                                {
                                    // A name entry that differs from the stored name re-keys the
                                    // printer in _printers, so later checks do not open it a
                                    // second time.
                                    if (notifyData.Field == WinSpool.PrinterNotifyFields.PRINTER_NOTIFY_FIELD_PRINTER_NAME && printer.Name != s)
                                    {
                                        RenameMonitoredPrinter(printer, s);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Job updates happen under the _jobs lock, so the sweep in OnDoWork
                            // never sees a job half updated.
                            lock (_jobs)
                            {
                                IntPtr pData = new IntPtr(pInfo.ToInt64() + Marshal.SizeOf(typeof(WinSpool.PRINTER_NOTIFY_INFO)));
                                // pokud neni struktura PRINTER_NOTIFY_INFO zarovnana na velikost pointeru v pameti, dopocitam jeste padding
                                if (Marshal.SizeOf(typeof(WinSpool.PRINTER_NOTIFY_INFO)) % IntPtrSize != 0)
                                    pData = new IntPtr(pData.ToInt64() + Marshal.SizeOf(typeof(WinSpool.PRINTER_NOTIFY_INFO)) % IntPtrSize);

                                WinSpool.PRINTER_NOTIFY_INFO_DATA[] notifyData = new WinSpool.PRINTER_NOTIFY_INFO_DATA[pni.Count];
                                // nactu si jednotlive info-data
                                for (uint i = 0; i < pni.Count; i++)
                                {
                                    notifyData[i] = (WinSpool.PRINTER_NOTIFY_INFO_DATA)Marshal.PtrToStructure(pData, typeof(WinSpool.PRINTER_NOTIFY_INFO_DATA));
                                    pData = new IntPtr(pData.ToInt64() + Marshal.SizeOf(typeof(WinSpool.PRINTER_NOTIFY_INFO_DATA)));
                                }
                                for (int i = 0; i < notifyData.Length; i++)
                                {
                                    string s = Marshal.PtrToStringUni(notifyData[i].NotifyData.Data.pBuf);
                                    if (notifyData[i].Type == WinSpool.PrinterNotifyType.JOB_NOTIFY_TYPE)
                                    {
                                        PrintJobAdapter printJob = null;
                                        // Each entry's Id is a spooler job id; an unseen id
                                        // creates a new adapter bound to this printer, which is
                                        // stored after its field is applied.
                                        if (_jobs.ContainsKey(notifyData[i].Id))
                                        {
                                            printJob = _jobs[notifyData[i].Id];
                                        }
                                        else
                                        {
                                            printJob = new PrintJobAdapter(notifyData[i].Id, printer);
                                            printJob.Printer = printer.Name;

                                        }

                                        // The delete-job change bit marks every job entry in this
                                        // buffer as finished.
                                        if ((changeFlags & WinSpool.PRINTER_CHANGE_DELETE_JOB) == WinSpool.PRINTER_CHANGE_DELETE_JOB)
                                        {
                                            printJob.Finished = true;
                                        }
                                        // Each entry refreshes the timestamp that the sweep
                                        // measures silence from.
                                        printJob.LastNotification = DateTime.UtcNow;
                                        switch ((WinSpool.JobNotify)notifyData[i].Field)
                                        {
                                            case WinSpool.JobNotify.JOB_NOTIFY_FIELD_USER_NAME:
                                                printJob.User = s;
                                                break;
                                            case WinSpool.JobNotify.JOB_NOTIFY_FIELD_DRIVER_NAME:
                                                printJob.PrinterModel = s;
                                                break;
                                            case WinSpool.JobNotify.JOB_NOTIFY_FIELD_DEVMODE:
                                                // The entry's buffer holds a DEVMODE; device name,
                                                // copies, color, duplex and paper size are read only
                                                // when its dmFields bits mark them present.
                                                WinSpool.DEVMODE devmode = (WinSpool.DEVMODE)Marshal.PtrToStructure(notifyData[i].NotifyData.Data.pBuf, typeof(WinSpool.DEVMODE));
                                                printJob.DeviceName = devmode.dmDeviceName;

                                                if (FieldPresent(devmode.dmFields, WinSpool.DEVMODEFields.DM_COPIES))
                                                {
                                                    // Copies only ever grow, so a later, smaller value
                                                    // cannot lower the count used by FixPageNumber.
                                                    if (printJob.NCopies < devmode.dmCopies)
                                                    {
                                                        printJob.NCopies = devmode.dmCopies;
                                                    }
                                                }
                                                if (FieldPresent(devmode.dmFields, WinSpool.DEVMODEFields.DM_COLOR))
                                                {
                                                    // dmColor 2 maps to color and 1 to black and white;
                                                    // any other value leaves the earlier setting.
                                                    if (devmode.dmColor == 2)
                                                        printJob.ColorPrint = PrintJob.ColorType.COLOR;
                                                    else if (devmode.dmColor == 1)
                                                        printJob.ColorPrint = PrintJob.ColorType.BLACK_WHITE;
                                                }
                                                else
                                                    printJob.ColorPrint = PrintJob.ColorType.UNSET;

                                                if (FieldPresent(devmode.dmFields, WinSpool.DEVMODEFields.DM_DUPLEX))
                                                    printJob.Duplex = devmode.dmDuplex != 1;
                                                if (FieldPresent(devmode.dmFields, WinSpool.DEVMODEFields.DM_PAPERSIZE))
                                                    if (devmode.dmPaperSize < 256)
                                                        printJob.PaperType = WinSpool.DEVMODEPaperName[devmode.dmPaperSize];

                                                break;
                                            case WinSpool.JobNotify.JOB_NOTIFY_FIELD_DOCUMENT:
                                                printJob.Name = s;
                                                break;
                                            case WinSpool.JobNotify.JOB_NOTIFY_FIELD_MACHINE_NAME:
                                                printJob.MachineName = s;
                                                break;
                                            case WinSpool.JobNotify.JOB_NOTIFY_FIELD_SUBMITTED:
                                                WinSpool.SYSTEMTIME st = (WinSpool.SYSTEMTIME)Marshal.PtrToStructure(notifyData[i].NotifyData.Data.pBuf, typeof(WinSpool.SYSTEMTIME));
                                                printJob.Submitted = st.ToDateTime();
                                                break;
                                            case WinSpool.JobNotify.JOB_NOTIFY_FIELD_PAGES_PRINTED:
                                                // Numeric job fields are read from cbBuf here. Pages
                                                // only rises: a report of 3 followed by 2 keeps 3.
                                                if (printJob.Pages <= (int)notifyData[i].NotifyData.Data.cbBuf)
                                                    printJob.Pages = (int)notifyData[i].NotifyData.Data.cbBuf;
                                  
                                                break;
                                            case WinSpool.JobNotify.JOB_NOTIFY_FIELD_TOTAL_PAGES:
                                                // TotalPages also only rises; together with Pages it
                                                // drives the sweep's "all pages printed" test.
                                                if (printJob.TotalPages <= (int)notifyData[i].NotifyData.Data.cbBuf)
                                                    printJob.TotalPages = (int)(notifyData[i].NotifyData.Data.cbBuf);  
                                                break;
                                            case WinSpool.JobNotify.JOB_NOTIFY_FIELD_STATUS:
                                                
                                                // The status number is turned into its string and
                                                // parsed back, so a value with several bits set
                                                // becomes a combined flag value of JOBSTATUS.
                                                printJob.LastState = (PrintJob.JOBSTATUS)Enum.Parse(typeof(PrintJob.JOBSTATUS), notifyData[i].NotifyData.Data.cbBuf.ToString());
                                                break;
                                            default:
                                                break;
                                        }
                                        printJob.LastNotificationNum++;
                                        // Storing by id adds a new adapter and rewrites an
                                        // existing one.
                                        _jobs[notifyData[i].Id] = printJob;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged with the printer name; the re-registration below still
                    // runs, so one bad buffer does not stop monitoring.
                    OnNewEntry(string.Format(Localization.PrintMonitorExWithPrinter, printer.Name, StringLib.ExplodeException(ex)), EventLogEntryType.Error);
                }
                finally
                {
                    // uvolneni interniho pameti systemu
                    if (pInfo != IntPtr.Zero)
                        WinSpool.FreePrinterNotifyInfo(pInfo);
                }
                // pokud fyzicky existuje printer (nebyl smaznut), muzu znovu registrovat notifikace
                if (printer.PrinterWaitHandle != null && !CancellationPending)
                {
                    // Reached only while the printer is monitored and the worker is running; the
                    // one-shot registration is renewed the same way as for the server.
                    printer.PrinterWaitHandle.Reset();
                    printer.PrinterChangeNotificationHandle = ThreadPool.RegisterWaitForSingleObject(printer.PrinterWaitHandle, PrinterNotifyWaitCallback, printer, -1, true);
                }
        }

        /// <summary>
        /// Reports an ended job when CanLogJob accepts it. Page count and user name are corrected
        /// first. A job with zero pages is only warned about and not sent to OnLogPrintJob.
        /// </summary>
        private void LogJob (PrintJobAdapter pj)
        {
            OnNewEntry(String.Format("job {0} ended", pj.JobId), EventLogEntryType.Information);
            if (CanLogJob(pj))
            {
                FixPageNumber(pj);
                FixUserName(pj);
                OnNewEntry(String.Format("and we can log it", pj.JobId), EventLogEntryType.Information);
                OnNewEntry(pj.ToString(), EventLogEntryType.Information);
                if (pj.Pages == 0)
                {
                    OnNewEntry(String.Format(Localization.PrintJobNoPages, pj.Name), EventLogEntryType.Warning);
                    return;
                }
                OnLogPrintJob(pj);
            }
            else
                OnNewEntry(String.Format("and we cant log it", pj.JobId), EventLogEntryType.Information);
        }

        private void FixUserName(PrintJobAdapter pj)
        {
            // A user without a backslash has no domain part, so it is replaced with the worker's
            // UserNameWithDomain.
            if (pj.User.IndexOf('\\') == -1)
                pj.User = UserNameWithDomain;
        }

        /// <summary>
        /// Fills in pages from TotalPages when none were counted, then multiplies by copies when
        /// the counts match. For example Pages 0, TotalPages 4 and NCopies 2 give 4 and then 8;
        /// Pages 3 with TotalPages 4 is not multiplied.
        /// </summary>
        private void FixPageNumber(PrintJobAdapter pj)
        {
            if (pj.Pages == 0 && pj.TotalPages != 0)
                pj.Pages = pj.TotalPages;
            if ((pj.NCopies > 0) && (pj.TotalPages == pj.Pages))
                pj.Pages = pj.Pages * pj.NCopies;
        }

        /// <summary>
        /// A job is the user's when its user equals UserName ignoring case, or equals
        /// UserNameWithDomain with case compared.
        /// </summary>
        private bool JobForUser(PrintJobAdapter pj)
        {
            // jestli tisk patri mne nebo komukoli
            if (String.Compare(pj.User, UserName, true) == 0 || String.Compare(pj.User, UserNameWithDomain) == 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Strips a leading "\\", so "\\PC1" becomes "PC1". A dotted four-number value is checked
        /// against the addresses DNS returns for this machine's name. Any other value must equal
        /// the machine name ignoring case. Needs a non-null MachineName, which CanLogJob checks
        /// first.
        /// </summary>
        private bool JobFromThisComputer (PrintJobAdapter pj)
        {
            string machineName = pj.MachineName;
            if (machineName.StartsWith("\\\\"))
            {
                machineName = machineName.Substring(2);
            }
            if (System.Text.RegularExpressions.Regex.Match (machineName, @"^[0-9]+\.[0-9]+\.[0-9]+\.[0-9]+$").Success)
            {
                foreach (System.Net.IPAddress ip in System.Net.Dns.GetHostEntry(Environment.MachineName).AddressList)
                {
                    if (ip.ToString() == machineName)
                    {
                        return true;
                    }
                }
                OnNewEntry(String.Format("job {0} is not from this computer - ignoring...", pj.JobId), EventLogEntryType.Information);
                return false;
            }

            if (machineName.ToLower() != Environment.MachineName.ToLower())
            {
                OnNewEntry(String.Format("job {0} is not from this computer - ignoring...", pj.JobId), EventLogEntryType.Information);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Accepts a job only if it has a machine name, belongs to the worker's user and comes from
        /// this computer; each rejecting check logs its own message.
        /// </summary>
        private bool CanLogJob(PrintJobAdapter pj)
        {
            if (String.IsNullOrEmpty(pj.MachineName))
            {
                OnNewEntry(String.Format("strange {0}", pj.ToString()), EventLogEntryType.Information);
                return false;
            }
            bool isStrange = false;
            if (!JobForUser(pj))
            {
                isStrange = true;
            }
            else if (!JobFromThisComputer(pj))
            {
                isStrange = true;
            }
            return !isStrange;            
        }

        /// <summary>
        /// True only when every bit of the requested DEVMODE field flag is set in dmFields.
        /// </summary>
        private bool FieldPresent(uint fields, WinSpool.DEVMODEFields bit)
        {
            if ((fields & (uint)bit) == (uint)bit)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Unregisters the wait, clears the wait handle so the printer's callback stops registering
        /// again, and closes the change and printer handles. The remove flag lets callers that are
        /// enumerating _printers leave the dictionary untouched.
        /// </summary>
        private void RemoveMonitoredPrinter (MonitoredPrinter printer, bool remove = true)
        {
            lock (_printers)
            {
                printer.PrinterChangeNotificationHandle.Unregister(printer.PrinterWaitHandle);
                printer.PrinterWaitHandle = null;
                WinSpool.FindClosePrinterChangeNotification(printer.PrinterChangeHandle);
                WinSpool.ClosePrinter(printer.PrinterHandle);
                OnNewEntry(String.Format("printer {0} removed", printer.Name), EventLogEntryType.Information);
                if (remove)
                _printers.Remove(printer.Name);
            }
        }

        /// <summary>
        /// Compares names without a leading server part and ignoring case, so "\\srv\Laser" and
        /// "LASER" count as the same printer and nothing changes. Otherwise the entry is re-keyed
        /// under the full new name.
        /// </summary>
        private void RenameMonitoredPrinter(MonitoredPrinter printer, string newName)
        {
            lock (_printers)
            {
                // REMOTE_PATH\PRINTERNAME
                string oldName = RemoveDomain(printer.Name);
                string name = RemoveDomain(newName);

                if (String.Compare(oldName, name, true) != 0)
                {
                    OnNewEntry(String.Format("printer rename from {0} to {1}", printer.Name, newName), EventLogEntryType.Information);
                    if (_printers.ContainsKey(printer.Name))
                    {
                        _printers.Remove(printer.Name);
                    }
                    printer.Name = newName;
                    _printers.Add(newName, printer);
                }
            }
        }

        /// <summary>
        /// For a name starting with "\\", drops everything up to the next backslash: "\\srv\Laser"
        /// gives "Laser". With no further backslash, IndexOf gives -1, so Substring(0) returns the
        /// whole name.
        /// </summary>
        private string RemoveDomain (string path)
        {
            if (path.StartsWith("\\\\"))
            {
                return path.Substring(path.IndexOf ('\\', 2) + 1);
            }
            return path;
        }
        
        /// <summary>
        /// Lists local and connected printers at level 2 using two calls: the first, with no
        /// buffer, reports the size needed; the second fills a buffer of that size. A first call
        /// that succeeds means there is nothing to list and returns an empty array.
        /// </summary>
        private WinSpool.PRINTER_INFO_2[] EnumPrinters()
        {
            WinSpool.PrinterEnumFlags Flags =  WinSpool.PrinterEnumFlags.PRINTER_ENUM_LOCAL | WinSpool.PrinterEnumFlags.PRINTER_ENUM_CONNECTIONS ;
            uint cbNeeded = 0;
            uint cReturned = 0;
            if (WinSpool.EnumPrinters(Flags, null, 2, IntPtr.Zero, 0, ref cbNeeded, ref cReturned))
            {
                return new WinSpool.PRINTER_INFO_2[0];
            }
            int lastWin32Error = Marshal.GetLastWin32Error();
            if (lastWin32Error == WinSpool.ERROR_INSUFFICIENT_BUFFER)
            {
                // The buffer is sized from cbNeeded reported by the first call, and it is freed on
                // both the success and the failure path.
                IntPtr pAddr = Marshal.AllocHGlobal((int)cbNeeded);
                if (WinSpool.EnumPrinters(Flags, null, 2, pAddr, cbNeeded, ref cbNeeded, ref cReturned))
                {
                    WinSpool.PRINTER_INFO_2[] printerInfo2 = new WinSpool.PRINTER_INFO_2[cReturned];
                    long offset = pAddr.ToInt64();
                    Type type = typeof(WinSpool.PRINTER_INFO_2);
                    int increment = Marshal.SizeOf(type);
                    for (int i = 0; i < cReturned; i++)
                    {
                        // Each PRINTER_INFO_2 is marshaled into a managed struct before the buffer
                        // is freed, and the next one starts Marshal.SizeOf bytes further on.
                        printerInfo2[i] = (WinSpool.PRINTER_INFO_2)Marshal.PtrToStructure(new IntPtr(offset), type);
                        offset += increment;
                    }
                    Marshal.FreeHGlobal(pAddr);
                    return printerInfo2;
                }
                lastWin32Error = Marshal.GetLastWin32Error();
                Marshal.FreeHGlobal(pAddr);
            }
            // Any error other than a too-small buffer, or a failed second call, is raised as
            // Win32Exception; OnDoWork catches it during its periodic check.
            throw new Win32Exception(lastWin32Error);
        }
    }
}
