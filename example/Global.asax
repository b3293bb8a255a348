<%@ Application Inherits="example.MvcApplication" Language="C#" %>
