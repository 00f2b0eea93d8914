using System.Globalization;

namespace NorriTia.RESTAPIWrapper
{
    public class APIFileQueryRequest
    {
        public string TableName { get; set; }
        /// <summary>
        /// A null RecordID formats as empty text, giving "files/{TableName}/" with a trailing
        /// slash.
        /// </summary>
        public int? RecordID { get; set; }

        /// <summary>
        /// Build the API Request URL
        /// </summary>
        /// <returns></returns>
        public string BuildURL()
        {
            // Create the URL.
            return string.Format(CultureInfo.InvariantCulture, "files/{0}/{1}", TableName, RecordID);
        }
    }
}
