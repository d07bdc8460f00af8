<%@ Application Codebehind="Global.asax.cs" Inherits="IXVEVO.Hinch.Server.Web.MvcApplication" Language="C#" %>
