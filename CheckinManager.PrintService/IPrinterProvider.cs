/*
 * Contract for listing printers, describing them and creating print documents to print through.
 */
using System.Collections.Generic;
using System.Drawing.Printing;

namespace CheckinManager.PrintService
{
    public interface IPrinterProvider
    {
        IEnumerable<string> GetPrinterList();

        IEnumerable<PrinterDescription> GetPrinterDescriptions();

        PrintDocument CreatePrintDocument();
    }
}
