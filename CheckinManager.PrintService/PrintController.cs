using System;
using System.Collections.Generic;
using System.Web.Http;
using CheckinManager.PrintService.Models;

namespace CheckinManager.PrintService
{
    /// <summary>
    /// The local API that browser pages call: print/ping, print/printers and print/print.
    /// </summary>
    public class PrintController : ApiController
    {
        [HttpGet]
        public PrintServicePingResponseModel Ping()
        {
            return new PrintServicePingResponseModel { Version = VersionProvider.Version, MachineName = Environment.MachineName };
        }

        [HttpGet]
        public IEnumerable<PrinterDescription> Printers()
        {
            return LabelPrinter.PrinterProvider.GetPrinterDescriptions();
        }

        /// <summary>
        /// Refuses the whole request, printing nothing, unless every label's signature matches.
        /// </summary>
        [HttpPost]
        public IHttpActionResult Print(PrintRequestModel request)
        {
            if (!LabelPrinter.IsValid(request))
            {
                return BadRequest("The request needs a printer name and labels, each with a valid signature.");
            }
            LabelPrinter.Print(request);
            return Ok();
        }
    }
}
