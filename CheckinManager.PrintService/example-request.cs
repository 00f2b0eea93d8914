// The README's example: prints a print request with two signed labels as JSON, or with QUEUE=1 the
// body that puts it on the platform stand-in's queue for this machine. Run with Mono's csharp:
// csharp -r:System.Drawing -r:System.Web.Extensions -r:<bin>/CheckinManager.PrintService.exe example-request.cs
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Web.Script.Serialization;
using CheckinManager.PrintService;
using CheckinManager.PrintService.Models;

var labels = new[] { "Jane Doe", "Rick Roe" }.Select(text =>
{
    using (var bitmap = new Bitmap(400, 200))
    using (var graphics = Graphics.FromImage(bitmap))
    using (var stream = new MemoryStream())
    {
        graphics.Clear(Color.White);
        graphics.DrawString(text, new Font(FontFamily.GenericSansSerif, 32), Brushes.Black, 10, 60);
        bitmap.Save(stream, ImageFormat.Png);
        var data = Convert.ToBase64String(stream.ToArray());
        var timestamp = DateTime.UtcNow;
        return new PrintLabelModel { LabelData = data, Timestamp = timestamp, Signature = HmacHelper.Sign(data, timestamp) };
    }
}).ToArray();
var request = new PrintRequestModel { PrinterName = "PDF", Configuration = new LabelSetConfigModel { Orientation = "Landscape", Size = "A5" }, Labels = labels };
var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
var item = serializer.Serialize(new PrintQueueItem { ItemUniqueId = Guid.NewGuid().ToString(), PrintRequest = request });
var queueRow = new[] { new { Machine_Name = Environment.MachineName, Print_Queue_Item = item } };
Console.WriteLine(Environment.GetEnvironmentVariable("QUEUE") == "1" ? serializer.Serialize(queueRow) : serializer.Serialize(request));
