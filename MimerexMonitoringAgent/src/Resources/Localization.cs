/*
 * Holds the format strings of the print monitor's log entries; {0} and {1} take the values. The
 * tests match several of these texts word for word, so a change here needs the same change in the
 * tests.
 */
namespace Mimerex.Monitoring.Agent.Resources
{
    /// <summary>
    /// Texts of the print monitor's log entries.
    /// </summary>
    static class Localization
    {
        public const string PrintMonExStartup = "Print monitor could not start: {0}";
        public const string PrintMonitorExWithPrinter = "Print monitor failed on printer {0}: {1}";
        public const string PrintMonExNewPrinter = "Print monitor failed to watch for new printers: {0}";
        public const string PrintJobNoPages = "Print job \"{0}\" has no pages and is not logged.";
        public const string SpoolerSvNotRunningTry = "The print spooler service is not running, trying to start it.";
        public const string SpoolerSvNotRunning = "The print spooler service is not running.";
    }
}
