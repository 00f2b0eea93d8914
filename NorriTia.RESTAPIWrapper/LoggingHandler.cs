/*
 * Wraps an HttpClientHandler so that each request is sent first and only then written to the
 * injected logger, followed by its body when present and by the response. Any exception is logged
 * and rethrown.
 */
namespace NorriTia.RESTAPIWrapper
{
    using System;
    using System.IO;
    using System.Net.Http;
    using System.Threading;
    using System.Threading.Tasks;

    public class LoggingHandler : DelegatingHandler
    {
        ILogger Logger { get; set; }

        /// <summary>
        /// The inner handler is always a new HttpClientHandler, so no other handler can be chained
        /// beneath this one.
        /// </summary>
        public LoggingHandler(ILogger logger) : base(new HttpClientHandler())
        {
            this.Logger = logger;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            try
            {
                // The request content is buffered first, so that a body that can be read only once
                // can still be read back for the log after it has been sent.
                if (request.Content != null)
                {
                    await request.Content.LoadIntoBufferAsync().ConfigureAwait(false);
                }
                var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
                // Logging happens after sending, so a send that throws leaves only the failure
                // message in the log.
                this.Logger.Write(string.Format("Request: {0}", request));
                if (request.Content != null)
                {
                    Stream ms = new MemoryStream();
                    await request.Content.CopyToAsync(ms).ConfigureAwait(false);
                    // CopyToAsync leaves the position at the end, so without this rewind ReadToEnd
                    // would return an empty string.
                    ms.Seek(0, SeekOrigin.Begin);
                    var sr = new StreamReader(ms);
                    var text = sr.ReadToEnd();
                    this.Logger.Write(string.Format("Request Content: {0}", text));
                }

                this.Logger.Write(string.Format("Response: {0}", response));
                return response;
            }
            catch (Exception ex)
            {
                this.Logger.Write(string.Format("Failed to get response: {0}", ex));
                // A bare throw keeps the original stack trace for callers.
                throw;
            }
        }
    }
}
