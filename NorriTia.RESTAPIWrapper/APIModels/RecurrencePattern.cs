using System;
using System.Web;

namespace NorriTia.RESTAPIWrapper.APIModels
{
    /// <summary>
    /// Holds the recurrence options that BuildQuery turns into the query string sent to the
    /// service; unset members are left out of the query.
    /// </summary>
    public class RecurrencePattern
    {
        public string Type { get; set; }
        public int? Interval { get; set; }
        public string Weekdays { get; set; }
        public string DayPosition { get; set; }
        public int? Day { get; set; }
        public string Month { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public int? TotalOccurrences { get; set; }

        /// <summary>
        /// Always starts with "?$type=", even when Type is null or empty. Example: Type "Daily",
        /// Interval 2 gives "?$type=Daily&amp;$interval=2".
        /// </summary>
        public string BuildQuery()
        {
            //Type is required
            string query = $"?$type={Type}";
            //Interval defaults to 1 when the Type is valid
            if (Interval != null && Interval != 1)
                query += $"&$interval={Interval}";

            //If either of the params below are set we need to pass them to the query
            //regardless if they match the defaults
            //Defaults: StartDate = 1/1/(CurrentYear) / EndDate = 12/31/(CurrentYear)
            if (StartDate.HasValue)
                query += $"&$startdate={HttpUtility.UrlEncode(StartDate.Value.ToString("o"))}";
            // Dates use the round-trip "o" format and are URL-encoded, because its colons and any
            // offset sign would otherwise break the query string.
            if (EndDate.HasValue)
                query += $"&$enddate={HttpUtility.UrlEncode(EndDate.Value.ToString("o"))}";

            //The two conditional params below are not set by default
            if (TotalOccurrences != null)
                query += $"&$totalOccurrences={TotalOccurrences}";

            // Day, DayPosition, Weekdays and Month go in as given, unencoded; their order in the
            // string follows the code order only.
            if (Day != null)
                query += $"&$day={Day}";

            if (!string.IsNullOrWhiteSpace(DayPosition))
                query += $"&$dayPosition={DayPosition}";

            if (!string.IsNullOrWhiteSpace(Weekdays))
                query += $"&$weekdays={Weekdays}";

            if (!string.IsNullOrWhiteSpace(Month))
                query += $"&$month={Month}";

            return query;
        }
    }
}
