/*
 * Reply data for a ping: a version string and a machine name.
 */
namespace CheckinManager.PrintService.Models {
    public class PrintServicePingResponseModel {
        public string Version { get; set; }

        public string MachineName { get; set; }
    }
}
