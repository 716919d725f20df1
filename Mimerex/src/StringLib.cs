using System;
using System.Text;

namespace Mimerex.Global
{
    public static class StringLib
    {
        /// <summary>
        /// The type, message and stack trace of the exception and of each inner exception in turn.
        /// </summary>
        public static string ExplodeException(Exception ex)
        {
            StringBuilder sb = new StringBuilder();
            for (; ex != null; ex = ex.InnerException)
            {
                sb.AppendLine(ex.GetType().FullName + ": " + ex.Message);
                sb.AppendLine(ex.StackTrace);
            }
            return sb.ToString();
        }
    }
}
