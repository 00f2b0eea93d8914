/*
 * Builds the URL to copy one record of a table, with optional $select and $userId query
 * parameters. Entity is protected and BuildUrl is virtual, so a subclass can change the base path
 * or the URL shape. Pattern travels with the request but BuildUrl does not read it.
 */
using System.Globalization;
using NorriTia.RESTAPIWrapper.APIModels;

namespace NorriTia.RESTAPIWrapper
{
    public class APICopyRequest
    {
        protected string Entity { get; set; }
        public string Table { get; set; }

        public int RecordID { get; set; }

        public RecurrencePattern Pattern { get; set; }

        public int? UserID { get; set; }

        public string SelectFields { get; set; }

        public APICopyRequest()
        {
            Entity = "tables";
        }

        public virtual string BuildUrl()
        {
            // Table "Orders" and RecordID 5 give "tables/Orders/5/copy/?"; the "?" is present even
            // when no parameters follow.
            var result = string.Format(CultureInfo.InvariantCulture, "{0}/{1}/{2}/copy/?", Entity, Table, RecordID);

            if (!string.IsNullOrWhiteSpace(SelectFields))
            {
                // The select list is wrapped in single quotes and followed by "&". The result is
                // returned untrimmed, so with only SelectFields set the URL ends in "&".
                result += string.Format(CultureInfo.InstalledUICulture, "$select='{0}'&", SelectFields);
            }

            // This is a lifted comparison, so a null UserID compares false; null, zero and
            // negative IDs are all left out.
            if (UserID > 0)
            {
                result += string.Format(CultureInfo.InstalledUICulture, "$userId={0}", UserID);
            }

            return result;
        }
    }
}
