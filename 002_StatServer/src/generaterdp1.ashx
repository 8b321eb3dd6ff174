<%@ WebHandler Language="C#" Class="StatServer.generaterdp1" %>
