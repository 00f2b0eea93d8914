/*
 * Pairs an item id string with one print request.
 */
namespace CheckinManager.PrintService.Models {
    public class PrintQueueItem {
        public string ItemUniqueId { get; set; }

        public PrintRequestModel PrintRequest { get; set; }
    }
}
