<%@ WebService Language="C#" Class="Other" %>
using System.Web.Services;

[WebService(Name="ExampleWebService")]
public class Other : WebService
{
	[WebMethod]
	public string GetMessage() { return "other"; }
}
