namespace CheckinManager.PrintService
{
    /// <summary>
    /// An installed printer's name and its current status.
    /// </summary>
    public class PrinterDescription
    {
        public string Name { get; set; }

        public PrinterStatuses Status { get; set; }
    }
}
