/*
 * Bundles a printer name, one label-set configuration and an array of labels.
 */
namespace CheckinManager.PrintService.Models {
    public class PrintRequestModel {
        public string PrinterName { get; set; }

        public LabelSetConfigModel Configuration { get; set; }

        public PrintLabelModel[] Labels { get; set; }
    }
}
