<%@ Application Codebehind="Global.asax.cs" Inherits="SelfService.MvcApplication" Language="C#" %>
