<%@ Application Inherits="GarreLix.RDB.View.MvcApplication" Language="C#" %>
