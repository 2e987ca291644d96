<%@ WebService Language="C#" Class="ExampleWebService, vb" %>
