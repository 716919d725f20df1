using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace Mimerex.Monitoring.Protocol
{
    /// <summary>
    /// A print job that also keeps the UTC offset of the local time zone at the time it was created.
    /// </summary>
    [Serializable]
    public class PrintJobWithTZone : PrintJob
    {
        public TimeSpan UtcOffset = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);

        public PrintJobWithTZone(uint jobId) : base(jobId)
        {
        }

        /// <summary>
        /// Reads back a job that BinaryFormatter wrote to the stream: its serialized fields are
        /// copied into this object; the [NonSerialized] ones keep their initial values.
        /// </summary>
        public PrintJobWithTZone(Stream stream) : base(0)
        {
            object job = new BinaryFormatter().Deserialize(stream);
            MemberInfo[] members = FormatterServices.GetSerializableMembers(typeof(PrintJobWithTZone));
            FormatterServices.PopulateObjectMembers(this, members, FormatterServices.GetObjectData(job, members));
        }
    }
}
