using System;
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
            // The folder sits beside the executing assembly's original file (its CodeBase), not
            // the shadow copy that a web host may have loaded it from.
            var assemblyFile = new FileInfo(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
            return string.Format(CultureInfo.InvariantCulture,"{0}\\{1}", assemblyFile.DirectoryName, DOMAIN_DATA_FOLDER);
        }
    }
}
