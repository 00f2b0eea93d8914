/*
 * Lists the installed printers by name and pairs each with the status that WMIPrinterHelper
 * reports for it. It also makes the PrintDocument objects that printing code gets through this
 * provider.
 */
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;

namespace CheckinManager.PrintService
{
    /// <summary>
    /// The installed printers, with each one's status read through WMIPrinterHelper.
    /// </summary>
    public class PrinterProvider : IPrinterProvider
    {
        public IEnumerable<string> GetPrinterList()
        {
            return PrinterSettings.InstalledPrinters.Cast<string>().ToList();
        }

        public IEnumerable<PrinterDescription> GetPrinterDescriptions()
        {
            // ToList runs every status lookup once, here, rather than again on each enumeration.
            return GetPrinterList().Select(p => new PrinterDescription { Name = p, Status = WMIPrinterHelper.GetPrinterInfo(p) }).ToList();
        }

        public PrintDocument CreatePrintDocument()
        {
            return new PrintDocument();
        }
    }
}
