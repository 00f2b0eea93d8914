/*
 * Looks up a printer by name through a WMI query on Win32_Printer and reduces its PrinterStatus
 * and ExtendedPrinterStatus to one PrinterStatuses value. Offline maps to Error before the
 * extended status is read. The extended codes fall into an Error group, a Warning group, and Ok
 * for everything else. When several rows match, the last one read decides the result.
 */
using System;
using System.Management;

namespace CheckinManager.PrintService
{
    public class WMIPrinterHelper
    {
        /// <summary>
        /// Replaced with a new scope on the default WMI path and reconnected on every call.
        /// </summary>
        private static ManagementScope oManagementScope = null;

        private const ushort PrinterStatusOffline = 7;

        private const ushort ExtendedStatusOther = 1;
        private const ushort ExtendedStatusWarmingUp = 5;
        private const ushort ExtendedStatusPaused = 8;
        private const ushort ExtendedStatusError = 9;
        private const ushort ExtendedStatusNotAvailable = 11;
        private const ushort ExtendedStatusPowerSave = 15;
        private const ushort ExtendedStatusPendingDeletion = 16;
        private const ushort ExtendedStatusManualFeed = 18;

        /// <summary>
        /// Get the current status of the indicated printer
        /// </summary>
        /// <param name="sPrinterName">The name (as shown in the printers control panel) of the printer</param>
        public static PrinterStatuses GetPrinterInfo(string sPrinterName)
        {
            PrinterStatuses printerStatus = PrinterStatuses.Error;

            oManagementScope = new ManagementScope(ManagementPath.DefaultPath);

            oManagementScope.Connect();

            var oSelectQuery = new SelectQuery();
            // Backslashes and single quotes are escaped for the WQL string literal, so the name
            // Office\HP's becomes 'Office\\HP\'s' in the query.
            oSelectQuery.QueryString = @"SELECT * FROM Win32_Printer 
				WHERE Name = '" + sPrinterName.Replace("\\", "\\\\").Replace("'", "\\'") + "'";

            var oObjectSearcher = new ManagementObjectSearcher(oManagementScope, oSelectQuery);

            var oObjectCollection = oObjectSearcher.Get();
            if (oObjectCollection == null)
            {
                return PrinterStatuses.Error;
            }

            foreach (ManagementObject oItem in oObjectCollection)
            {
                // Check the status first

                if ((UInt16)oItem["PrinterStatus"] == PrinterStatusOffline)
                {
                    printerStatus = PrinterStatuses.Error;
                    // Skipping the switch keeps an offline printer at Error, whatever its extended
                    // status says.
                    continue;
                }

                // Read the ExtendedPrinterStatus field in order to determine the printer state
                // See http://msdn.microsoft.com/en-us/library/windows/desktop/aa394362(v=vs.85).aspx
                
                switch ((UInt16)oItem["ExtendedPrinterStatus"])
                {
                    // Error group; a printer with extended status 9 reports Error even when
                    // PrinterStatus is not offline.
                    case ExtendedStatusError:
                    case ExtendedStatusNotAvailable:
                    case ExtendedStatusPendingDeletion:
                        printerStatus = PrinterStatuses.Error;
                        break;

                    // These conditions report Warning rather than Error; extended status 5, for
                    // example, gives Warning.
                    case ExtendedStatusOther:
                    case ExtendedStatusWarmingUp:
                    case ExtendedStatusPaused:
                    case ExtendedStatusPowerSave:
                    case ExtendedStatusManualFeed:
                        printerStatus = PrinterStatuses.Warning;
                        break;

                    // Any extended value not listed above, such as 3, reports Ok.
                    default:
                        printerStatus = PrinterStatuses.Ok;
                        break;
                }

            }

            // With no matching printer the loop never runs and the result stays Error.
            return printerStatus;
        }
    }
}
