<%@ Application Inherits="PosServer.WebApiApplication" Language="C#" %>
