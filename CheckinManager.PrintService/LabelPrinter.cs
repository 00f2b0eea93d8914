using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using CheckinManager.PrintService.Models;

namespace CheckinManager.PrintService
{
    /// <summary>
    /// The printing path that the local API and the remote queue share: one label image a page.
    /// </summary>
    public static class LabelPrinter
    {
        public static IPrinterProvider PrinterProvider { get; set; } = new PrinterProvider();

        /// <summary>
        /// True when the request names a printer and has labels, each signed over its data and timestamp.
        /// </summary>
        public static bool IsValid(PrintRequestModel request)
        {
            return request != null && !string.IsNullOrWhiteSpace(request.PrinterName) && request.Labels != null && request.Labels.Length > 0
                && request.Labels.All(l => l != null && l.Signature == HmacHelper.Sign(l.LabelData, l.Timestamp));
        }

        /// <summary>
        /// Prints the labels as one job, or each as its own job when the configuration has a cutter.
        /// </summary>
        public static void Print(PrintRequestModel request)
        {
            var configuration = request.Configuration ?? new LabelSetConfigModel();
            var jobs = configuration.Cutter ? request.Labels.Select(l => new[] { l }) : new[] { request.Labels };
            foreach (var labels in jobs)
            {
                PrintJob(request.PrinterName, configuration, labels);
            }
        }

        private static void PrintJob(string printerName, LabelSetConfigModel configuration, IList<PrintLabelModel> labels)
        {
            var images = labels.Select(l => Image.FromStream(new MemoryStream(Convert.FromBase64String(l.LabelData)))).ToList();
            try
            {
                using (var document = PrinterProvider.CreatePrintDocument())
                {
                    document.PrinterSettings.PrinterName = printerName;
                    document.DefaultPageSettings.Landscape = string.Equals(configuration.Orientation, "Landscape", StringComparison.OrdinalIgnoreCase);
                    var paper = document.PrinterSettings.PaperSizes.Cast<PaperSize>().FirstOrDefault(p => p.PaperName == configuration.Size);
                    if (paper != null)
                    {
                        document.DefaultPageSettings.PaperSize = paper;
                    }
                    var page = 0;
                    document.PrintPage += (sender, e) =>
                    {
                        // Each label is scaled to fit the page, keeping its proportions.
                        var image = images[page++];
                        var scale = Math.Min(e.PageBounds.Width / (float)image.Width, e.PageBounds.Height / (float)image.Height);
                        e.Graphics.DrawImage(image, 0, 0, image.Width * scale, image.Height * scale);
                        e.HasMorePages = page < images.Count;
                    };
                    document.Print();
                }
            }
            finally
            {
                images.ForEach(i => i.Dispose());
            }
        }
    }
}
