/*
 * Printer health from WMIPrinterHelper.GetPrinterInfo; Error is negative, Warning positive.
 */
namespace CheckinManager.PrintService
{
    public enum PrinterStatuses
    {
        Ok = 0,
        Warning = 1,
        Error = -1
    };
}
