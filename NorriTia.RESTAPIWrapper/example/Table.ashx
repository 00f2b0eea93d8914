<%@ WebHandler Language="C#" Class="TableHandler" %>
// Reads the table that this host's domain setting "ExampleTable" names, through a web client
// resolved from the request's host name.
using System.Web;
using Newtonsoft.Json;
using NorriTia.RESTAPIWrapper;

public class TableHandler : IHttpHandler
{
    public bool IsReusable
    {
        get { return false; }
    }

    public void ProcessRequest(HttpContext context)
    {
        var table = PowerApi.GetWebDomainConfigReader().GetStringSetting("ExampleTable");
        var rows = PowerApi.CreateWebApiClient().GetCollection(new APIQueryRequest { Table = table });
        context.Response.ContentType = "application/json";
        context.Response.Write(JsonConvert.SerializeObject(new { Host = context.Request.Url.Host, ExampleTable = table, Rows = rows }));
    }
}
