using System;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;

namespace NorriTia.RESTAPIWrapper
{
    public class APIFilePostRequest
    {
        /// <summary>
        /// Table name that is attached to the uploaded file. 
        /// </summary>
        public string TableName { get; set; }

        /// <summary>
        /// Record ID that is attached to the uploaded file.
        /// </summary>
        public int RecordID { get; set; }

        /// <summary>
        /// The filename of the file being uploaded.
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// The content-type of the file being uploaded.
        /// </summary>
        public string ContentType { get; set; }

        /// <summary>
        /// The binary data that makes up the file being uploaded.
        /// </summary>
        public byte[] MultipartData { get; set; }

        public int? UserID { get; set; }

        public bool? defaultImage { get; set; }

        public int? resizeLongestDimension { get; set; }


        public string FileParameters { get; set; }

        /// <summary>
        /// Build the API Request URL
        /// </summary>
        /// <returns></returns>
        public string BuildURL()
        {
            // Record the query parameters.
            var url = string.Empty;
            var additionalParams = string.Empty;

            // Create the URL.
            url = string.Format(CultureInfo.InvariantCulture, "files/{0}/{1}?", this.TableName, this.RecordID);

            // Add userID
            if (this.UserID.HasValue)
            {
                additionalParams += string.Format(CultureInfo.InvariantCulture, "$userId={0}&", this.UserID);
            }

            // Add default flag.
            if (this.defaultImage.HasValue)
            {
                additionalParams += string.Format(CultureInfo.InvariantCulture, "$default={0}&", this.defaultImage.Value ? "true" : "false");
            }

            // Add parameter to resize longest dimension.
            if (this.resizeLongestDimension > 0)
            {
                additionalParams += string.Format(CultureInfo.InvariantCulture, "$longestDimension={0}&", this.resizeLongestDimension);
            }

            // Add file parameters.
            if (!string.IsNullOrWhiteSpace(FileParameters))
            {
                additionalParams += FileParameters;
            }

            // Trim any extra characters.
            return url + additionalParams.Trim('&');
        }


        /// <summary>
        /// Build the multipart content request.
        /// </summary>
        /// <returns></returns>
        public HttpContent AsHttpContent()
        {
            var content = new MultipartFormDataContent();
            var fileContent = new ByteArrayContent(this.MultipartData);
            fileContent.Headers.ContentType = MediaTypeHeaderValue.Parse(this.ContentType);
            content.Add(fileContent, this.FileName, this.FileName);
            return content;
        }
    }
}
