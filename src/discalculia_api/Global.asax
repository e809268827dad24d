<%@ Application Codebehind="Global.asax.cs" Inherits="discalculia_api.WebApiApplication" Language="C#" %>
