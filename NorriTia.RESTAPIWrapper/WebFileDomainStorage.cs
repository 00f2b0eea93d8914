using System.Globalization;
using System.Web;

namespace NorriTia.RESTAPIWrapper
{
    /// <summary>
    /// Storage for Domain data from a file stored in web storage
    /// </summary>
    public class WebFileDomainStorage : BaseDomainStorage
    {
        /// <summary>
        /// Gets the current HTTP context
        /// </summary>
        public HttpContextBase Context { get; set; }

        /// <summary>
        /// Get the path in the current web app instance where domains are stored
        /// </summary>
        protected override string GetDomainDataPath()
        {
            // MapPath resolves against the web application root, so the data stays outside the
            // compiled code but still needs an HTTP context.
            return Context.Server.MapPath(string.Format(CultureInfo.InvariantCulture, "~/{0}", DOMAIN_DATA_FOLDER));
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="httpContext">HTTP context</param>
        public WebFileDomainStorage(HttpContextBase httpContext = null)
        {
            // Without an explicit context, HttpContext.Current is captured once at construction,
            // so the instance should not outlive that request.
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
