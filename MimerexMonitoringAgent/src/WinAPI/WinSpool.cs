/*
 * Declares the winspool.drv calls, constants and structures that the print monitor uses to list
 * printers, read jobs and follow spooler change notifications. The API expects this sequence:
 * OpenPrinter, then FindFirstPrinterChangeNotification with a PRINTER_NOTIFY_OPTIONS, then
 * FindNextPrinterChangeNotification each time the change handle is signaled. The
 * PRINTER_NOTIFY_INFO block that FindNextPrinterChangeNotification returns goes back through
 * FreePrinterNotifyInfo. The handles are closed with FindClosePrinterChangeNotification and
 * ClosePrinter. DEVMODE and SYSTEMTIME are read out of the notification data, and DEVMODEPaperName
 * turns a paper-size number into a name.
 */
using System;
using System.Runtime.InteropServices;

namespace Mimerex.Monitoring.Agent.WinAPI
{
    /// <summary>
    /// The print spooler API of winspool.drv, with ANSI strings; the spooler gives the strings and
    /// the DEVMODE of its notification data in Unicode.
    /// </summary>
    static class WinSpool
    {
        /// <summary>
        /// FindFirstPrinterChangeNotification returns this handle value when it fails.
        /// </summary>
        public const int INVALID_HANDLE_VALUE = -1;
        /// <summary>
        /// EnumPrinters and GetJob fail with this last error when cbBuf is too small, and they then
        /// set pcbNeeded to the size they need. A first call with cbBuf 0 therefore gets the size
        /// for a second call.
        /// </summary>
        public const int ERROR_INSUFFICIENT_BUFFER = 122;
        /// <summary>
        /// Set in PRINTER_NOTIFY_INFO.Flags when the spooler dropped notifications. The caller then
        /// asks again with PRINTER_NOTIFY_OPTIONS_REFRESH to get the full current state.
        /// </summary>
        public const uint PRINTER_NOTIFY_INFO_DISCARDED = 0x01;
        public const uint PRINTER_NOTIFY_OPTIONS_REFRESH = 0x01;

        /// <summary>
        /// Bits of the filter given to FindFirstPrinterChangeNotification, and of the pdwChange
        /// value that FindNextPrinterChangeNotification reports.
        /// </summary>
        public const int PRINTER_CHANGE_ADD_PRINTER = 0x00000001;
        public const int PRINTER_CHANGE_SET_PRINTER = 0x00000002;
        public const int PRINTER_CHANGE_DELETE_PRINTER = 0x00000004;
        public const int PRINTER_CHANGE_DELETE_JOB = 0x00000400;

        [Flags]
        public enum PrinterEnumFlags : uint
        {
            PRINTER_ENUM_LOCAL = 0x00000002,
            PRINTER_ENUM_CONNECTIONS = 0x00000004
        }

        public enum PrinterNotifyType : ushort
        {
            PRINTER_NOTIFY_TYPE = 0x00,
            JOB_NOTIFY_TYPE = 0x01
        }

        public enum PrinterNotifyFields : ushort
        {
            PRINTER_NOTIFY_FIELD_PRINTER_NAME = 0x01
        }

        public enum JobNotify : ushort
        {
            JOB_NOTIFY_FIELD_MACHINE_NAME = 0x01,
            JOB_NOTIFY_FIELD_USER_NAME = 0x03,
            JOB_NOTIFY_FIELD_DRIVER_NAME = 0x08,
            JOB_NOTIFY_FIELD_DEVMODE = 0x09,
            JOB_NOTIFY_FIELD_STATUS = 0x0A,
            JOB_NOTIFY_FIELD_DOCUMENT = 0x0D,
            JOB_NOTIFY_FIELD_SUBMITTED = 0x10,
            JOB_NOTIFY_FIELD_TOTAL_PAGES = 0x14,
            JOB_NOTIFY_FIELD_PAGES_PRINTED = 0x15
        }

        [Flags]
        public enum DEVMODEFields : uint
        {
            DM_PAPERSIZE = 0x00000002,
            DM_COPIES = 0x00000100,
            DM_COLOR = 0x00000800,
            DM_DUPLEX = 0x00001000
        }

