<%@ Application Inherits="Host.HostApplication" %>
