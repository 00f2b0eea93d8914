// Stand-in for OWIN self-hosting (Owin, Microsoft.Owin.Hosting, Microsoft.AspNet.WebApi.Owin), which no
// registry serves here: WebApp.Start listens with HttpListener on the url and hands each request to
// the Web API HttpServer that UseWebApi builds, writing its response back.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Web.Http;

namespace Owin
{
    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }
    }

    public static class WebApiAppBuilderExtensions
    {
        internal const string ServerKey = "webapi.HttpServer";

        public static IAppBuilder UseWebApi(this IAppBuilder app, HttpConfiguration configuration)
        {
            // This only stores the HttpServer under ServerKey for WebApp.Start.
            // Microsoft.AspNet.WebApi.Owin's UseWebApi adds Web API as middleware in the pipeline
            // instead. IAppBuilder here has no Use or Build, so no other middleware can run beside
            // it.
            app.Properties[ServerKey] = new HttpServer(configuration);
            return app;
        }
    }
}

namespace Microsoft.Owin.Hosting
{
    using global::Owin;

    public static class WebApp
    {
        private sealed class AppBuilder : IAppBuilder
        {
            public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();
        }

        private sealed class Host : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            private volatile bool _stopped;
            private readonly HttpMessageInvoker _invoker;

            public Host(string url, HttpServer server)
            {
                _invoker = new HttpMessageInvoker(server, true);
                _listener.Prefixes.Add(url.TrimEnd('/') + "/");
                _listener.Start();
                new Thread(Listen) { IsBackground = true }.Start();
            }

            private void Listen()
            {
                while (!_stopped)
                {
                    try
                    {
                        var context = _listener.GetContext();
                        ThreadPool.QueueUserWorkItem(_ => Serve(context));
                    }
                    catch (Exception) when (_stopped)
                    {
                    }
                }
            }

            private void Serve(HttpListenerContext context)
            {
                var request = new HttpRequestMessage(new HttpMethod(context.Request.HttpMethod), context.Request.Url)
                {
                    Content = new StreamContent(context.Request.InputStream)
                };
                foreach (var name in context.Request.Headers.AllKeys)
                {
                    var values = context.Request.Headers.GetValues(name);
                    if (!request.Headers.TryAddWithoutValidation(name, values))
                    {
                        request.Content.Headers.TryAddWithoutValidation(name, values);
                    }
                }
                var response = context.Response;
                try
                {
                    using (var answer = _invoker.SendAsync(request, CancellationToken.None).Result)
                    {
                        response.StatusCode = (int)answer.StatusCode;
                        var headers = answer.Headers.Concat(answer.Content == null ? Enumerable.Empty<KeyValuePair<string, IEnumerable<string>>>() : answer.Content.Headers);
                        foreach (var header in headers.Where(h => h.Key != "Content-Length" && h.Key != "Transfer-Encoding"))
                        {
                            response.Headers[header.Key] = string.Join(", ", header.Value);
                        }
                        if (answer.Content != null)
                        {
                            var body = answer.Content.ReadAsByteArrayAsync().Result;
                            response.ContentLength64 = body.Length;
                            response.OutputStream.Write(body, 0, body.Length);
                        }
                    }
                }
                catch (Exception)
                {
                    response.StatusCode = (int)HttpStatusCode.InternalServerError;
                }
                finally
                {
                    request.Dispose();
                    response.Close();
                }
            }

            public void Dispose()
            {
                _stopped = true;
                _listener.Close();
                _invoker.Dispose();
            }
        }

        public static IDisposable Start(string url, Action<IAppBuilder> startup)
        {
            var app = new AppBuilder();
            startup(app);
            // Throws KeyNotFoundException when startup never called UseWebApi, where Katana's
            // WebApp.Start starts a server whose empty pipeline answers each request with 404.
            return new Host(url, (HttpServer)app.Properties[WebApiAppBuilderExtensions.ServerKey]);
        }
    }
}
