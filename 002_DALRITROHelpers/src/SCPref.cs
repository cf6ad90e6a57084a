/*
 * Turns a free-text delay preference such as "2 hours" into minutes. The text must contain a
 * lowercase unit of minutes, hours or days, in plural or singular form, after a whole number.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DALRITRO.Helpers
{
    public class SCPref
    {
        public string notificationEmail { get; set; }
        public string delay { get; set; }

        public int delayMinutes
        {
            get
            {
                var lstDelimiters = new List<string>() { "minutes", "hours", "days" };
                var workval = string.Empty;
                foreach (var delim in lstDelimiters)
                {
                    workval = string.Empty;


                    // Units are tried in the order minutes, hours, days, plural before singular.
                    // "1 day" strips "day" to "1" and returns 1440. Text with no unit, or with an
                    // uppercase unit such as "2 Hours", returns 0. A null delay throws.
                    if (delay.Contains(delim))
                    {
                        workval = this.delay.Replace(delim, string.Empty).TrimEnd(' ');
                    }
                    else if (delay.Contains(delim.TrimEnd('s')))
                    {
                        workval = this.delay.Replace(delim.TrimEnd('s'), string.Empty).TrimEnd(' ');
                    }
                    if (!string.IsNullOrEmpty(workval))
                    {
                        switch (delim)
                        {                            
                            case "minutes":
                            case "minute":
                                // Anything left besides the number makes int.Parse throw. For
                                // example, "2 hours 30 minutes" leaves "2 hours 30".
                                return int.Parse(workval);
                            case "hours":
                            case "hour":
                                return 60 * int.Parse(workval);
                            case "days":
                            case "day":
                                return 1440 * int.Parse(workval);
                            default:
                                return int.Parse(workval);
                        }
                        
                    }
                }
                return 0;
            }
        }

    }
}
