using System.Diagnostics.CodeAnalysis;
using System.Web;

namespace NorriTia.RESTAPIWrapper
{
    /// <summary>
    /// Provides host name from HTTP context
    /// </summary>
    public class HttpHostNameProvider : IHostNameProvider
    {
        /// <summary>
        /// Get the host name from the current context
        /// </summary>
        public string Get()
        {
            // Only the host part is returned, with no port or scheme, so requests differing only
            // by port resolve to the same domain.
            return this.Context.Request.Url.Host;
        }

        /// <summary>
        /// Current HTTP context
        /// </summary>
        public HttpContextBase Context { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="httpContext">HTTP context</param>
        [SuppressMessage("Microsoft.Design", "CA1026:DefaultParametersShouldNotBeUsed")]
        public HttpHostNameProvider(HttpContextBase httpContext = null)
        {
            // Falling back to HttpContext.Current ties the default constructor to a live request;
            // outside one, the wrapper has no context to read.
            if (httpContext == null)
            {
                this.Context = new HttpContextWrapper(HttpContext.Current);
            }
            else
            {
                this.Context = httpContext;
            }
        }
    }
}
