/*
 * Holds one print job's details as plain public fields. The type is [Serializable], so
 * BinaryFormatter writes every field by its name. ToString lays the fields out one per line, in
 * the form the agent prints and the tests match.
 */
using System;

namespace Mimerex.Monitoring.Protocol
{
    [Serializable]
    public class PrintJob
    {
        public enum ColorType
        {
            COLOR,
            BLACK_WHITE,
            UNSET
        }

        /// <summary>
        /// The spooler's JOB_STATUS_* bits.
        /// </summary>
        [Flags]
        public enum JOBSTATUS
        {
            JOB_STATUS_PAUSED = 0x1,
            JOB_STATUS_ERROR = 0x2,
            JOB_STATUS_DELETING = 0x4,
            JOB_STATUS_SPOOLING = 0x8,
            JOB_STATUS_PRINTING = 0x10,
            JOB_STATUS_OFFLINE = 0x20,
            JOB_STATUS_PAPEROUT = 0x40,
            JOB_STATUS_PRINTED = 0x80,
            JOB_STATUS_DELETED = 0x100,
            JOB_STATUS_BLOCKED_DEVQ = 0x200,
            JOB_STATUS_USER_INTERVENTION = 0x400,
            JOB_STATUS_RESTART = 0x800,
            JOB_STATUS_COMPLETE = 0x1000,
            JOB_STATUS_RETAINED = 0x2000,
            JOB_STATUS_RENDERING_LOCALLY = 0x4000
        }

        public uint JobId;
        public string Name;
        public string User;
        public string Printer;
        public string PrinterModel;
        public int Pages;
        public int NCopies;
        /// <summary>
        /// Stays UNSET until a color setting is known for the job.
        /// </summary>
        public ColorType ColorPrint = ColorType.UNSET;
        public bool Duplex;
        public string PaperType;
        public DateTime Submitted;
        /// <summary>
        /// No JOBSTATUS member is 0, so a new job's LastState prints as "0". A value of 0x80 |
        /// 0x1000 prints as "JOB_STATUS_PRINTED, JOB_STATUS_COMPLETE".
        /// </summary>
        public JOBSTATUS LastState;
        public bool Finished;

        public PrintJob(uint jobId)
        {
            JobId = jobId;
        }

        public override string ToString()
        {
            // Program prefixes this text with "Print job: ", so the first line reads "Print job:
            // JobId: 1". That is the exact line the tests look for, so JobId has to stay first.
            return "JobId: " + JobId + "\nName: " + Name + "\nUser: " + User + "\nPrinter: " + Printer + "\nPrinterModel: " + PrinterModel + "\nPages: " + Pages + "\nNCopies: " + NCopies + "\nColorPrint: " + ColorPrint + "\nDuplex: " + Duplex + "\nPaperType: " + PaperType + "\nSubmitted: " + Submitted + "\nLastState: " + LastState + "\nFinished: " + Finished;
        }
    }
}
