/*
 * Keeps one status row for this machine on the platform: it looks the row up by machine name, then
 * creates it or updates it by id. It also fetches this machine's queued print items, checks each
 * one's signatures through LabelPrinter.IsValid, prints it, and deletes its row. Both methods read
 * the DomainHostName setting each time they run and get a new API client from it. Both use
 * LabelPrinter's shared PrinterProvider, directly or through LabelPrinter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using CheckinManager.PrintService.Models;
using NorriTia.RESTAPIWrapper;

namespace CheckinManager.PrintService
{
    /// <summary>
    /// Reports this machine's status to the platform and prints what the platform queues for it.
    /// Nothing happens while the DomainHostName setting is empty; failures go to the event log.
    /// </summary>
    public static class RemotePrintingManager
    {
        /// <summary>
        /// One row per machine: Machine_Name and Status (the PrintServiceStatusModel as JSON).
        /// </summary>
        private const string StatusTable = "Checkin_Print_Services";
        /// <summary>
        /// The id column of a status row. UpdateStatus reads it from the fetched row to address its
        /// update.
        /// </summary>
        private const string StatusKey = "Checkin_Print_Service_ID";

        /// <summary>
        /// Rows of Machine_Name and Print_Queue_Item (a PrintQueueItem as JSON).
        /// </summary>
        private const string QueueTable = "Checkin_Print_Queue_Items";
        /// <summary>
        /// The id column of a queue row. PollQueue deletes each handled row by this id.
        /// </summary>
        private const string QueueKey = "Checkin_Print_Queue_Item_ID";

        /// <summary>
        /// The filter that selects only this machine's rows. It is rebuilt on each read, and the
        /// machine name goes through ApiEncodeHelper.Encode before it is placed between the quotes.
        /// </summary>
        private static string MachineFilter
        {
            get { return string.Format(CultureInfo.InvariantCulture, "Machine_Name='{0}'", ApiEncodeHelper.Encode(Environment.MachineName)); }
        }

        public static void UpdateStatus()
        {
            var hostName = Properties.Settings.Default.DomainHostName;
            if (string.IsNullOrWhiteSpace(hostName))
            {
                return;
            }
            try
            {
                var api = PowerApi.CreateApiClient(hostName);
                // The status is stored as a JSON string in the row's Status column. LastUpdated is
                // UTC in the round-trip "o" format, so it sorts and parses the same on any
                // culture.
                var status = new JavaScriptSerializer().Serialize(new PrintServiceStatusModel
                {
                    LastUpdated = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                    Version = VersionProvider.Version,
                    Printers = LabelPrinter.PrinterProvider.GetPrinterList()
                });
                // GetRecord gives the first row that matches the filter, or null. A null result
                // creates the row; otherwise the found row is updated in place, so the machine
                // keeps a single row.
                dynamic row = api.GetRecord(new APIQueryRequest { Table = StatusTable, Filter = MachineFilter });
                if (row == null)
                {
                    api.PostRecord(new APICreateRequest { Table = StatusTable, Record = new { Machine_Name = Environment.MachineName, Status = status } });
                }
                else
                {
                    // The cast needs the fetched row to carry a numeric id. A missing id throws,
                    // and the exception is logged below like any other failure.
                    var record = new Dictionary<string, object> { { StatusKey, (int)row[StatusKey] }, { "Status", status } };
                    api.PutRecord(new APIUpdateRequest { Table = StatusTable, Record = record });
                }
            }
            catch (Exception e)
            {
                EventLogHelper.Write(e);
            }
        }

        public static async Task PollQueue()
        {
            var hostName = Properties.Settings.Default.DomainHostName;
            if (string.IsNullOrWhiteSpace(hostName))
            {
                return;
            }
            try
            {
                var api = PowerApi.CreateApiClient(hostName);
                // Rows are fetched once per call. Items queued after the fetch wait for the next
                // call.
                foreach (dynamic row in await api.GetCollectionAsync(new APIQueryRequest { Table = QueueTable, Filter = MachineFilter }))
                {
                    // Each item is handled once: an item that fails is logged and removed too; the others go on.
                    try
                    {
                        // Print_Queue_Item holds the whole item as a JSON string. A null item
                        // makes the next line throw, and that error is caught and logged like a
                        // refusal.
                        var item = new JavaScriptSerializer().Deserialize<PrintQueueItem>((string)row.Print_Queue_Item);
                        if (!LabelPrinter.IsValid(item.PrintRequest))
                        {
                            // Throwing sends a refused item through the same catch as a failed
                            // print, so it is logged and then deleted rather than retried.
                            throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Print queue item {0} was refused: it needs a printer name and validly signed labels.", item.ItemUniqueId));
                        }
                        LabelPrinter.Print(item.PrintRequest);
                    }
                    catch (Exception e)
                    {
                        EventLogHelper.Write(e);
                    }
                    // The delete sits outside the inner try. If it fails, the outer catch ends the
                    // loop, the row stays queued, and that row and the later ones are handled
                    // again on the next poll.
                    await api.DeleteRecordAsync(new APIDeleteRequest { Table = QueueTable, RecordID = (int)row[QueueKey] });
                }
            }
            catch (Exception e)
            {
                EventLogHelper.Write(e);
            }
        }
    }
}
