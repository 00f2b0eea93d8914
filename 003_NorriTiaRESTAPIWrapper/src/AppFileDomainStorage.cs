using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace NorriTia.RESTAPIWrapper
{
    /// <summary>
    /// Storage for Domain data from a file stored in the current web app instance (deprecated in favor of Web Storage so the files are outside of the app code)
    /// </summary>
    public class AppFileDomainStorage : BaseDomainStorage
    {
        /// <summary>
        /// Get the path in the current web app instance where domains are stored
        /// </summary>
        protected override string GetDomainDataPath()
        {
            // The folder sits beside the executing assembly, so the result depends on where the
            // runtime loaded this DLL from.
            var ai = new FileInfo(Assembly.GetExecutingAssembly().Location);
            return string.Format(CultureInfo.InvariantCulture,"{0}\\{1}", ai.DirectoryName, DOMAIN_DATA_FOLDER);
        }
    }
}
