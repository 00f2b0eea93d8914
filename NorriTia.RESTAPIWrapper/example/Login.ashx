<%@ WebHandler Language="C#" Class="LoginHandler" %>
// Sends the browser to the platform's sign-in, for the domain that the platform's SaaS domain list
// holds for the request's host; the platform sends it back to Callback.ashx.
using System;
using System.Web;
using NorriTia.RESTAPIWrapper;

public class LoginHandler : IHttpHandler
{
    public bool IsReusable
    {
        get { return false; }
    }

    public void ProcessRequest(HttpContext context)
    {
        PowerApi.CreateAuthorizationManager().RequestPlatformAuthentication(new Uri(context.Request.Url, "Callback.ashx").AbsoluteUri);
    }
}
