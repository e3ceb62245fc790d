using System.Diagnostics;
using System.Text.RegularExpressions;

namespace SelfService.Models
{
    public class Core
    {
        /// <summary>
        /// Writes an information entry to the Application log of the web server, under the same
        /// source as the licence errors.
        /// </summary>
        public static void CreateEventLog(string eventInfo, int eventNumber)
        {
            string eventSource = "SCOMSelfServicePortal";
            if (!EventLog.SourceExists(eventSource))
            {
                EventLog.CreateEventSource(eventSource, "Application");
            }
            EventLog.WriteEntry(eventSource, eventInfo, EventLogEntryType.Information, eventNumber);
        }

        /// <summary>
        /// Keeps letters, digits and spaces, so "My Svc!" becomes "My Svc".
        /// </summary>
        public static string RemoveSpecialCharacters(string str)
        {
            return Regex.Replace(str, "[^a-zA-Z0-9 ]", "");
        }

        /// <summary>
        /// Keeps letters, digits and periods, so "X.My.Web.-.SS" becomes "X.My.Web..SS".
        /// </summary>
        public static string RemoveSpecialCharactersAndSpacesExceptPeriod(string str)
        {
            return Regex.Replace(str, "[^a-zA-Z0-9.]", "");
        }
    }
}
