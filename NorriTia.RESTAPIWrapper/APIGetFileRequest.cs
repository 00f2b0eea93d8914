using System;
using System.Globalization;

namespace NorriTia.RESTAPIWrapper
{
    /// <summary>
    /// API Request to get a file by its FileID or FileGUID
    /// </summary>
    public class APIGetFileRequest
    {
        /// <summary>
        /// FileId takes precedence over FileGuid when both are set.
        /// </summary>
        public int? FileId { get; set; }
        public Guid? FileGuid { get; set; }

        /// <summary>
        /// Build the API Request URL
        /// </summary>
        /// <returns></returns>
        public string BuildURL()
        {
            // Determine which is the more authoritative content URL to use.
            if (this.FileId.HasValue)
            {
                // Create the URL by FileId.
                return string.Format(CultureInfo.InvariantCulture, "files/{0}", this.FileId);
            }
            else if (this.FileGuid.HasValue)
            {
                // Create the URL by FileGuid.
                return string.Format(CultureInfo.InvariantCulture, "files/{0}", this.FileGuid);
            }
            else
            {
                // When neither identifier is set, the URL is empty rather than an exception being
                // thrown.
                return string.Empty;
            }
        }
    }
}
