/*
 * Carries one label's data string with a timestamp and a signature string.
 */
using System;

namespace CheckinManager.PrintService.Models {
    public class PrintLabelModel {
        public string LabelData { get; set; }

        public DateTime Timestamp { get; set; }

        public string Signature { get; set; }
    }
}
