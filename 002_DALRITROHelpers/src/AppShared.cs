/*
 * Shared static helpers for JSON file persistence, Windows Event Log reporting and email address
 * checks. APP_NAME is also the event source name, so EnsureEventLogSource should run before the
 * logging methods can write under it. Every Event Log call swallows its own exceptions, so logging
 * never stops the caller. ExceptionMessage builds the text that LogErrorToEventLog writes.
 */
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace DALRITRO.Helpers
{
    public class AppShared
    {
        public static string APP_MANUFACTURER = "Example Works";
        public static string APP_NAME = "Example CLOUD";
        public static string APP_VERSION = "1.0.5";

        /// <summary>
        /// A missing file yields default(T), which is null for reference types, so callers must
        /// handle a null result.
        /// </summary>
        public static T ReadJsonFromFile<T>(string path)
        {
            if (!File.Exists(path))
                return default(T);

            return JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
        }

        /// <summary>
        /// Whole-file overwrite with compact JSON; there is no merge with existing content.
        /// </summary>
        public static void WriteJsonToFile<T>(T obj, string path)
        {
            var json = JsonConvert.SerializeObject(obj);
            File.WriteAllText(path, json);
        }

        //---------------- Events / Notifications -----------

        public static string ExceptionMessage(Exception ex)
        {
            return ExceptionMessage(ex, false);
        }

        /// <summary>
        /// Walks the InnerException chain from the outer exception inward and appends each message
        /// directly, with no separator. A null exception returns an empty string.
        /// </summary>
        public static string ExceptionMessage(Exception ex, bool IncludeStackTrace)
        {
            StringBuilder returnValue = new StringBuilder();

            while (ex != null)
            {
                returnValue.Append(ex.Message);

                if (IncludeStackTrace)
                {
                    returnValue.Append(ex.StackTrace);
                }

                ex = ex.InnerException;
            }

            return returnValue.ToString();
        }
        /// <summary>
        /// The full message chain including stack traces goes to the log; write failures are
        /// silently dropped.
        /// </summary>
        public static void LogErrorToEventLog(Exception ex)
        {
            try
            {
                EventLog.WriteEntry(APP_NAME, ExceptionMessage(ex, true));

            }
            catch
            {
            }
        }
        public static void LogMessageToEventLog(string msg)
        {
            try
            {
                EventLog.WriteEntry(APP_NAME, msg);

            }
            catch
            {


            }
        }

        /// <summary>
        /// Registers the source under the Application log only if it is absent. Failures such as
        /// missing rights are swallowed, so later writes may also fail quietly.
        /// </summary>
        public static void EnsureEventLogSource()
        {
            try
            {
                if (!EventLog.SourceExists(APP_NAME))
                {

                    EventLog.CreateEventSource(APP_NAME, "Application");
                }
            }
            catch { }
        }



        public static bool IsValidEmail(string prmEmailAddress)
        {
            string expression = "^[-a-zA-Z0-9][-.a-zA-Z0-9]*@[-.a-zA-Z0-9]+(\\.[-.a-zA-Z0-9]+)*\\.(com|edu|info|gov|int|mil|net|org|biz|name|museum|coop|aero|pro|tv|[a-zA-Z]{2})$";
            Regex re = new Regex(expression, RegexOptions.IgnorePatternWhitespace);

            bool retFlag = false;
            if (String.IsNullOrEmpty(prmEmailAddress))
                retFlag = false;
            else
                retFlag = re.IsMatch(prmEmailAddress.ToLower());
            return retFlag;
        }

    }
}