        /// <summary>
        /// With CharSet.Ansi, each string member marshals from an ANSI char pointer. The member
        /// order is the layout that EnumPrinters fills when Level is 2, and pDevMode stays a raw
        /// pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct PRINTER_INFO_2
        {
            public string pServerName;
            public string pPrinterName;
            public string pShareName;
            public string pPortName;
            public string pDriverName;
            public string pComment;
            public string pLocation;
            public IntPtr pDevMode;
            public string pSepFile;
            public string pPrintProcessor;
            public string pDatatype;
            public string pParameters;
            public IntPtr pSecurityDescriptor;
            public uint Attributes;
            public uint Priority;
            public uint DefaultPriority;
            public uint StartTime;
            public uint UntilTime;
            public uint Status;
            public uint cJobs;
            public uint AveragePPM;
        }

        /// <summary>
        /// The header of the notification block; its PRINTER_NOTIFY_INFO_DATA entries follow it,
        /// aligned to the size of a pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct PRINTER_NOTIFY_INFO
        {
            public uint Version;
            public uint Flags;
            public uint Count;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct PRINTER_NOTIFY_INFO_DATA
        {
            /// <summary>
            /// Field is typed as PrinterNotifyFields, but for a JOB_NOTIFY_TYPE entry it holds a
            /// JobNotify value. Both enums are ushort, so a cast between them keeps the number.
            /// </summary>
            public PrinterNotifyType Type;
            public PrinterNotifyFields Field;
            public uint Reserved;
            /// <summary>
            /// For a JOB_NOTIFY_TYPE entry, this is the ID of the job the entry describes.
            /// </summary>
            public uint Id;
            public NOTIFY_DATA NotifyData;
        }

        /// <summary>
        /// The union of adwData[2] and Data; numbers are read from Data.cbBuf.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct NOTIFY_DATA
        {
            /// <summary>
            /// On 64-bit, cbBuf is followed by 4 bytes of padding so that pBuf sits on an 8-byte
            /// boundary, matching the native union.
            /// </summary>
            public NOTIFY_DATA_BUFFER Data;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct NOTIFY_DATA_BUFFER
        {
            public uint cbBuf;
            public IntPtr pBuf;
        }

        /// <summary>
        /// The fields before pFields add up to 16 bytes, so the struct is 24 bytes on 64-bit and 20
        /// on 32-bit.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct PRINTER_NOTIFY_OPTIONS_TYPE
        {
            public PrinterNotifyType Type;
            public ushort Reserved0;
            public uint Reserved1;
            public uint Reserved2;
            public uint Count;
            public IntPtr pFields;
        }

        /// <summary>
        /// Asks for the printer name alone (computer handle) or for the printer name and the job
        /// fields the print monitor reads (printer handle).
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class PRINTER_NOTIFY_OPTIONS
        {
            /// <summary>
            /// The API requires Version 2.
            /// </summary>
            public uint Version = 2;
            public uint Flags;
            public uint Count;
            public IntPtr pTypes;

            /// <summary>
            /// refresh sets PRINTER_NOTIFY_OPTIONS_REFRESH, for the call after
            /// PRINTER_NOTIFY_INFO_DISCARDED. printerOnly makes Count 1, so the spooler reads only
            /// the first of the two type entries written, the printer one.
            /// </summary>
            public PRINTER_NOTIFY_OPTIONS(bool refresh, bool printerOnly)
            {
                // The printer field comes first and the nine job fields follow it, so both type
                // entries can point into this one array.
                short[] fields = { (short)PrinterNotifyFields.PRINTER_NOTIFY_FIELD_PRINTER_NAME,
                    (short)JobNotify.JOB_NOTIFY_FIELD_MACHINE_NAME, (short)JobNotify.JOB_NOTIFY_FIELD_USER_NAME,
                    (short)JobNotify.JOB_NOTIFY_FIELD_DRIVER_NAME, (short)JobNotify.JOB_NOTIFY_FIELD_DEVMODE,
                    (short)JobNotify.JOB_NOTIFY_FIELD_STATUS, (short)JobNotify.JOB_NOTIFY_FIELD_DOCUMENT,
                    (short)JobNotify.JOB_NOTIFY_FIELD_SUBMITTED, (short)JobNotify.JOB_NOTIFY_FIELD_TOTAL_PAGES,
                    (short)JobNotify.JOB_NOTIFY_FIELD_PAGES_PRINTED };
                Flags = refresh ? PRINTER_NOTIFY_OPTIONS_REFRESH : 0;
                Count = printerOnly ? 1u : 2u;

                // one block: the two types, then their field lists
                int typeSize = Marshal.SizeOf(typeof(PRINTER_NOTIFY_OPTIONS_TYPE));
                // On 64-bit this is 2 × 24 + 10 × 2 = 68 bytes: two type entries, then the ten
                // shorts.
                pTypes = Marshal.AllocHGlobal(2 * typeSize + fields.Length * sizeof(short));
                IntPtr pFields = new IntPtr(pTypes.ToInt64() + 2 * typeSize);
                Marshal.Copy(fields, 0, pFields, fields.Length);

                PRINTER_NOTIFY_OPTIONS_TYPE printerType = new PRINTER_NOTIFY_OPTIONS_TYPE();
                printerType.Type = PrinterNotifyType.PRINTER_NOTIFY_TYPE;
                printerType.Count = 1;
                printerType.pFields = pFields;
                Marshal.StructureToPtr(printerType, pTypes, false);

                PRINTER_NOTIFY_OPTIONS_TYPE jobType = new PRINTER_NOTIFY_OPTIONS_TYPE();
                jobType.Type = PrinterNotifyType.JOB_NOTIFY_TYPE;
                // Nine fields, starting one short past pFields so that the printer name is
                // skipped.
                jobType.Count = (uint)fields.Length - 1;
                jobType.pFields = new IntPtr(pFields.ToInt64() + sizeof(short));
                Marshal.StructureToPtr(jobType, new IntPtr(pTypes.ToInt64() + typeSize), false);
            }

            /// <summary>
            /// pTypes is freed only when this object is collected, so the object has to stay
            /// reachable for as long as its options are passed to the spooler.
            /// </summary>
            ~PRINTER_NOTIFY_OPTIONS()
            {
                Marshal.FreeHGlobal(pTypes);
            }
        }

        /// <summary>
        /// The leading part of DEVMODEW, up to the last member the print monitor reads, with the
        /// printer variant of its union.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DEVMODE
        {
            /// <summary>
            /// The struct is Unicode, so these 32 characters take 64 bytes and dmSpecVersion starts
            /// at byte 64.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string dmDeviceName;
            public ushort dmSpecVersion;
            public ushort dmDriverVersion;
            public ushort dmSize;
            public ushort dmDriverExtra;
            /// <summary>
            /// Holds DEVMODEFields bits. A member such as dmColor or dmDuplex carries a value only
            /// when its bit is set, for example DM_COLOR (0x800) for dmColor.
            /// </summary>
            public uint dmFields;
            public short dmOrientation;
            /// <summary>
            /// The index into DEVMODEPaperName. It is a short, and a value below 0 or above 255
            /// falls outside that array.
            /// </summary>
            public short dmPaperSize;
            public short dmPaperLength;
            public short dmPaperWidth;
            public short dmScale;
            public short dmCopies;
            public short dmDefaultSource;
            public short dmPrintQuality;
            public short dmColor;
            public short dmDuplex;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SYSTEMTIME
        {
            public ushort wYear;
            public ushort wMonth;
            public ushort wDayOfWeek;
            public ushort wDay;
            public ushort wHour;
            public ushort wMinute;
            public ushort wSecond;
            public ushort wMilliseconds;

            /// <summary>
            /// The spooler gives its times in UTC.
            /// </summary>
            public DateTime ToDateTime()
            {
                // wDayOfWeek is not used. A month or day of 0 makes this constructor throw
                // ArgumentOutOfRangeException.
                return new DateTime(wYear, wMonth, wDay, wHour, wMinute, wSecond, wMilliseconds, DateTimeKind.Utc);
            }
        }

        /// <summary>
        /// Paper names by DMPAPER_* value; values without a name give null.
        /// </summary>
        public static readonly string[] DEVMODEPaperName = new string[256];

        /// <summary>
        /// Fills DEVMODEPaperName by position: names[i] goes to entry i, so entry 9 is "A4". Entry
        /// 0, the two nulls in the list and every entry past the list's end stay null.
        /// </summary>
        static WinSpool()
        {
            string[] names = { null, "Letter", "Letter Small", "Tabloid", "Ledger", "Legal", "Statement", "Executive",
                "A3", "A4", "A4 Small", "A5", "B4", "B5", "Folio", "Quarto", "10x14", "11x17", "Note",
                "Envelope #9", "Envelope #10", "Envelope #11", "Envelope #12", "Envelope #14",
                "C Sheet", "D Sheet", "E Sheet", "Envelope DL", "Envelope C5", "Envelope C3", "Envelope C4",
                "Envelope C6", "Envelope C65", "Envelope B4", "Envelope B5", "Envelope B6", "Envelope Italy",
                "Envelope Monarch", "Envelope Personal", "US Std Fanfold", "German Std Fanfold",
                "German Legal Fanfold", "B4 (ISO)", "Japanese Postcard", "9x11", "10x11", "15x11",
                "Envelope Invite", null, null, "Letter Extra", "Legal Extra", "Tabloid Extra", "A4 Extra",
                "Letter Transverse", "A4 Transverse", "Letter Extra Transverse", "SuperA", "SuperB",
                "Letter Plus", "A4 Plus", "A5 Transverse", "B5 (JIS) Transverse", "A3 Extra", "A5 Extra",
                "B5 (ISO) Extra", "A2", "A3 Transverse", "A3 Extra Transverse", "Double Japanese Postcard",
                "A6", "Japanese Envelope Kaku #2", "Japanese Envelope Kaku #3", "Japanese Envelope Chou #3",
                "Japanese Envelope Chou #4", "Letter Rotated", "A3 Rotated", "A4 Rotated", "A5 Rotated",
                "B4 (JIS) Rotated", "B5 (JIS) Rotated", "Japanese Postcard Rotated",
                "Double Japanese Postcard Rotated", "A6 Rotated", "Japanese Envelope Kaku #2 Rotated",
                "Japanese Envelope Kaku #3 Rotated", "Japanese Envelope Chou #3 Rotated",
                "Japanese Envelope Chou #4 Rotated", "B6 (JIS)", "B6 (JIS) Rotated", "12x11",
                "Japanese Envelope You #4", "Japanese Envelope You #4 Rotated", "PRC 16K", "PRC 32K",
                "PRC 32K(Big)", "PRC Envelope #1", "PRC Envelope #2", "PRC Envelope #3", "PRC Envelope #4",
                "PRC Envelope #5", "PRC Envelope #6", "PRC Envelope #7", "PRC Envelope #8",
                "PRC Envelope #9", "PRC Envelope #10", "PRC 16K Rotated", "PRC 32K Rotated",
                "PRC 32K(Big) Rotated", "PRC Envelope #1 Rotated", "PRC Envelope #2 Rotated",
                "PRC Envelope #3 Rotated", "PRC Envelope #4 Rotated", "PRC Envelope #5 Rotated",
                "PRC Envelope #6 Rotated", "PRC Envelope #7 Rotated", "PRC Envelope #8 Rotated",
                "PRC Envelope #9 Rotated", "PRC Envelope #10 Rotated" };
            // CopyTo starts at index 0 and leaves the rest of the 256 entries untouched.
            names.CopyTo(DEVMODEPaperName, 0);
        }

        /// <summary>
        /// An int stands in the PRINTER_DEFAULTS pointer, and 0 passes null. The handle this
        /// returns must be closed with ClosePrinter.
        /// </summary>
        [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, int pDefault);

        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool ClosePrinter(IntPtr hPrinter);

        /// <summary>
        /// With pPrinterEnum null and cbBuf 0, this fails with ERROR_INSUFFICIENT_BUFFER and sets
        /// pcbNeeded. The second call, on a buffer of that size, sets pcReturned to the number of
        /// entries laid out at the buffer's start.
        /// </summary>
        [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern bool EnumPrinters(PrinterEnumFlags Flags, string Name, uint Level, IntPtr pPrinterEnum, uint cbBuf, ref uint pcbNeeded, ref uint pcReturned);

        [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern bool GetJob(IntPtr hPrinter, uint JobId, uint Level, IntPtr pJob, uint cbBuf, ref uint pcbNeeded);

        /// <summary>
        /// Returns a waitable handle, or INVALID_HANDLE_VALUE on failure. The options object is
        /// marshaled as a pointer to its fields.
        /// </summary>
        [DllImport("winspool.drv", SetLastError = true)]
        public static extern IntPtr FindFirstPrinterChangeNotification(IntPtr hPrinter, uint fdwFilter, uint fdwOptions, PRINTER_NOTIFY_OPTIONS pPrinterNotifyOptions);

        /// <summary>
        /// Called after the change handle is signaled. pdwChange gets the PRINTER_CHANGE_* bits,
        /// and ppPrinterNotifyInfo gets a block that must be released with FreePrinterNotifyInfo.
        /// </summary>
        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool FindNextPrinterChangeNotification(IntPtr hChange, out int pdwChange, PRINTER_NOTIFY_OPTIONS pPrinterNotifyOptions, out IntPtr ppPrinterNotifyInfo);

        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool FindClosePrinterChangeNotification(IntPtr hChange);

        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool FreePrinterNotifyInfo(IntPtr pPrinterNotifyInfo);
    }
}
