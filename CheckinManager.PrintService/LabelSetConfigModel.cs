/*
 * Holds label-set settings: size and orientation strings plus a cutter flag.
 */
namespace CheckinManager.PrintService {
    public class LabelSetConfigModel {
        public string Size { get; set; }

        public string Orientation { get; set; }

        public bool Cutter { get; set; }
    }
}
