<%@ WebHandler Language="C#" Class="CallbackHandler" %>
// Exchanges the platform's code for the signed-in user's UserInfo and shows it.
using System.Web;
using NorriTia.RESTAPIWrapper;

public class CallbackHandler : IHttpHandler
{
    public bool IsReusable
    {
        get { return false; }
    }

    public void ProcessRequest(HttpContext context)
    {
        var user = PowerApi.CreateAuthorizationManager().Authenticate(new HttpRequestWrapper(context.Request));
        context.Response.ContentType = "application/json";
        if (user == null)
        {
            context.Response.StatusCode = 401;
            context.Response.Write("{\"Message\":\"Sign-in failed.\"}");
            return;
        }
        context.Response.Write(user.ToString());
    }
}
