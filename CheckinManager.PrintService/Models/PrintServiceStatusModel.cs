/*
 * Status data whose update time is stored as a string, alongside printer names.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace CheckinManager.PrintService.Models {
    public class PrintServiceStatusModel {
        public string LastUpdated { get; set; }


        /// <summary>
        /// JavaScriptSerializer skips this derived property and serializes only LastUpdated.
        /// </summary>
        [ScriptIgnore]
        public DateTime LastUpdatedTime {
            get {
                // Null or unparsable text returns DateTime.MinValue, which is TryParse's default
                // output.
                DateTime.TryParse(LastUpdated, out DateTime value);
                return value;
            }
        }

        public string Version { get; set; }

        public IEnumerable<string> Printers { get; set; }
    }
}
