namespace NorriTia.RESTAPIWrapper
{
    /// <summary>
    /// Implementation of the IHostNameProvider that uses direct host name injection.
    /// </summary>
    public class CustomHostNameProvider : IHostNameProvider
    {

        /// <summary>
        /// Get the host name stored in this provider.
        /// </summary>
        /// <returns></returns>
        public string Get()
        {
            // Returns the host name as given, with no null or blank check here. A blank name is
            // rejected by DomainResolver.Resolve on a cache miss.
            return _hostName;
        }

        /// <summary>
        /// Initializes a new instance of CustomHostNameProvider using the supplied host name.
        /// </summary>
        /// <param name="hostName"></param>
        public CustomHostNameProvider(string hostName)
        {
            _hostName = hostName;
        }

        /// <summary>
        /// Host name injected from a custom source.
        /// </summary>
        private string _hostName;
    }
}
